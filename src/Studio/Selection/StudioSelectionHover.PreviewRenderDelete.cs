/*
 * Builds preview textures for prefabs and selected objects, and deletes selected objects with undo
 * and redo. Preview rendering takes a clone of the object, or one supplied by the caller, and
 * moves it onto PreviewLayer. It renders the clone once with a disabled orthographic camera into a
 * render texture, copies the pixels into a Texture2D, and then restores the layers and renderer
 * states it changed; when there is nothing to render it returns a flat fallback texture instead.
 * Deletion records each selected root's transform, renderer, collider and child states in a batch,
 * deletes through DeleteObjectForUndo, and moves batches between the undo and redo stacks,
 * trimming history to UndoHistoryLimit. A separate fast path deletes staged objects without
 * recording undo.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using ValheimAxiom.Core;
using UnityEngine.UI;

namespace ValheimAxiom.Studio.Selection
{
    public sealed partial class StudioSelectionHover : EditorModule
    {
        /// <summary>
        /// Renders a preview of a prefab by making its own visual-only clone, so the render below
        /// is called with cloneForPreview false. If the first render has too few visible pixels,
        /// every material is swapped for a simple unlit one and the clone is rendered again. Any
        /// exception returns null rather than a fallback texture. The temporary materials and the
        /// clone are destroyed in finally on every path, including the exception path.
        /// </summary>
        private static Texture2D RenderNaturePreviewTexture(GameObject prefab)
        {
            if (prefab == null) return null;
            GameObject clone = null;
            // Collects only the materials created here, so finally destroys those and leaves the
            // prefab's shared materials alone.
            List<Material> tempMaterials = new List<Material>();
            try
            {
                // The clone is placed at a fixed world position with no rotation;
                // RenderSelectionPreview aims its camera from the clone's renderer bounds, so the
                // position does not need to match the prefab's placement.
                clone = InstantiateVisualOnlyPreviewStatic(prefab, new Vector3(125000f, 9800f, 125000f), Quaternion.identity);
                clone.name = "ValheimStudio_NaturePreview_" + CleanCloneName(prefab.name);
                // HideAndDontSave keeps the clone out of the hierarchy and out of saved scenes
                // while it exists.
                clone.hideFlags = HideFlags.HideAndDontSave;
                StripStudioRuntimeChildren(clone);
                ForceEnableNewPasteRenderers(clone);
                // Runs before the renderer loop, so the objects activated there keep their
                // behaviours disabled, rigidbodies kinematic and colliders off.
                PreparePreviewCloneForRender(clone);

                Renderer[] renderers = clone.GetComponentsInChildren<Renderer>(true);
                for (int i = 0; i < renderers.Length; i++)
                {
                    Renderer r = renderers[i];
                    if (r == null) continue;
                    // Walks up from each renderer and activates every ancestor up to and including
                    // the clone root; a renderer under an inactive parent would not be drawn by
                    // the camera.
                    Transform parent = r.transform;
                    while (parent != null)
                    {
                        parent.gameObject.SetActive(true);
                        // Stops at the clone root so the walk never activates objects above the
                        // clone.
                        if (parent == clone.transform) break;
                        parent = parent.parent;
                    }
                    r.forceRenderingOff = false;
                    MaterialPropertyBlock block = new MaterialPropertyBlock();
                    // Reads the existing block first so setting _InstanceFade keeps any other
                    // per-renderer properties already on it.
                    r.GetPropertyBlock(block);
                    block.SetFloat("_InstanceFade", 1f);
                    r.SetPropertyBlock(block);
                }
                LODGroup[] lodGroups = clone.GetComponentsInChildren<LODGroup>(true);
                for (int i = 0; i < lodGroups.Length; i++)
                {
                    lodGroups[i].enabled = true;
                    // ForceLOD(0) pins each LOD group to its first level, so the preview does not
                    // depend on the camera's distance from the clone.
                    lodGroups[i].ForceLOD(0);
                }

                Texture2D tex = RenderSelectionPreview(clone, cloneForPreview: false);
                // A null texture skips the retry and is returned as null; only a texture that
                // exists but fails the pixel test triggers the material swap.
                if (tex != null && !HasNaturePreviewPixels(tex))
                {
                    // The rejected first render is destroyed before the second render replaces it,
                    // so only one texture is handed back.
                    UnityEngine.Object.Destroy(tex);
                    Renderer[] previewRenderers = clone.GetComponentsInChildren<Renderer>(true);
                    for (int r = 0; r < previewRenderers.Length; r++)
                    {
                        Renderer renderer = previewRenderers[r];
                        Material[] originalMaterials = renderer.sharedMaterials;
                        // A new array is assigned at the end, because changing elements of the
                        // array returned by sharedMaterials would not change the renderer.
                        Material[] replacementMaterials = new Material[originalMaterials.Length];
                        for (int m = 0; m < originalMaterials.Length; m++)
                        {
                            Material source = originalMaterials[m];
                            Texture mainTexture = source != null && source.HasProperty("_MainTex") ? source.GetTexture("_MainTex") : null;
                            // A material with a _MainTex texture gets a cutout shader that keeps
                            // the texture's alpha; one without gets a flat color shader.
                            Shader shader = Shader.Find(mainTexture != null ? "Unlit/Transparent Cutout" : "Unlit/Color");
                            if (shader == null)
                            {
                                // When Shader.Find cannot find the shader, that slot keeps its
                                // original material instead of being left null.
                                replacementMaterials[m] = source;
                                continue;
                            }
                            Material replacement = new Material(shader);
                            if (mainTexture != null) replacement.mainTexture = mainTexture;
                            else replacement.color = source != null && source.HasProperty("_Color") ? source.GetColor("_Color") : new Color(0.35f, 0.5f, 0.3f, 1f);
                            replacementMaterials[m] = replacement;
                            // Only materials created here are tracked, because the finally block
                            // destroys everything in this list.
                            tempMaterials.Add(replacement);
                        }
                        renderer.sharedMaterials = replacementMaterials;
                    }
                    tex = RenderSelectionPreview(clone, cloneForPreview: false);
                }
                return tex;
            }
            catch
            {
                return null;
            }
            finally
            {
                // Runs after the texture has been read back, so destroying the swapped materials
                // and the clone does not affect the returned texture.
                for (int i = 0; i < tempMaterials.Count; i++) UnityEngine.Object.Destroy(tempMaterials[i]);
                if (clone != null) UnityEngine.Object.Destroy(clone);
            }
        }

        /// <summary>
        /// Counts a pixel as visible when its alpha is above 16 and its summed RGB is above 48, and
        /// returns true as soon as 16 such pixels are found. For example, an all-transparent render
        /// returns false, and so does one that has only near-black opaque pixels. The preview
        /// camera clears to an alpha of 0, so background pixels never pass the alpha test.
        /// </summary>
        private static bool HasNaturePreviewPixels(Texture2D texture)
        {
            Color32[] pixels = texture.GetPixels32();
            int visible = 0;
            for (int i = 0; i < pixels.Length; i++)
            {
                Color32 pixel = pixels[i];
                if (pixel.a <= 16) continue;
                if (pixel.r + pixel.g + pixel.b <= 48) continue;
                visible++;
                if (visible >= 16) return true;
            }
            return false;
        }

        /// <summary>
        /// Stops the preview clone's scripts, physics and collisions without removing any
        /// components: it disables each Behaviour, makes each Rigidbody kinematic and disables each
        /// Collider, including those on inactive children. Any exception is swallowed, so the clone
        /// is still rendered in whatever state it has reached.
        /// </summary>
        private static void PreparePreviewCloneForRender(GameObject clone)
        {
            if (clone == null) return;
            try
            {
                Behaviour[] behaviours = clone.GetComponentsInChildren<Behaviour>(true);
                for (int i = 0; i < behaviours.Length; i++)
                {
                    Behaviour behaviour = behaviours[i];
                    if (behaviour == null || behaviour.GetType() == typeof(Transform)) continue;
                    behaviour.enabled = false;
                }

                Rigidbody[] bodies = clone.GetComponentsInChildren<Rigidbody>(true);
                for (int i = 0; i < bodies.Length; i++) if (bodies[i] != null) bodies[i].isKinematic = true;

                Collider[] colliders = clone.GetComponentsInChildren<Collider>(true);
                for (int i = 0; i < colliders.Length; i++) if (colliders[i] != null) colliders[i].enabled = false;
            }
            catch { }
        }

        /// <summary>
        /// Returns the icon sprite of the named prefab's Piece component. It looks on the root
        /// first, then on the children including inactive ones. The m_icon field is read by
        /// reflection as a public or non-public instance field. A sprite with no texture, a missing
        /// field or any exception gives null.
        /// </summary>
        private static Sprite ResolvePrefabIconSprite(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName)) return null;
            GameObject prefab = ResolvePrefabByName(prefabName);
            if (prefab == null) return null;
            try
            {
                Component piece = prefab.GetComponent(typeof(Piece));
                if (piece == null) piece = prefab.GetComponentInChildren(typeof(Piece), true);
                if (piece == null) return null;
                FieldInfo iconField = piece.GetType().GetField("m_icon", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (iconField == null) return null;
                Sprite icon = iconField.GetValue(piece) as Sprite;
                if (icon != null && icon.texture != null) return icon;
            }
            catch { }
            return null;
        }

        public static Texture2D GetOrCreatePrefabPreviewTexture(string prefabName)
        {
            return null;
        }

        /// <summary>
        /// Produces a lower-case, underscore-separated key from a display name, then rewrites it
        /// through a chain of substring replacements applied in order. Each Replace works on the
        /// result of the previous one, so earlier entries take precedence. Example: "Wood Stairs
        /// 2x" becomes "wood_stairs_2x", which the wood_stairs_2x entry turns into
        /// "wood_stepladder", so the later wood_stairs entry no longer matches. Another example:
        /// "Wood Wall 2x2" becomes "wood_wall". Null or empty input returns an empty string.
        /// </summary>
        private static string NormalizePreviewPrefabName(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            return value.Trim().ToLowerInvariant()
                .Replace(" ", "_")
                .Replace("-", "_")
                .Replace("°", string.Empty)
                .Replace("wood_wall_1x1", "wood_wall_half")
                .Replace("wood_wall_2x1", "wood_wall")
                .Replace("wood_wall_2x2", "wood_wall")
                .Replace("wood_wall_4x2", "wood_wall_log")
                .Replace("wood_floor_1x1", "wood_floor_1x1")
                .Replace("wood_floor_2x2", "wood_floor")
                .Replace("wood_floor_4x4", "wood_floor")
                .Replace("wood_beam_2m", "wood_beam")
                .Replace("wood_pole_2m", "wood_pole")
                .Replace("wood_stairs_2x", "wood_stepladder")
                .Replace("wood_stairs", "wood_stair")
                .Replace("wood_roof_26", "wood_roof")
                .Replace("wood_roof_45", "wood_roof_45")
                .Replace("wood_roof_56", "wood_roof_45")
                .Replace("wood_corner_26", "wood_roof_ocorner")
                .Replace("wood_corner_45", "wood_roof_ocorner45")
                .Replace("stone_floor_2x2", "stone_floor_2x2")
                .Replace("stone_wall_1x1", "stone_wall_1x1")
                .Replace("stone_wall_2x1", "stone_wall_2x1")
                .Replace("stone_wall_4x2", "stone_wall_4x2")
                .Replace("stone_pillar", "stone_pillar")
                .Replace("stone_arch", "stone_arch")
                .Replace("stone_stair", "stone_stair")
                .Replace("workbench", "piece_workbench")
                .Replace("wood_chair", "piece_chair")
                .Replace("wood_table", "piece_table")
                .Replace("wood_chest", "piece_chest_wood");
        }

        private static Texture2D GetOrCreateSelectionPreview(GameObject go)
        {
            return null;
        }

        /// <summary>
        /// Renders one image of go into a square texture of PreviewTextureSize pixels. When
        /// cloneForPreview is true it renders a clean copy instead and destroys that copy
        /// afterwards. With no renderers, or no usable bounds, it returns the fallback texture.
        /// Glow and gizmo renderers are disabled during the render, and the other objects are moved
        /// to PreviewLayer; finally puts both back. Any exception returns a fallback texture named
        /// after the object.
        /// </summary>
        private static Texture2D RenderSelectionPreview(GameObject go, bool cloneForPreview)
        {
            try
            {
                GameObject cleanCloneForPreview = cloneForPreview ? CreateCleanPreviewObject(go) : null;
                // CreateCleanPreviewObject returns the source itself when cloning fails; in that
                // case ownership is false, so the caller's object is never destroyed here.
                bool ownsTemporaryClone = cleanCloneForPreview != null && cleanCloneForPreview != go;
                if (cleanCloneForPreview != null) go = cleanCloneForPreview;

                Renderer[] renderers = go.GetComponentsInChildren<Renderer>(true);
                if (renderers == null || renderers.Length == 0)
                {
                    Texture2D fallback = CreateFallbackPreviewTexture(CleanCloneName(go.name));
                    if (ownsTemporaryClone && go != null) UnityEngine.Object.Destroy(go);
                    return fallback;
                }

                Bounds bounds;
                if (!TryGetRenderBounds(renderers, out bounds))
                {
                    Texture2D fallback = CreateFallbackPreviewTexture(CleanCloneName(go.name));
                    if (ownsTemporaryClone && go != null) UnityEngine.Object.Destroy(go);
                    return fallback;
                }

                // hiddenRenderers and rendererStates are parallel lists; index i of one always
                // pairs with index i of the other, which lets finally restore each renderer's own
                // enabled flag.
                List<Renderer> hiddenRenderers = new List<Renderer>(8);
                List<bool> rendererStates = new List<bool>(8);
                for (int i = 0; i < renderers.Length; i++)
                {
                    Renderer r = renderers[i];
                    if (r == null) continue;
                    // Glow and gizmo renderers are switched off during the render so selection
                    // highlights and handles do not appear in the preview.
                    bool hide = SelectionGlow.IsGlowObject(r.gameObject) || IsMoveGizmoObject(r.gameObject) || IsRotationGizmoObject(r.gameObject);
                    if (!hide) continue;
                    hiddenRenderers.Add(r);
                    rendererStates.Add(r.enabled);
                    r.enabled = false;
                }

                Transform[] transforms = go.GetComponentsInChildren<Transform>(true);
                List<Transform> movedTransforms = new List<Transform>(transforms != null ? transforms.Length : 0);
                List<int> originalLayers = new List<int>(transforms != null ? transforms.Length : 0);
                if (transforms != null)
                {
                    for (int i = 0; i < transforms.Length; i++)
                    {
                        Transform t = transforms[i];
                        if (t == null || t.gameObject == null) continue;
                        // Glow and gizmo objects keep their own layer, so the camera's culling
                        // mask leaves them out as well.
                        if (SelectionGlow.IsGlowObject(t.gameObject) || IsMoveGizmoObject(t.gameObject) || IsRotationGizmoObject(t.gameObject)) continue;
                        movedTransforms.Add(t);
                        originalLayers.Add(t.gameObject.layer);
                        // Moving the object onto PreviewLayer, together with the culling masks
                        // below, means only this object is drawn and lit, not the scene around it.
                        t.gameObject.layer = PreviewLayer;
                    }
                }

                RenderTexture rt = null;
                Camera cam = null;
                GameObject camGo = null;
                try
                {
                    rt = new RenderTexture(PreviewTextureSize, PreviewTextureSize, 16, RenderTextureFormat.ARGB32);
                    camGo = new GameObject("ValheimStudio_PreviewCamera");
                    camGo.hideFlags = HideFlags.HideAndDontSave;
                    cam = camGo.AddComponent<Camera>();
                    // A disabled camera draws nothing on its own each frame; it renders only
                    // through the explicit Render call below.
                    cam.enabled = false;
                    cam.clearFlags = CameraClearFlags.SolidColor;
                    // The background alpha is 0, so uncovered pixels come back transparent in the
                    // read-back texture.
                    cam.backgroundColor = new Color(0.05f, 0.07f, 0.09f, 0f);
                    cam.cullingMask = 1 << PreviewLayer;

                    Light light = camGo.AddComponent<Light>();
                    light.type = LightType.Directional;
                    light.intensity = 1.6f;
                    light.cullingMask = 1 << PreviewLayer;
                    light.shadows = LightShadows.None;

                    cam.orthographic = true;
                    // The view is sized from the bounds with a floor of 0.75 and 25% margin.
                    // Example: extents magnitude 2 gives an orthographic size of 2.5, while a tiny
                    // object with magnitude 0.2 still gets 0.9375.
                    cam.orthographicSize = Mathf.Max(bounds.extents.magnitude, 0.75f) * 1.25f;
                    cam.nearClipPlane = 0.01f;
                    cam.farClipPlane = 200f;
                    Vector3 dir = new Vector3(1f, 0.65f, -1f).normalized;
                    // The camera sits back from the bounds center against dir, at 3.2 times the
                    // extents magnitude but never closer than 3. Example: magnitude 2 gives a
                    // distance of 6.4, and magnitude 0.5 gives 3.
                    cam.transform.position = bounds.center - dir * Mathf.Max(bounds.extents.magnitude * 3.2f, 3f);
                    Vector3 lookDir = bounds.center - cam.transform.position;
                    // Guards LookRotation against a zero-length direction by falling back to dir.
                    if (lookDir.sqrMagnitude < 0.0001f) lookDir = dir;
                    cam.transform.rotation = Quaternion.LookRotation(lookDir.normalized, Vector3.up);
                    cam.targetTexture = rt;
                    cam.Render();

                    // ReadPixels reads from RenderTexture.active, so the render texture is made
                    // active for the copy and the previous active target is restored afterwards.
                    RenderTexture previousRt = RenderTexture.active;
                    RenderTexture.active = rt;
                    Texture2D icon = new Texture2D(PreviewTextureSize, PreviewTextureSize, TextureFormat.ARGB32, false);
                    icon.ReadPixels(new Rect(0f, 0f, PreviewTextureSize, PreviewTextureSize), 0, 0);
                    icon.Apply(false, false);
                    RenderTexture.active = previousRt;
                    icon.name = "ValheimStudio_Preview_" + CleanCloneName(go.name);
                    return icon;
                }
                finally
                {
                    // Restores layers by index from the parallel originalLayers list, skipping
                    // transforms destroyed during the render.
                    for (int i = 0; i < movedTransforms.Count; i++)
                    {
                        Transform t = movedTransforms[i];
                        if (t == null || t.gameObject == null) continue;
                        if (i < originalLayers.Count) t.gameObject.layer = originalLayers[i];
                    }
                    for (int i = 0; i < hiddenRenderers.Count; i++)
                    {
                        Renderer r = hiddenRenderers[i];
                        if (r == null) continue;
                        if (i < rendererStates.Count) r.enabled = rendererStates[i];
                    }
                    // The camera's target is cleared before the render texture is destroyed, so
                    // the camera does not keep a reference to a destroyed texture.
                    if (cam != null) cam.targetTexture = null;
                    if (rt != null) UnityEngine.Object.Destroy(rt);
                    if (camGo != null) UnityEngine.Object.Destroy(camGo);
                    if (ownsTemporaryClone && go != null) UnityEngine.Object.Destroy(go);
                }
            }
            catch
            {
                return CreateFallbackPreviewTexture(go != null ? CleanCloneName(go.name) : "?");
            }
        }

        /// <summary>
        /// Builds a clean copy for previewing. It instantiates the prefab resolved from the
        /// object's undo prefab name, or the object itself when no prefab resolves. The copy is
        /// placed at the origin, hidden, stripped of studio runtime children and has its renderers
        /// forced on. On an exception it destroys any partial copy and returns the source;
        /// RenderSelectionPreview detects this by identity and does not destroy the source.
        /// </summary>
        private static GameObject CreateCleanPreviewObject(GameObject source)
        {
            if (source == null) return null;
            GameObject prefab = ResolvePrefabByName(ResolvePrefabNameForUndo(source));
            GameObject clone = null;
            try
            {
                if (prefab != null)
                {
                    clone = InstantiateEditorStagingPrefabStatic(prefab, Vector3.zero, Quaternion.identity);
                    clone.name = "ValheimStudio_PreviewClone_" + CleanCloneName(prefab.name);
                }
                else
                {
                    clone = InstantiateEditorStagingPrefabStatic(source, Vector3.zero, Quaternion.identity);
                    clone.name = "ValheimStudio_PreviewClone_" + CleanCloneName(source.name);
                }
                clone.hideFlags = HideFlags.HideAndDontSave;
                StripStudioRuntimeChildren(clone);
                ForceEnableNewPasteRenderers(clone);
                return clone;
            }
            catch
            {
                if (clone != null) UnityEngine.Object.Destroy(clone);
                return source;
            }
        }

        /// <summary>
        /// Merges the world bounds of all non-null, non-glow renderers. It starts from the first
        /// qualifying renderer's bounds rather than the zero-sized box at the origin, so the origin
        /// is not pulled into the result. It returns false when no renderer qualifies, and bounds
        /// is then left as that zero box.
        /// </summary>
        private static bool TryGetRenderBounds(Renderer[] renderers, out Bounds bounds)
        {
            bounds = new Bounds(Vector3.zero, Vector3.zero);
            bool found = false;
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer r = renderers[i];
                if (r == null) continue;
                if (SelectionGlow.IsGlowObject(r.gameObject)) continue;
                if (!found)
                {
                    bounds = r.bounds;
                    found = true;
                }
                else
                {
                    bounds.Encapsulate(r.bounds);
                }
            }
            return found;
        }

        /// <summary>
        /// Draws a solid background with one filled rectangle covering pixels with x from 35 to 93
        /// and y from 29 to 91. These pixel ranges are fixed, so they do not scale with
        /// PreviewTextureSize.
        /// </summary>
        private static Texture2D CreateFallbackPreviewTexture(string label)
        {
            Texture2D tex = new Texture2D(PreviewTextureSize, PreviewTextureSize, TextureFormat.RGBA32, false);
            Color bg = new Color(0.08f, 0.1f, 0.13f, 1f);
            Color block = new Color(0.18f, 0.28f, 0.34f, 1f);
            for (int y = 0; y < PreviewTextureSize; y++)
            {
                for (int x = 0; x < PreviewTextureSize; x++)
                {
                    bool inBlock = x > 34 && x < 94 && y > 28 && y < 92;
                    tex.SetPixel(x, y, inBlock ? block : bg);
                }
            }
            tex.Apply(false, false);
            tex.name = "ValheimStudio_PreviewFallback_" + label;
            return tex;
        }

        /// <summary>
        /// Lists the distinct objects held by the current direct move, but only when that move
        /// started from a paste; otherwise it returns an empty list. Each state supplies its
        /// GameObject, or its Transform's object when the GameObject is null.
        /// </summary>
        private List<GameObject> CaptureActiveDirectMoveStagedObjects()
        {
            List<GameObject> returnValue = new List<GameObject>(_directMoveStartStates.Count);
            if (!_activeDirectMoveFromPaste) return returnValue;

            for (int i = 0; i < _directMoveStartStates.Count; i++)
            {
                MoveObjectState state = _directMoveStartStates[i];
                GameObject go = state != null
                    ? (state.GameObject != null ? state.GameObject : (state.Transform != null ? state.Transform.gameObject : null))
                    : null;
                if (go != null && !returnValue.Contains(go)) returnValue.Add(go);
            }
            return returnValue;
        }

        /// <summary>
        /// Destroys staged objects immediately, with no undo batch, so the deletion cannot be
        /// undone. The extra objects come first, then the selection. Each is resolved to its
        /// deletable root, and glow objects and duplicates are skipped. Selection visuals and glow
        /// are cleared before anything is destroyed, then the selection and hover state is reset.
        /// </summary>
        private void FastDeleteSelectedStagedObjectsNoUndo(List<GameObject> additionalStagedObjects = null)
        {
            // Returns only when both sources are empty, so extra staged objects are still deleted
            // when nothing is selected.
            if (_selectedTargets.Count == 0 &&
                (additionalStagedObjects == null || additionalStagedObjects.Count == 0))
            {
                return;
            }

            List<GameObject> objects = new List<GameObject>(_selectedTargets.Count + (additionalStagedObjects != null ? additionalStagedObjects.Count : 0));
            if (additionalStagedObjects != null)
            {
                for (int i = 0; i < additionalStagedObjects.Count; i++)
                {
                    GameObject target = ResolveDeletableRoot(additionalStagedObjects[i]);
                    if (target == null || SelectionGlow.IsGlowObject(target) || objects.Contains(target)) continue;
                    objects.Add(target);
                }
            }
            for (int i = 0; i < _selectedTargets.Count; i++)
            {
                GameObject go = ResolveDeletableRoot(_selectedTargets[i].GameObject);
                if (go == null) continue;
                if (SelectionGlow.IsGlowObject(go)) continue;
                if (!objects.Contains(go)) objects.Add(go);
            }

            ClearSelectionVisuals(true);
            SelectionGlow.ClearAll();
            for (int i = 0; i < objects.Count; i++)
            {
                // Each object is removed from the editor-placed tracking before it is destroyed.
                ForgetEditorPlacedObjectForExit(objects[i]);
                TryHardDeleteNoDrop(objects[i]);
            }

            _selectedTargets.Clear();
            _selectionHighlightRefreshedAt.Clear();
            _selectedTarget = default(HoverTarget);
            _selectedObject = null;
            _hoveredTarget = default(HoverTarget);
            _hoveredPiece = null;
            _hoveredObject = null;
            // A fresh empty array rather than null, so later code that loops over the hovered
            // renderers sees no elements.
            _hoveredRenderers = new Renderer[0];
            SetPlayerHoverState(_cachedPlayer, null, null);
            RefreshSelection();
        }

        /// <summary>
        /// Deletes the selected roots in a way that can be undone. It captures every root's state
        /// before any object is deleted, so the batch records the scene as it was. Empty or
        /// uncapturable selections only log and return. A successful delete clears redo history,
        /// pushes the batch and a Delete entry on the two undo stacks, then trims both.
        /// </summary>
        public void DeleteSelection()
        {
            if (_selectedTargets.Count == 0)
            {
                LogClick("Delete: no selected objects.");
                return;
            }

            DeletedSelectionBatch batch = new DeletedSelectionBatch();
            for (int i = 0; i < _selectedTargets.Count; i++)
            {
                GameObject go = ResolveDeletableRoot(_selectedTargets[i].GameObject);
                // Two selected parts of the same root resolve to one object, and
                // ContainsDeletedObject keeps the batch from holding it twice.
                if (go == null || SelectionGlow.IsGlowObject(go) || ContainsDeletedObject(batch, go)) continue;
                batch.Objects.Add(CaptureDeletedObjectState(go));
            }

            if (batch.Objects.Count == 0)
            {
                LogClick("Delete: selected objects could not be captured.");
                return;
            }

            ClearSelectionVisuals(true);
            SelectionGlow.ClearAll();
            for (int i = 0; i < batch.Objects.Count; i++) DeleteObjectForUndo(batch.Objects[i]);

            _selectedTargets.Clear();
            _selectionHighlightRefreshedAt.Clear();
            _selectedTarget = default(HoverTarget);
            _selectedObject = null;
            _hoveredTarget = default(HoverTarget);
            _hoveredPiece = null;
            _hoveredObject = null;
            _hoveredRenderers = new Renderer[0];
            SetPlayerHoverState(_cachedPlayer, null, null);
            // A new delete makes any earlier redo history invalid, so redo is cleared before the
            // batch is pushed.
            ClearRedoHistory();
            _deleteUndoStack.Push(batch);
            _undoActionStack.Push(UndoActionType.Delete);
            TrimDeleteUndoStack();
            TrimUndoActionStack();
            LogClick("DeleteV7: deleted " + batch.Objects.Count + " object(s), no drops: " + FormatDeletedBatchNames(batch) + ". Ctrl+Z respawns this batch. Undo history: " + _deleteUndoStack.Count + "/" + UndoHistoryLimit + ".");
        }

        /// <summary>
        /// Joins up to six display names and adds a count for the rest. Example: eight objects give
        /// "a, b, c, d, e, f, +2". A null state shows as "null", and an empty batch gives "none".
        /// </summary>
        private static string FormatDeletedBatchNames(DeletedSelectionBatch batch)
        {
            if (batch == null || batch.Objects == null || batch.Objects.Count == 0) return "none";
            int max = Mathf.Min(batch.Objects.Count, 6);
            string result = string.Empty;
            for (int i = 0; i < max; i++)
            {
                DeletedObjectState state = batch.Objects[i];
                string name = state != null ? state.DisplayName : "null";
                if (i > 0) result += ", ";
                result += name;
            }
            if (batch.Objects.Count > max) result += ", +" + (batch.Objects.Count - max);
            return result;
        }

        /// <summary>
        /// Keeps only the newest UndoHistoryLimit batches. ToArray lists them top first, so the
        /// loop pushes back the first limit entries from the last one down, which restores their
        /// original order. Example: limit 2 with C on top of B on top of A gives the array [C, B,
        /// A]; B then C are pushed back and A is dropped.
        /// </summary>
        private void TrimDeleteUndoStack()
        {
            int limit = UndoHistoryLimit;
            if (_deleteUndoStack.Count <= limit) return;

            DeletedSelectionBatch[] batches = _deleteUndoStack.ToArray();
            _deleteUndoStack.Clear();
            for (int i = Mathf.Min(limit, batches.Length) - 1; i >= 0; i--) _deleteUndoStack.Push(batches[i]);
        }

        /// <summary>
        /// Pops the newest delete batch and restores each recorded object. Restored objects that
        /// still resolve to a valid, selectable target are reselected, and only those are counted
        /// in the log. The batch then moves onto the redo stack with a Delete entry.
        /// </summary>
        private void UndoLastDeleteBatch()
        {
            if (_deleteUndoStack.Count == 0)
            {
                LogClick("Ctrl+Z/Ctrl+Y: no deleted selection batch to restore.");
                return;
            }

            DeletedSelectionBatch batch = _deleteUndoStack.Pop();
            ClearSelection();
            int restored = 0;
            for (int i = 0; i < batch.Objects.Count; i++)
            {
                DeletedObjectState state = batch.Objects[i];
                if (state == null) continue;
                RestoreDeletedObject(state);
                if (state.GameObject != null)
                {
                    HoverTarget target = ResolveTargetFromTransform(state.GameObject.transform);
                    if (target.IsValid && IsSelectableTarget(target))
                    {
                        AddSelection(target);
                        restored++;
                    }
                }
            }

            RefreshSelection();
            _deleteRedoStack.Push(batch);
            _redoActionStack.Push(UndoActionType.Delete);
            LogClick("Ctrl+Z: restored " + restored + " object(s) from last delete. Redo is available from the toolbar right arrow. Undo history: " + _deleteUndoStack.Count + "/" + UndoHistoryLimit + ".");
        }

        /// <summary>
        /// Pops the newest redo batch and deletes each recorded object again; every non-null state
        /// is counted. It resets selection and hover state the same way DeleteSelection does, then
        /// pushes the batch back onto the undo stacks and trims them. Redo history is not cleared
        /// here, so any further redo entries remain available.
        /// </summary>
        private void RedoLastDeleteBatch()
        {
            if (_deleteRedoStack.Count == 0)
            {
                LogClick("Redo: no deleted selection redo history.");
                return;
            }

            DeletedSelectionBatch batch = _deleteRedoStack.Pop();
            ClearSelectionVisuals(true);
            SelectionGlow.ClearAll();
            int deleted = 0;
            for (int i = 0; i < batch.Objects.Count; i++)
            {
                DeletedObjectState state = batch.Objects[i];
                if (state == null) continue;
                DeleteObjectForUndo(state);
                deleted++;
            }

            _selectedTargets.Clear();
            _selectionHighlightRefreshedAt.Clear();
            _selectedTarget = default(HoverTarget);
            _selectedObject = null;
            _hoveredTarget = default(HoverTarget);
            _hoveredPiece = null;
            _hoveredObject = null;
            _hoveredRenderers = new Renderer[0];
            SetPlayerHoverState(_cachedPlayer, null, null);
            RefreshSelection();
            _deleteUndoStack.Push(batch);
            _undoActionStack.Push(UndoActionType.Delete);
            TrimDeleteUndoStack();
            TrimUndoActionStack();
            LogClick("Redo: deleted " + deleted + " object(s) again. Undo history: " + _deleteUndoStack.Count + "/" + UndoHistoryLimit + ".");
        }

        private static bool ContainsDeletedObject(DeletedSelectionBatch batch, GameObject go)
        {
            if (batch == null || go == null) return false;
            // Compares as plain object references, which skips UnityEngine.Object's overloaded
            // equality, so an entry still matches the same instance even after that object has
            // been destroyed.
            for (int i = 0; i < batch.Objects.Count; i++) if ((object)batch.Objects[i].GameObject == (object)go) return true;
            return false;
        }

        /// <summary>
        /// Records what undo needs to put the root back as it was: prefab name, parent, sibling
        /// index, world position and rotation, local scale and active flag. It also records the
        /// enabled flags of its non-glow renderers and colliders, including those on inactive
        /// children, and the child objects gathered by CaptureChildGameObjectStates. The input is
        /// resolved to its deletable root again here, so callers may pass any part of the object.
        /// </summary>
        private static DeletedObjectState CaptureDeletedObjectState(GameObject go)
        {
            go = ResolveDeletableRoot(go);
            DeletedObjectState state = new DeletedObjectState();
            state.GameObject = go;
            state.DisplayName = go != null ? go.name : "missing";
            state.PrefabName = ResolvePrefabNameForUndo(go);
            state.Parent = go.transform.parent;
            state.SiblingIndex = go.transform.GetSiblingIndex();
            state.Position = go.transform.position;
            state.Rotation = go.transform.rotation;
            state.LocalScale = go.transform.localScale;
            state.WasActiveSelf = go.activeSelf;

            Renderer[] renderers = go.GetComponentsInChildren<Renderer>(true);
            if (renderers != null)
            {
                for (int i = 0; i < renderers.Length; i++)
                {
                    Renderer r = renderers[i];
                    if (r == null || SelectionGlow.IsGlowObject(r.gameObject)) continue;
                    state.Renderers.Add(new RendererDeletedState { Renderer = r, WasEnabled = r.enabled });
                }
            }

            Collider[] colliders = go.GetComponentsInChildren<Collider>(true);
            if (colliders != null)
            {
                for (int i = 0; i < colliders.Length; i++)
                {
                    Collider collider = colliders[i];
                    if (collider == null || SelectionGlow.IsGlowObject(collider.gameObject)) continue;
                    state.Colliders.Add(new ColliderDeletedState { Collider = collider, WasEnabled = collider.enabled });
                }
            }

            CaptureChildGameObjectStates(go, state);

            return state;
        }

        /// <summary>
        /// Records the active flag of every descendant that has a renderer or collider. It skips
        /// the root itself, glow objects and any child already recorded in the state, so each child
        /// appears at most once.
        /// </summary>
        private static void CaptureChildGameObjectStates(GameObject root, DeletedObjectState state)
        {
            if (root == null || state == null) return;
            Transform[] children = root.GetComponentsInChildren<Transform>(true);
            if (children == null) return;
            for (int i = 0; i < children.Length; i++)
            {
                Transform t = children[i];
                if (t == null || t.gameObject == null || t.gameObject == root) continue;
                GameObject child = t.gameObject;
                if (SelectionGlow.IsGlowObject(child)) continue;
                if (!ChildHasRendererOrCollider(child)) continue;
                if (ContainsChildState(state, child)) continue;
                state.ChildGameObjects.Add(new ChildGameObjectDeletedState { GameObject = child, WasActiveSelf = child.activeSelf });
            }
        }
    }
}
