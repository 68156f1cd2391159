/*
 * Builds a render-only paste preview of the clipboard and creates editor staging copies of prefabs
 * that carry no live network view. StartBlueprintGhostMove resolves each clipboard prefab and
 * gathers its meshes into one combined mesh per source material under a single root, adding
 * unreadable meshes as separate children. It also collects snap offsets relative to the ghost
 * center, then selects that root and starts a direct move. Every mesh and material it creates is
 * tracked in the ghost lists, which DestroyBlueprintGhost frees and resets. The staging helpers
 * instantiate under a hidden inactive holder, strip or disable components while the copy is still
 * inactive, and only then detach and activate it. The persistable-spawn helpers check a spawned
 * object for a usable network view, try to repair it, and destroy it if neither works.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
using ValheimAxiom.Core;

namespace ValheimAxiom.Studio.Selection
{
    public sealed partial class StudioSelectionHover : EditorModule
    {
        /// <summary>
        /// Returns true only once the ghost exists and a direct move has begun. It returns false,
        /// with the ghost torn down, when no mesh was added or BeginDirectMove fails. The old
        /// selection, glow and ghost are cleared first so the ghost lists, snap offsets and
        /// material cache start empty for this paste.
        /// </summary>
        private bool StartBlueprintGhostMove(Camera camera, Vector3 center, Quaternion rotation, string signature)
        {
            ClearSelection();
            SelectionGlow.ClearAll();
            SelectionGlow.CleanupOrphans();
            DestroyBlueprintGhost();

            // The paste rotation is recorded as the rotation already applied, alongside the flag
            // that marks it valid.
            _activePasteAppliedRotationDelta = rotation;
            _hasActivePasteAppliedRotationDelta = true;

            GameObject root = new GameObject("ValheimStudio_BlueprintGhost");
            root.transform.SetPositionAndRotation(center, rotation);
            _blueprintGhostRoot = root;
            _blueprintGhostPending = true;

            // Batches are keyed by source material instance id, with 0 for no material, so each
            // distinct material ends up as one combined mesh. Snap points are cached per cleaned
            // prefab name, ignoring case, so a prefab that appears several times is scanned once.
            Dictionary<int, BlueprintGhostMaterialBatch> batches = new Dictionary<int, BlueprintGhostMaterialBatch>();
            Dictionary<string, List<Vector3>> sourceSnapCache =
                new Dictionary<string, List<Vector3>>(StringComparer.OrdinalIgnoreCase);
            // Counts every submesh part and every unreadable fallback mesh; zero means the preview
            // would show nothing.
            int meshCount = 0;

            for (int i = 0; i < _clipboardObjects.Count; i++)
            {
                ClipboardObjectState clip = _clipboardObjects[i];
                // Entries whose prefab cannot be resolved are skipped here, but they are still
                // counted in the success log below.
                GameObject prefab = ResolvePrefabByName(clip.PrefabName);
                if (prefab == null)
                {
                    continue;
                }

                // Maps prefab-root space into ghost-root space. Example: offset (2,0,0), identity
                // rotation and scale (1,1,1) put the prefab origin 2 units along the ghost's local
                // x axis.
                Matrix4x4 clipMatrix = Matrix4x4.TRS(clip.OffsetFromCenter, clip.Rotation, clip.LocalScale);
                AddBlueprintGhostSourceSnaps(prefab, clip, sourceSnapCache);

                // Passing true includes meshes on inactive children, so hidden parts of a prefab
                // also appear in the ghost.
                MeshFilter[] filters = prefab.GetComponentsInChildren<MeshFilter>(true);
                for (int f = 0; f < filters.Length; f++)
                {
                    MeshFilter filter = filters[f];
                    if (filter == null || filter.sharedMesh == null)
                    {
                        continue;
                    }

                    // The renderer can be null; its submeshes then go to the no-material batch
                    // with key 0.
                    Renderer renderer = filter.GetComponent<Renderer>();
                    AddBlueprintGhostMesh(batches, filter.sharedMesh, filter.transform, renderer, clipMatrix, ref meshCount);
                }

                // Skinned meshes use the stored shared mesh placed by the renderer's transform,
                // not a baked current pose.
                SkinnedMeshRenderer[] skinned = prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                for (int s = 0; s < skinned.Length; s++)
                {
                    SkinnedMeshRenderer smr = skinned[s];
                    if (smr == null || smr.sharedMesh == null)
                    {
                        continue;
                    }

                    AddBlueprintGhostMesh(batches, smr.sharedMesh, smr.transform, smr, clipMatrix, ref meshCount);
                }
            }

            // Nothing drawable was found, so the empty root is removed and the paste does not
            // start.
            if (meshCount == 0)
            {
                DestroyBlueprintGhost();
                LogClick("Blueprint: no readable prefab meshes were found for the render-only preview.");
                return false;
            }

            foreach (KeyValuePair<int, BlueprintGhostMaterialBatch> pair in batches)
            {
                BlueprintGhostMaterialBatch batch = pair.Value;
                if (batch.Parts.Count == 0)
                {
                    continue;
                }

                Mesh combined = new Mesh();
                combined.name = "ValheimStudio_BlueprintGhostMesh";
                // 32-bit indices let a merged mesh go past 65535 vertices, which several prefabs
                // combined can easily exceed.
                combined.indexFormat = IndexFormat.UInt32;
                // The parts merge into one submesh with their matrices baked into the vertices, so
                // one material covers the whole batch and the child can sit at the root's
                // identity.
                combined.CombineMeshes(batch.Parts.ToArray(), true, true, false);
                _blueprintGhostMeshes.Add(combined);

                GameObject child = new GameObject("GhostMesh");
                // Passing false keeps an identity local transform, so the baked vertices stay
                // relative to the ghost root.
                child.transform.SetParent(root.transform, false);
                MeshFilter filter = child.AddComponent<MeshFilter>();
                filter.sharedMesh = combined;
                MeshRenderer renderer = child.AddComponent<MeshRenderer>();
                Material ghostMaterial = GetBlueprintGhostMaterial(batch.Source);
                // If no ghost material could be built because no shader was found, the renderer is
                // left without an assigned material.
                if (ghostMaterial != null)
                {
                    renderer.sharedMaterial = ghostMaterial;
                }

                // The preview neither casts nor receives shadows and ignores light and reflection
                // probes.
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                renderer.lightProbeUsage = LightProbeUsage.Off;
                renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
            }

            // Direct-move snapping now uses the ghost's collected offsets instead of those of any
            // earlier selection.
            _directMoveSourceSnapOffsets.Clear();
            _directMoveSourceSnapOffsets.AddRange(_blueprintGhostLocalSnapOffsets);

            // The ghost root becomes the only selected target, so moving it moves every batched
            // child at once.
            HoverTarget ghostTarget = new HoverTarget(root, null, null);
            AddSelection(ghostTarget);
            SetToolMode(StudioToolMode.Move);
            _rotationMode = false;
            // Marks that snap settings stored under this clipboard signature should be restored
            // for the paste.
            _pendingPasteSnapRestore = true;
            _pendingPasteSnapMemorySignature = signature;
            _activeClipboardMemorySignature = signature;
            HideMoveGizmo();
            HideRotationGizmo();
            _moveGizmoExplicitlyRequested = false;

            // If the move cannot start, the ghost and the selection are both undone so no orphan
            // root remains.
            if (!BeginDirectMove(camera))
            {
                DestroyBlueprintGhost();
                ClearSelection();
                return false;
            }

            // If the left button is still held from the click that began the paste, confirmation
            // is held back until release so that press cannot place the blueprint at once.
            _pasteSuppressConfirmUntilMouseUp = Input.GetMouseButton(0);
            LogClick("Blueprint: render-only ghost created from " + _clipboardObjects.Count.ToString() + " prefab(s); preview moves a single root. Real pieces are created only when confirmed.");
            return true;
        }

        /// <summary>
        /// Finds each prefab's snap points in prefab-local space once per cleaned name. It then
        /// maps them into ghost-center space by scaling, rotating and offsetting. Example: local
        /// (0,1,0), scale (2,2,2), identity rotation and offset (1,0,0) give (1,2,0).
        /// </summary>
        private void AddBlueprintGhostSourceSnaps(GameObject prefab, ClipboardObjectState clip, Dictionary<string, List<Vector3>> cache)
        {
            if (prefab == null || clip == null)
            {
                return;
            }

            List<Vector3> localPrefabOffsets;
            string key = CleanCloneName(clip.PrefabName);
            if (!cache.TryGetValue(key, out localPrefabOffsets))
            {
                localPrefabOffsets = new List<Vector3>(16);
                List<Vector3> worldPoints = new List<Vector3>(16);
                // CollectPieceSnapPoints yields world positions on the prefab as it stands, and
                // InverseTransformPoint turns them back into prefab-local points.
                CollectPieceSnapPoints(prefab, worldPoints);
                for (int i = 0; i < worldPoints.Count; i++)
                {
                    Vector3 localPoint = prefab.transform.InverseTransformPoint(worldPoints[i]);
                    // AddUniqueVector keeps a point out of the list when it judges it already
                    // present.
                    AddUniqueVector(localPrefabOffsets, localPoint);
                }

                cache[key] = localPrefabOffsets;
            }

            for (int i = 0; i < localPrefabOffsets.Count; i++)
            {
                // Scale is applied before rotation and offset, in the same order as the TRS matrix
                // used for the meshes.
                Vector3 scaledPrefabPoint = Vector3.Scale(localPrefabOffsets[i], clip.LocalScale);
                Vector3 pointOffsetFromGhostCenter = clip.OffsetFromCenter + clip.Rotation * scaledPrefabPoint;
                AddUniqueVector(_blueprintGhostLocalSnapOffsets, pointOffsetFromGhostCenter);
            }
        }

        /// <summary>
        /// The placement matrix is applied right to left: mesh local to world, world to the prefab
        /// root's local space, then the clip matrix into ghost space. This keeps nested child
        /// offsets correct wherever the prefab asset itself sits. Unreadable meshes cannot be
        /// combined, so they become their own child object and count once.
        /// </summary>
        private void AddBlueprintGhostMesh(Dictionary<int, BlueprintGhostMaterialBatch> batches, Mesh mesh, Transform meshTransform, Renderer sourceRenderer, Matrix4x4 clipMatrix, ref int meshCount)
        {
            if (mesh == null || meshTransform == null)
            {
                return;
            }

            Material[] sourceMaterials = sourceRenderer != null ? sourceRenderer.sharedMaterials : new Material[0];
            Transform prefabRoot = meshTransform.root;
            Matrix4x4 matrix = clipMatrix * prefabRoot.worldToLocalMatrix * meshTransform.localToWorldMatrix;

            int subMeshCount = mesh.subMeshCount;
            if (!mesh.isReadable)
            {
                AddBlueprintGhostFallbackMesh(mesh, sourceRenderer, matrix);
                meshCount++;
                return;
            }

            for (int m = 0; m < subMeshCount; m++)
            {
                // Submesh m takes material m, and the last material is reused when there are
                // fewer. Example: with 3 submeshes and 2 materials, submesh 2 uses material 1.
                Material source = sourceMaterials.Length == 0 ? null : sourceMaterials[Mathf.Min(m, sourceMaterials.Length - 1)];
                int key = source != null ? source.GetInstanceID() : 0;
                BlueprintGhostMaterialBatch batch;
                if (!batches.TryGetValue(key, out batch))
                {
                    // A batch is created on first use of a material and then shared by every later
                    // prefab that uses it.
                    batch = new BlueprintGhostMaterialBatch { Source = source };
                    batches.Add(key, batch);
                }

                batch.Parts.Add(new CombineInstance
                {
                    mesh = mesh,
                    subMeshIndex = m,
                    transform = matrix
                });
                meshCount++;
            }
        }

        /// <summary>
        /// Splits the matrix into local position, rotation and per-axis scale on a new child, since
        /// an unreadable mesh cannot have the matrix baked in. Scale is the length of each basis
        /// column. A negative triple product means a mirrored basis, so x is negated. Example:
        /// columns (-1,0,0), (0,1,0), (0,0,1) give cross (0,0,-1), dot -1, and scale (-1,1,1).
        /// </summary>
        private void AddBlueprintGhostFallbackMesh(Mesh mesh, Renderer sourceRenderer, Matrix4x4 matrix)
        {
            // Needs the ghost root to exist, which StartBlueprintGhostMove sets up before adding
            // meshes.
            if (mesh == null || _blueprintGhostRoot == null)
            {
                return;
            }

            GameObject child = new GameObject("GhostMesh_ReadOnly");
            child.transform.SetParent(_blueprintGhostRoot.transform, false);
            child.transform.localPosition = matrix.MultiplyPoint3x4(Vector3.zero);
            child.transform.localRotation = matrix.rotation;
            Vector3 x = matrix.GetColumn(0);
            Vector3 y = matrix.GetColumn(1);
            Vector3 z = matrix.GetColumn(2);
            Vector3 lossyScale = new Vector3(x.magnitude, y.magnitude, z.magnitude);
            if (Vector3.Dot(Vector3.Cross(x, y), z) < 0f)
            {
                lossyScale.x = -lossyScale.x;
            }

            child.transform.localScale = lossyScale;

            MeshFilter filter = child.AddComponent<MeshFilter>();
            filter.sharedMesh = mesh;
            MeshRenderer renderer = child.AddComponent<MeshRenderer>();
            // One ghost material per source slot keeps the mesh's submesh-to-material pairing
            // unchanged.
            Material[] sources = sourceRenderer != null ? sourceRenderer.sharedMaterials : new Material[0];
            if (sources.Length == 0)
            {
                renderer.sharedMaterial = GetBlueprintGhostMaterial(null);
            }
            else
            {
                Material[] ghostMaterials = new Material[sources.Length];
                for (int i = 0; i < sources.Length; i++)
                {
                    ghostMaterials[i] = GetBlueprintGhostMaterial(sources[i]);
                }

                renderer.sharedMaterials = ghostMaterials;
            }

            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = LightProbeUsage.Off;
            renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
        }

        /// <summary>
        /// Ghost materials are cached per source instance id, with 0 for a null source. A cached
        /// entry that Unity has already destroyed compares as null and is built again. Each new
        /// material is also listed in _blueprintGhostMaterials so DestroyBlueprintGhost can free
        /// it.
        /// </summary>
        private Material GetBlueprintGhostMaterial(Material source)
        {
            int key = source != null ? source.GetInstanceID() : 0;
            Material cached;
            if (_blueprintGhostMaterialCache.TryGetValue(key, out cached) && cached != null)
            {
                return cached;
            }

            cached = CreateBlueprintGhostMaterial(source);
            // A null result is not cached, so a missing shader is looked up again on the next
            // call.
            if (cached != null)
            {
                _blueprintGhostMaterialCache[key] = cached;
                _blueprintGhostMaterials.Add(cached);
            }

            return cached;
        }

        /// <summary>
        /// Copies the source material, keeping its shader and textures, or makes a plain
        /// Standard-shader material when there is no source. Colour alpha is scaled down, and
        /// blend, surface and depth-write settings are changed only where the shader has those
        /// properties. Render queue 3000 is Unity's Transparent queue, so the ghost draws after
        /// opaque geometry. Turning off depth writes keeps the ghost's own surfaces from hiding
        /// each other.
        /// </summary>
        private Material CreateBlueprintGhostMaterial(Material source)
        {
            Shader shader = source != null ? source.shader : Shader.Find("Standard");
            if (shader == null)
            {
                return null;
            }

            Material ghost = source != null ? new Material(source) : new Material(shader);
            ghost.name = "ValheimStudio_BlueprintGhostMaterial";
            SetGhostMaterialColor(ghost, "_Color", 0.42f);
            SetGhostMaterialColor(ghost, "_BaseColor", 0.42f);
            if (ghost.HasProperty("_Mode"))
            {
                ghost.SetFloat("_Mode", 2f);
            }
            if (ghost.HasProperty("_Surface"))
            {
                ghost.SetFloat("_Surface", 1f);
            }
            if (ghost.HasProperty("_SrcBlend"))
            {
                ghost.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            }
            if (ghost.HasProperty("_DstBlend"))
            {
                ghost.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            }
            if (ghost.HasProperty("_ZWrite"))
            {
                ghost.SetFloat("_ZWrite", 0f);
            }
            ghost.EnableKeyword("_ALPHABLEND_ON");
            ghost.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            ghost.DisableKeyword("_ALPHATEST_ON");
            ghost.renderQueue = 3000;
            return ghost;
        }

        /// <summary>
        /// Multiplies the existing alpha rather than replacing it, so an already translucent colour
        /// fades further: 0.5 times 0.42 gives 0.21.
        /// </summary>
        private static void SetGhostMaterialColor(Material material, string property, float alpha)
        {
            if (material == null || !material.HasProperty(property))
            {
                return;
            }

            Color color = material.GetColor(property);
            color.a *= alpha;
            material.SetColor(property, color);
        }

        /// <summary>
        /// Removes the root with all of its ghost children, plus the combined meshes and ghost
        /// materials, which no scene object owns and so must be destroyed here. The cache and snap
        /// offsets are cleared so a later ghost starts fresh. It also works when no ghost exists.
        /// Object.Destroy takes effect at the end of the frame.
        /// </summary>
        private void DestroyBlueprintGhost()
        {
            if (_blueprintGhostRoot != null)
            {
                UnityEngine.Object.Destroy(_blueprintGhostRoot);
            }

            _blueprintGhostRoot = null;
            _blueprintGhostPending = false;
            _blueprintGhostPlaced = false;

            for (int i = 0; i < _blueprintGhostMeshes.Count; i++)
            {
                if (_blueprintGhostMeshes[i] != null)
                {
                    UnityEngine.Object.Destroy(_blueprintGhostMeshes[i]);
                }
            }

            for (int i = 0; i < _blueprintGhostMaterials.Count; i++)
            {
                if (_blueprintGhostMaterials[i] != null)
                {
                    UnityEngine.Object.Destroy(_blueprintGhostMaterials[i]);
                }
            }

            _blueprintGhostMeshes.Clear();
            _blueprintGhostMaterials.Clear();
            _blueprintGhostMaterialCache.Clear();
            _blueprintGhostLocalSnapOffsets.Clear();
        }

        /// <summary>
        /// Projects the mouse into the world at the camera's distance from the clipboard center. A
        /// distance outside 1 to 80 is replaced by 4. Example: a clipboard 120 units away gives a
        /// point 4 units down the mouse ray. A non-finite result falls back to 4 units straight
        /// ahead of the camera.
        /// </summary>
        private Vector3 ComputeClipboardPasteFallbackCenter(Camera camera)
        {
            if (camera == null)
            {
                return _clipboardCenter;
            }

            Vector3 mouse = Input.mousePosition;
            float distance = Vector3.Distance(camera.transform.position, _clipboardCenter);
            if (distance < 1f || distance > 80f)
            {
                distance = 4f;
            }

            Vector3 world = camera.ScreenToWorldPoint(new Vector3(mouse.x, mouse.y, distance));
            if (!IsFiniteVector(world))
            {
                world = camera.transform.position + camera.transform.forward * 4f;
            }

            return world;
        }

        /// <summary>
        /// Shifts the paste along the camera's right vector by ClipboardPasteOverlapNudge when it
        /// would land within overlapRadius of the copied objects. The radius is 2% of the bounds
        /// diagonal, kept between 0.04 and 0.3. Example: a diagonal of 10 gives 0.2, and a diagonal
        /// of 50 gives 0.3.
        /// </summary>
        private Vector3 NudgeClipboardPasteIfOverlappingOriginal(Vector3 pasteCenter, Camera camera)
        {
            if (_clipboardObjects.Count == 0)
            {
                return pasteCenter;
            }

            float overlapRadius = _clipboardHasBounds
                ? Mathf.Max(0.04f, Mathf.Min(0.3f, _clipboardBounds.size.magnitude * 0.02f))
                : 0.04f;
            if (Vector3.Distance(pasteCenter, _clipboardCenter) > overlapRadius)
            {
                return pasteCenter;
            }

            Vector3 right = camera != null ? camera.transform.right : Vector3.right;
            // A near-zero right vector cannot be normalized, so world right is used instead.
            if (right.sqrMagnitude < 0.0001f)
            {
                right = Vector3.right;
            }

            return pasteCenter + right.normalized * ClipboardPasteOverlapNudge;
        }

        private static bool IsFiniteVector(Vector3 value)
        {
            return !float.IsNaN(value.x) && !float.IsNaN(value.y) && !float.IsNaN(value.z)
                && !float.IsInfinity(value.x) && !float.IsInfinity(value.y) && !float.IsInfinity(value.z);
        }

        /// <summary>
        /// With no candidate the clipboard center is kept. Otherwise the hit point is moved back
        /// along the surface normal by GetBoundsExtremeOffset for the clipboard bounds, then out by
        /// ClipboardPasteSurfaceOffset. A degenerate normal is replaced by world up.
        /// </summary>
        private Vector3 ComputeClipboardPasteCenter(MovePlacementCandidate candidate)
        {
            if (candidate == null)
            {
                return _clipboardCenter;
            }

            Vector3 surfaceNormal = candidate.Normal.sqrMagnitude > 0.0001f ? candidate.Normal.normalized : Vector3.up;
            if (_clipboardHasBounds)
            {
                float surfaceToCenter = GetBoundsExtremeOffset(_clipboardBounds, _clipboardCenter, surfaceNormal, true);
                return candidate.Point - surfaceNormal * surfaceToCenter + surfaceNormal * ClipboardPasteSurfaceOffset;
            }

            return candidate.Point + surfaceNormal * ClipboardPasteSurfaceOffset;
        }

        /// <summary>
        /// Creates the holder once and reuses it through a static field. It is hidden, never saved,
        /// survives scene loads and stays inactive. Anything instantiated under it is inactive in
        /// the hierarchy, so its components are not activated until they have been processed.
        /// </summary>
        private static Transform GetEditorStagingInstantiateParent()
        {
            if (_editorStagingInstantiateParent != null)
            {
                return _editorStagingInstantiateParent;
            }

            GameObject holder = new GameObject("ValheimAxiom_EditorStagingInstantiateHolder");
            holder.hideFlags = HideFlags.HideAndDontSave;
            holder.SetActive(false);
            if (holder.GetComponent<EditorStagingMarker>() == null)
            {
                holder.AddComponent<EditorStagingMarker>();
            }

            UnityEngine.Object.DontDestroyOnLoad(holder);
            _editorStagingInstantiateParent = holder.transform;
            return _editorStagingInstantiateParent;
        }

        /// <summary>
        /// Views are disabled and then removed with DestroyImmediate, so they are gone before the
        /// instance is ever activated; a deferred Destroy would still leave them in place at that
        /// point. An exception ends the loop quietly and leaves the remaining views.
        /// </summary>
        private static void StripEditorStagingNetworkViews(GameObject go)
        {
            if (go == null)
            {
                return;
            }

            try
            {
                ZNetView[] views = go.GetComponentsInChildren<ZNetView>(true);
                for (int i = views.Length - 1; i >= 0; i--)
                {
                    ZNetView nview = views[i];
                    if (nview == null)
                    {
                        continue;
                    }

                    nview.enabled = false;
                    UnityEngine.Object.DestroyImmediate(nview);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Only an enabled view whose GetZDO returns non-null counts as networked. A null view, a
        /// disabled view, a null ZDO or an exception all count as staging.
        /// </summary>
        private static bool IsEditorStagingNetworkObject(ZNetView zNetView)
        {
            if (zNetView == null)
            {
                return true;
            }

            if (!zNetView.enabled)
            {
                return true;
            }

            try
            {
                return TryInvokeNoArgs(zNetView, "GetZDO") == null;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// A marker anywhere under the object settles it. Otherwise the deletable root's network
        /// view is judged, and an object with no view at all also counts as staging.
        /// </summary>
        private static bool IsEditorStagingObject(GameObject go)
        {
            if (go == null)
            {
                return false;
            }

            if (go.GetComponentInChildren<EditorStagingMarker>(true) != null)
            {
                return true;
            }

            GameObject deletable = ResolveDeletableRoot(go);
            if (deletable == null)
            {
                deletable = go;
            }

            ZNetView zNetView = deletable.GetComponent<ZNetView>();
            if (zNetView == null)
            {
                zNetView = deletable.GetComponentInChildren<ZNetView>(true);
            }

            return IsEditorStagingNetworkObject(zNetView);
        }

        /// <summary>
        /// The order matters. The copy is made inactive under the holder, marked, stripped of
        /// network views, and has its WearNTear and other gameplay components prepared. Only then
        /// is it detached, keeping its world pose, and activated.
        /// </summary>
        private static GameObject InstantiateEditorStagingPrefabStatic(GameObject prefab, Vector3 position, Quaternion rotation)
        {
            if (prefab == null)
            {
                return null;
            }

            Transform holder = GetEditorStagingInstantiateParent();
            GameObject instance = UnityEngine.Object.Instantiate(prefab, position, rotation, holder);
            instance.SetActive(false);
            EnsureEditorStagingMarker(instance);
            StripEditorStagingNetworkViews(instance);
            PrepareEditorStagingWearNTear(instance);
            PrepareEditorStagingGameplayComponents(instance);
            instance.transform.SetParent(null, true);
            instance.SetActive(true);
            return instance;
        }

        /// <summary>
        /// Like staging instantiation, but every behaviour, collider and rigidbody is removed,
        /// leaving only the visual parts and the marker.
        /// </summary>
        private static GameObject InstantiateVisualOnlyPreviewStatic(GameObject prefab, Vector3 position, Quaternion rotation)
        {
            if (prefab == null)
            {
                return null;
            }

            Transform holder = GetEditorStagingInstantiateParent();
            GameObject instance = UnityEngine.Object.Instantiate(prefab, position, rotation, holder);
            instance.SetActive(false);
            StripEditorStagingNetworkViews(instance);
            DisableNonVisualGameplayComponents(instance);
            EnsureEditorStagingMarker(instance);
            instance.transform.SetParent(null, true);
            instance.SetActive(true);
            return instance;
        }

        /// <summary>
        /// Behaviours are destroyed in reverse order. The marker is skipped so that a copy which
        /// already has one keeps it.
        /// </summary>
        private static void DisableNonVisualGameplayComponents(GameObject go)
        {
            if (go == null)
            {
                return;
            }

            MonoBehaviour[] behaviours = go.GetComponentsInChildren<MonoBehaviour>(true);
            for (int i = behaviours.Length - 1; i >= 0; i--)
            {
                MonoBehaviour behaviour = behaviours[i];
                if (behaviour == null || behaviour is EditorStagingMarker)
                {
                    continue;
                }

                UnityEngine.Object.DestroyImmediate(behaviour);
            }

            Collider[] colliders = go.GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < colliders.Length; i++)
            {
                if (colliders[i] != null)
                {
                    UnityEngine.Object.DestroyImmediate(colliders[i]);
                }
            }

            Rigidbody[] bodies = go.GetComponentsInChildren<Rigidbody>(true);
            for (int i = 0; i < bodies.Length; i++)
            {
                if (bodies[i] != null)
                {
                    UnityEngine.Object.DestroyImmediate(bodies[i]);
                }
            }
        }

        /// <summary>
        /// Adds the marker only once, so repeated calls leave exactly one on the object.
        /// </summary>
        private static void EnsureEditorStagingMarker(GameObject go)
        {
            if (go == null)
            {
                return;
            }

            if (go.GetComponent<EditorStagingMarker>() == null)
            {
                go.AddComponent<EditorStagingMarker>();
            }
        }

        /// <summary>
        /// Passes only when the root itself carries the marker and every WearNTear under it reports
        /// unnetworked staging; an exception counts as failure.
        /// </summary>
        private static bool ValidateEditorStagingInstance(GameObject go)
        {
            if (go == null)
            {
                return false;
            }

            if (go.GetComponent<EditorStagingMarker>() == null)
            {
                return false;
            }

            try
            {
                WearNTear[] pieces = go.GetComponentsInChildren<WearNTear>(true);
                for (int i = 0; i < pieces.Length; i++)
                {
                    WearNTear wnt = pieces[i];
                    if (wnt == null)
                    {
                        continue;
                    }

                    if (!EditorStagingWearNTearHelper.IsUnnetworkedStaging(wnt))
                    {
                        return false;
                    }
                }
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// For each WearNTear, m_nview is cleared through reflection, ForceStableCached is applied,
        /// and the component is disabled. Any exception stops the pass quietly.
        /// </summary>
        private static void PrepareEditorStagingWearNTear(GameObject go)
        {
            if (go == null)
            {
                return;
            }

            try
            {
                WearNTear[] pieces = go.GetComponentsInChildren<WearNTear>(true);
                for (int i = 0; i < pieces.Length; i++)
                {
                    WearNTear wnt = pieces[i];
                    if (wnt == null)
                    {
                        continue;
                    }

                    FreeBuildReflection.TrySetFieldCached(wnt, "m_nview", null);
                    FreeBuildReflection.ForceStableCached(wnt);
                    wnt.enabled = false;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Marker, WearNTear and Piece behaviours are left as they are. Types whose short name
        /// matches one of the listed names are destroyed, in any namespace, and every other
        /// behaviour is disabled.
        /// </summary>
        private static void PrepareEditorStagingGameplayComponents(GameObject go)
        {
            if (go == null)
            {
                return;
            }

            try
            {
                MonoBehaviour[] behaviours = go.GetComponentsInChildren<MonoBehaviour>(true);
                for (int i = behaviours.Length - 1; i >= 0; i--)
                {
                    MonoBehaviour behaviour = behaviours[i];
                    if (behaviour == null || behaviour is EditorStagingMarker || behaviour is WearNTear || behaviour is Piece)
                    {
                        continue;
                    }

                    string typeName = behaviour.GetType().Name;
                    if (typeName == "TreeBase" || typeName == "TreeLog" || typeName == "ZSyncTransform" || typeName == "MineRock" || typeName == "Destructible")
                    {
                        UnityEngine.Object.DestroyImmediate(behaviour);
                        continue;
                    }

                    behaviour.enabled = false;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Instance wrapper over the static staging instantiation.
        /// </summary>
        private GameObject InstantiateEditorStagingPrefab(GameObject prefab, Vector3 position, Quaternion rotation)
        {
            return InstantiateEditorStagingPrefabStatic(prefab, position, rotation);
        }

        /// <summary>
        /// Build placement yields an unnetworked staging copy, not a networked piece.
        /// </summary>
        private GameObject InstantiateBuildPrefab(GameObject prefab, Vector3 position, Quaternion rotation)
        {
            if (prefab == null)
            {
                return null;
            }

            return InstantiateEditorStagingPrefab(prefab, position, rotation);
        }

        /// <summary>
        /// Clipboard paste also yields an unnetworked staging copy.
        /// </summary>
        private GameObject InstantiateClipboardPrefab(GameObject prefab, Vector3 position, Quaternion rotation)
        {
            if (prefab == null)
            {
                return null;
            }

            return InstantiateEditorStagingPrefab(prefab, position, rotation);
        }

        /// <summary>
        /// True only when a network view is found on the object or a child and IsValid returns
        /// true; exceptions count as false.
        /// </summary>
        private static bool IsPersistableWorldObject(GameObject go)
        {
            if (go == null)
            {
                return false;
            }

            ZNetView zNetView = go.GetComponent<ZNetView>();
            if (zNetView == null)
            {
                zNetView = go.GetComponentInChildren<ZNetView>(true);
            }

            if (zNetView == null)
            {
                return false;
            }

            try
            {
                return zNetView.IsValid();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Tries three checks in order: a valid view, a valid view after repair, then any view with
        /// a non-null ZDO. If all fail, the object is destroyed and the reference is set to null so
        /// the caller cannot keep the destroyed object. EnsureNetworkedPasteIsAwake runs first.
        /// </summary>
        private static bool TryAcceptPersistableSpawn(ref GameObject spawned)
        {
            if (spawned == null)
            {
                return false;
            }

            EnsureNetworkedPasteIsAwake(spawned);

            if (IsPersistableWorldObject(spawned))
            {
                return true;
            }

            // Repair runs without a prefab reference, which is passed through to the ZNetScene
            // registration.
            if (TryRepairSpawnedNetworkViews(spawned, null) && IsPersistableWorldObject(spawned))
            {
                return true;
            }

            ZNetView zNetView = spawned.GetComponent<ZNetView>();
            if (zNetView == null)
            {
                zNetView = spawned.GetComponentInChildren<ZNetView>(true);
            }

            if (zNetView != null)
            {
                try
                {
                    // A view with a ZDO is accepted here even though IsValid failed earlier.
                    if (TryInvokeNoArgs(zNetView, "GetZDO") != null)
                    {
                        return true;
                    }
                }
                catch
                {
                }
            }

            UnityEngine.Object.Destroy(spawned);
            spawned = null;
            return false;
        }

        /// <summary>
        /// For each view: enable it, activate its GameObject, call ResetZDO through reflection when
        /// invalid, register it with ZNetScene, and claim ownership if valid but not owned. Returns
        /// true if any reset succeeded or any view ends up with a ZDO, and false when there are no
        /// views.
        /// </summary>
        private static bool TryRepairSpawnedNetworkViews(GameObject spawned, GameObject prefab)
        {
            if (spawned == null)
            {
                return false;
            }

            ZNetView[] views = spawned.GetComponentsInChildren<ZNetView>(true);
            if (views == null || views.Length == 0)
            {
                return false;
            }

            bool repairedAny = false;
            for (int i = 0; i < views.Length; i++)
            {
                ZNetView view = views[i];
                if (view == null)
                {
                    continue;
                }

                if (!view.enabled)
                {
                    view.enabled = true;
                }

                if (!view.gameObject.activeSelf)
                {
                    view.gameObject.SetActive(true);
                }

                bool valid = false;
                try
                {
                    valid = view.IsValid();
                }
                catch
                {
                    valid = false;
                }

                if (!valid)
                {
                    // The method is used only when it exists and takes no parameters; a reset that
                    // throws does not count as repaired.
                    MethodInfo resetZdo = FindMethodNoLog(typeof(ZNetView), "ResetZDO");
                    if (resetZdo != null && resetZdo.GetParameters().Length == 0)
                    {
                        try
                        {
                            resetZdo.Invoke(view, null);
                            repairedAny = true;
                        }
                        catch
                        {
                        }
                    }
                }

                TryRegisterSpawnedViewWithZNetScene(view, prefab);

                try
                {
                    if (view.IsValid() && !view.IsOwner())
                    {
                        view.ClaimOwnership();
                    }
                }
                catch
                {
                }

                try
                {
                    if (TryInvokeNoArgs(view, "GetZDO") != null)
                    {
                        repairedAny = true;
                    }
                }
                catch
                {
                }
            }

            return repairedAny;
        }
    }
}
