/*
 * Turns the current selection into a blueprint text file with a PNG thumbnail, and supplies the
 * filters and clone setup used when pieces are shown in the capture studio.
 * CreateBlueprintFromSelectionInternal refreshes the selection, then reads either the live
 * selected targets or, for real saves while the capture studio is active, the piece list cached by
 * CacheBlueprintCaptureStudioSelectionSnapshot. It writes header lines and one semicolon-separated
 * line per piece, then hands the saved pieces to TryWriteBlueprintPreviewPng. That method uses a
 * pending studio screenshot first, then PlanBuild's own thumbnail reached by reflection, then a
 * texture rendered here. Preview runs write "__axiom_preview_" files into a cache subfolder that
 * is emptied of earlier preview files first.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;
using ValheimAxiom.Core;

namespace ValheimAxiom.Studio.Selection
{
    public sealed partial class StudioSelectionHover : EditorModule
    {
        /// <summary>
        /// Bakes the source transform into the mesh so the mesh can be drawn under an identity
        /// transform, with sourceCenter moved to the origin. The given mesh is changed in place.
        /// Normals and tangents are rewritten only when their arrays match the vertex count, and
        /// bounds are rebuilt at the end.
        /// </summary>
        private static void ApplyBlueprintPreviewWorldTransform(Mesh mesh, Transform sourceTransform, Vector3 sourceCenter)
        {
            if (mesh == null || sourceTransform == null)
            {
                return;
            }

            Matrix4x4 trs = sourceTransform.localToWorldMatrix;
            // Normals need the inverse-transpose so they stay perpendicular under non-uniform
            // scale. With scale (2,1,1), the plane x = y becomes x = 2y; the normal (1,-1,0) maps
            // to (0.5,-1,0), which is perpendicular to it, while the plain matrix would give
            // (2,-1,0), which is not.
            Matrix4x4 normalTrs = trs.inverse.transpose;
            Vector3[] vertices = mesh.vertices;
            for (int i = 0; i < vertices.Length; i++)
            {
                // MultiplyPoint3x4 skips the projective row, which is enough for a position,
                // rotation and scale matrix. Subtracting sourceCenter makes the vertices relative
                // to that point, so a vertex sitting at sourceCenter ends up at (0,0,0).
                vertices[i] = trs.MultiplyPoint3x4(vertices[i]) - sourceCenter;
            }
            mesh.vertices = vertices;

            Vector3[] normals = mesh.normals;
            // A mesh without normals returns an empty array, which fails the length check and is
            // left alone, as is any array whose length differs from the vertex count.
            if (normals != null && normals.Length == vertices.Length)
            {
                for (int i = 0; i < normals.Length; i++)
                {
                    normals[i] = normalTrs.MultiplyVector(normals[i]).normalized;
                }
                mesh.normals = normals;
            }

            Vector4[] tangents = mesh.tangents;
            if (tangents != null && tangents.Length == vertices.Length)
            {
                // A negative determinant means the transform mirrors the mesh (an odd number of
                // negative scale axes). Flipping tangent.w keeps the bitangent on the correct side
                // after mirroring.
                float handedness = trs.determinant < 0f ? -1f : 1f;
                for (int i = 0; i < tangents.Length; i++)
                {
                    Vector4 tangent = tangents[i];
                    // Tangents lie along the surface, so they use the forward matrix, not the
                    // inverse-transpose used for normals.
                    Vector3 direction = trs.MultiplyVector(new Vector3(tangent.x, tangent.y, tangent.z)).normalized;
                    tangents[i] = new Vector4(direction.x, direction.y, direction.z, tangent.w * handedness);
                }
                mesh.tangents = tangents;
            }

            // The vertex positions have moved, so the old bounds no longer fit and would break
            // culling.
            mesh.RecalculateBounds();
        }

        /// <summary>
        /// Places a renderer clone under the studio root at BlueprintCaptureStudioOrigin plus its
        /// offset from sourceCenter, with the source's world rotation. Position and rotation are
        /// set in world space after parenting. The source's lossyScale becomes the local scale,
        /// which gives the same world size only while the studio root is unscaled. Nothing happens
        /// while the studio root is missing.
        /// </summary>
        private static void ApplyBlueprintPreviewRendererTransform(Transform cloneTransform, Transform sourceTransform, Vector3 sourceCenter)
        {
            if (cloneTransform == null || sourceTransform == null || _blueprintCaptureStudioObjectRoot == null)
            {
                return;
            }

            cloneTransform.SetParent(_blueprintCaptureStudioObjectRoot.transform, false);
            cloneTransform.position = BlueprintCaptureStudioOrigin + (sourceTransform.position - sourceCenter);
            cloneTransform.rotation = sourceTransform.rotation;
            cloneTransform.localScale = sourceTransform.lossyScale;
        }

        /// <summary>
        /// Accepts a renderer with no LODGroup above it, a group that has no LODs, a renderer that
        /// no LOD lists, or a renderer listed in LOD 0. Rejects one that appears only in
        /// lower-detail LODs, so each LOD level is not drawn on top of the others.
        /// </summary>
        private static bool IsBlueprintPreviewLodRenderer(Renderer renderer)
        {
            if (renderer == null)
            {
                return false;
            }

            // GetComponentInParent also checks the renderer's own object, not only its ancestors.
            LODGroup group = renderer.GetComponentInParent<LODGroup>();
            if (group == null)
            {
                return true;
            }

            LOD[] lods = group.GetLODs();
            if (lods == null || lods.Length == 0)
            {
                return true;
            }

            bool foundRenderer = false;
            bool foundMostDetailedRenderer = false;
            for (int i = 0; i < lods.Length; i++)
            {
                Renderer[] lodRenderers = lods[i].renderers;
                if (lodRenderers == null)
                {
                    continue;
                }

                for (int j = 0; j < lodRenderers.Length; j++)
                {
                    if (lodRenderers[j] != renderer)
                    {
                        continue;
                    }

                    foundRenderer = true;
                    // One renderer can be listed in several LODs; appearing in LOD 0 at all is
                    // enough to accept it.
                    if (i == 0)
                    {
                        foundMostDetailedRenderer = true;
                    }
                }
            }

            // Example: a renderer listed in LOD 1 and LOD 2 gives found = true and mostDetailed =
            // false, so it is rejected. A renderer that no LOD lists gives found = false, so it is
            // accepted.
            return !foundRenderer || foundMostDetailedRenderer;
        }

        /// <summary>
        /// Rejects renderers whose bounds are too large and reports this through oversized.
        /// Otherwise a renderer passes when its bounds center lies within the neighborhood radius
        /// of anchorCenter. If reading the bounds throws, the result is false and oversized stays
        /// false.
        /// </summary>
        private static bool IsBlueprintPreviewRendererInNeighborhood(Renderer renderer, Vector3 anchorCenter, out bool oversized)
        {
            oversized = false;
            if (renderer == null)
            {
                return false;
            }

            try
            {
                Bounds bounds = renderer.bounds;
                // Extents are half the box size, so this magnitude is half the box diagonal; a
                // 2×2×2 box gives about 1.73.
                if (bounds.extents.magnitude > BlueprintCaptureStudioMaxPreviewRendererExtent)
                {
                    oversized = true;
                    return false;
                }

                // The comparison uses squared distances, so no square root is needed. With a
                // radius of 10 the limit is 100, and a center offset of (6,8,0) has 36 + 64 = 100,
                // which still passes because the test is <=.
                float maxDistanceSqr = BlueprintCaptureStudioPreviewNeighborhoodRadius * BlueprintCaptureStudioPreviewNeighborhoodRadius;
                return (bounds.center - anchorCenter).sqrMagnitude <= maxDistanceSqr;
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// A renderer counts as snow when it sits under the m_snow, m_snowWorn or m_snowBroken
        /// object of its nearest WearNTear ancestor. Only that nearest WearNTear is checked. A
        /// missing snow object gives a null root, which never matches.
        /// </summary>
        private static bool IsBlueprintPreviewSnowRenderer(Renderer renderer)
        {
            if (renderer == null)
            {
                return false;
            }

            WearNTear wearNTear = renderer.GetComponentInParent<WearNTear>();
            if (wearNTear == null)
            {
                return false;
            }

            return IsBlueprintPreviewRendererUnder(renderer.transform, wearNTear.m_snow != null ? wearNTear.m_snow.transform : null)
                   || IsBlueprintPreviewRendererUnder(renderer.transform, wearNTear.m_snowWorn != null ? wearNTear.m_snowWorn.transform : null)
                   || IsBlueprintPreviewRendererUnder(renderer.transform, wearNTear.m_snowBroken != null ? wearNTear.m_snowBroken.transform : null);
        }

        /// <summary>
        /// Walks up the parent chain, starting at rendererTransform itself, so a renderer placed
        /// directly on the root object also counts. A null argument on either side gives false.
        /// </summary>
        private static bool IsBlueprintPreviewRendererUnder(Transform rendererTransform, Transform rootTransform)
        {
            if (rendererTransform == null || rootTransform == null)
            {
                return false;
            }

            for (Transform current = rendererTransform; current != null; current = current.parent)
            {
                if (current == rootTransform)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Filters are checked from cheapest to most specific: LOD membership, capture-studio
        /// helper objects, snow, selection glow, names matched by HasAmbientWorldName, trail and
        /// line renderers, and particle renderers. A renderer passes only if every filter lets it
        /// through.
        /// </summary>
        private static bool ShouldIncludeBlueprintPreviewRenderer(Renderer renderer)
        {
            if (renderer == null || !IsBlueprintPreviewLodRenderer(renderer))
            {
                return false;
            }

            GameObject rendererObject = renderer.gameObject;
            if (rendererObject == null || IsBlueprintCaptureStudioHelperObject(rendererObject))
            {
                return false;
            }

            if (IsBlueprintPreviewSnowRenderer(renderer))
            {
                return false;
            }

            if (SelectionGlow.IsGlowObject(rendererObject))
            {
                return false;
            }

            if (HasAmbientWorldName(rendererObject.name))
            {
                return false;
            }

            if (renderer is TrailRenderer || renderer is LineRenderer)
            {
                return false;
            }

            // Particle renderers are matched by their exact type name with an ordinal comparison,
            // so a renderer type with any other name is not excluded at this step.
            string rendererTypeName = renderer.GetType().Name ?? string.Empty;
            if (string.Equals(rendererTypeName, "ParticleSystemRenderer", StringComparison.Ordinal))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Sets the layer depth-first on the object and every descendant, including inactive ones.
        /// The recursion goes as deep as the hierarchy.
        /// </summary>
        private static void SetLayerRecursively(GameObject go, int layer)
        {
            if (go == null)
            {
                return;
            }

            go.layer = layer;
            Transform t = go.transform;
            for (int i = 0; i < t.childCount; i++)
            {
                SetLayerRecursively(t.GetChild(i).gameObject, layer);
            }
        }

        /// <summary>
        /// Turns a clone into a static display object. Glow children are removed first; then
        /// colliders are disabled, rigidbodies are made kinematic with collision detection off,
        /// ZNetViews are disabled, and finally every MonoBehaviour is disabled. Each pass has its
        /// own try block, so an exception in one pass does not skip the passes after it.
        /// </summary>
        private static void PrepareBlueprintCaptureStudioClone(GameObject clone)
        {
            if (clone == null)
            {
                return;
            }

            RemoveBlueprintCaptureStudioGlowChildren(clone.transform);

            try
            {
                // Passing true includes inactive children, so components on hidden parts are also
                // switched off and do not wake up if those parts are activated later.
                Collider[] colliders = clone.GetComponentsInChildren<Collider>(true);
                for (int i = 0; i < colliders.Length; i++)
                {
                    if (colliders[i] != null)
                    {
                        colliders[i].enabled = false;
                    }
                }
            }
            catch
            {
            }

            try
            {
                Rigidbody[] rigidbodies = clone.GetComponentsInChildren<Rigidbody>(true);
                for (int i = 0; i < rigidbodies.Length; i++)
                {
                    if (rigidbodies[i] != null)
                    {
                        // A kinematic body is not moved by physics, and with detectCollisions off
                        // it also stops taking part in contacts.
                        rigidbodies[i].isKinematic = true;
                        rigidbodies[i].detectCollisions = false;
                    }
                }
            }
            catch
            {
            }

            try
            {
                ZNetView[] zNetViews = clone.GetComponentsInChildren<ZNetView>(true);
                for (int i = 0; i < zNetViews.Length; i++)
                {
                    if (zNetViews[i] != null)
                    {
                        zNetViews[i].enabled = false;
                    }
                }
            }
            catch
            {
            }

            try
            {
                MonoBehaviour[] behaviours = clone.GetComponentsInChildren<MonoBehaviour>(true);
                for (int i = 0; i < behaviours.Length; i++)
                {
                    if (behaviours[i] != null)
                    {
                        behaviours[i].enabled = false;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Matching objects are gathered first and destroyed afterwards, so the hierarchy does not
        /// change while it is being walked. The root itself is never removed.
        /// </summary>
        private static void RemoveBlueprintCaptureStudioGlowChildren(Transform root)
        {
            if (root == null)
            {
                return;
            }

            List<GameObject> remove = new List<GameObject>();
            Transform[] transforms = root.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < transforms.Length; i++)
            {
                Transform t = transforms[i];
                if (t == null || t == root)
                {
                    continue;
                }

                string name = t.name ?? string.Empty;
                // The case-insensitive "SelectionGlow" test also covers the
                // "ValheimStudio_SelectionGlow" prefix. Unlike
                // IsBlueprintCaptureStudioHelperObject, names that start with
                // "BlueprintCaptureStudio" without the Axiom prefix are not removed here.
                if (name.StartsWith("ValheimStudio_SelectionGlow", StringComparison.Ordinal)
                    || name.StartsWith("glow_", StringComparison.OrdinalIgnoreCase)
                    || name.IndexOf("SelectionGlow", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.StartsWith("AxiomBlueprintCaptureStudio", StringComparison.Ordinal))
                {
                    remove.Add(t.gameObject);
                }
            }

            for (int i = 0; i < remove.Count; i++)
            {
                if (remove[i] != null)
                {
                    // Object.Destroy takes effect only at the end of the frame, so the object is
                    // deactivated first to hide it at once.
                    remove[i].SetActive(false);
                    UnityEngine.Object.Destroy(remove[i]);
                }
            }
        }

        /// <summary>
        /// Decides by object name alone whether an object belongs to the capture studio or to the
        /// selection glow. "AxiomBlueprintCaptureStudio" does not start with
        /// "BlueprintCaptureStudio", so both prefixes are tested separately.
        /// </summary>
        private static bool IsBlueprintCaptureStudioHelperObject(GameObject go)
        {
            if (go == null)
            {
                return false;
            }

            string name = go.name ?? string.Empty;
            return name.StartsWith("BlueprintCaptureStudio", StringComparison.Ordinal)
                   || name.StartsWith("AxiomBlueprintCaptureStudio", StringComparison.Ordinal)
                   || name.StartsWith("ValheimStudio_SelectionGlow", StringComparison.Ordinal)
                   || name.StartsWith("glow_", StringComparison.OrdinalIgnoreCase)
                   || name.IndexOf("SelectionGlow", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Rebuilds the cached piece list from the current selection and marks the cached origin
        /// invalid, so TryGetBlueprintCaptureStudioSnapshot falls back to averaging positions.
        /// Position and rotation are stored in world space, but scale is the local scale.
        /// </summary>
        private void CacheBlueprintCaptureStudioSelectionSnapshot()
        {
            _blueprintCaptureStudioSourcePieces.Clear();
            _blueprintCaptureStudioSourceOrigin = Vector3.zero;
            _blueprintCaptureStudioSourceOriginValid = false;

            if (_selectedTargets == null)
            {
                return;
            }

            for (int i = 0; i < _selectedTargets.Count; i++)
            {
                HoverTarget target = _selectedTargets[i];
                if (!target.IsValid || target.GameObject == null)
                {
                    continue;
                }

                GameObject go = target.GameObject;
                Transform t = go.transform;
                // The prefab name comes from the Piece component when there is one, otherwise from
                // the object. Targets whose name comes out empty are skipped, as in the save loop.
                string prefabName = target.Piece != null ? CleanCloneName(target.Piece.name) : CleanCloneName(go.name);
                if (string.IsNullOrEmpty(prefabName))
                {
                    continue;
                }

                PlanBuildBlueprintPiece piece = new PlanBuildBlueprintPiece();
                piece.PrefabName = prefabName;
                piece.DisplayName = CleanCloneName(go.name);
                piece.CraftingStation = GetPlanBuildCraftingStationName(target.Piece);
                piece.Position = t.position;
                piece.Rotation = t.rotation;
                piece.Scale = t.localScale;
                _blueprintCaptureStudioSourcePieces.Add(piece);
            }
        }

        /// <summary>
        /// Returns false with a null list unless the studio is active and the cache holds pieces.
        /// The returned list is a new list holding the cached entries, so the caller can change its
        /// length without touching the cache.
        /// </summary>
        private static bool TryGetBlueprintCaptureStudioSnapshot(out List<PlanBuildBlueprintPiece> pieces, out Vector3 origin)
        {
            pieces = null;
            origin = Vector3.zero;

            if (!_blueprintCaptureStudioActive
                || _blueprintCaptureStudioSourcePieces == null
                || _blueprintCaptureStudioSourcePieces.Count == 0)
            {
                return false;
            }

            pieces = new List<PlanBuildBlueprintPiece>(_blueprintCaptureStudioSourcePieces.Count);
            for (int i = 0; i < _blueprintCaptureStudioSourcePieces.Count; i++)
            {
                pieces.Add(_blueprintCaptureStudioSourcePieces[i]);
            }

            if (_blueprintCaptureStudioSourceOriginValid)
            {
                origin = _blueprintCaptureStudioSourceOrigin;
            }
            else
            {
                // With no stored origin, the origin is the mean of the piece positions: (0,0,0)
                // and (4,0,2) give (2,0,1). Mathf.Max guards the division, although the count is
                // known to be above zero here.
                for (int i = 0; i < pieces.Count; i++)
                {
                    origin += pieces[i].Position;
                }
                origin /= Mathf.Max(1, pieces.Count);
            }

            return true;
        }

        /// <summary>
        /// Writes one CRLF-terminated piece line with thirteen fields:
        /// prefab;station;px;py;pz;qx;qy;qz;qw;"";sx;sy;sz. The rotation is written as the raw
        /// quaternion, and the tenth field is always an empty quoted string.
        /// </summary>
        private static void AppendPlanBuildPieceLine(
            StringBuilder planBuild,
            string prefabName,
            string craftingStation,
            Vector3 position,
            Quaternion rotation,
            Vector3 scale)
        {
            planBuild
                .Append(SanitizePlanBuildField(prefabName)).Append(';')
                .Append(SanitizePlanBuildField(craftingStation)).Append(';')
                .Append(FloatJson(position.x)).Append(';')
                .Append(FloatJson(position.y)).Append(';')
                .Append(FloatJson(position.z)).Append(';')
                .Append(FloatJson(rotation.x)).Append(';')
                .Append(FloatJson(rotation.y)).Append(';')
                .Append(FloatJson(rotation.z)).Append(';')
                .Append(FloatJson(rotation.w)).Append(';')
                .Append("\"\"").Append(';')
                .Append(FloatJson(scale.x)).Append(';')
                .Append(FloatJson(scale.y)).Append(';')
                .Append(FloatJson(scale.z)).Append("\r\n");
        }

        /// <summary>
        /// Invariant culture keeps the decimal point a '.', so the file reads the same on a
        /// German-locale game. Six decimals are kept; 0.5f gives "0.5", 2f gives "2".
        /// </summary>
        private static string FloatJson(float value)
        {
            return value.ToString("0.######", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// ';' separates the fields, a quote would open a quoted field and a line break ends the
        /// row, so none of them may appear inside a field.
        /// </summary>
        private static string SanitizePlanBuildField(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            // Trimming happens after the replacements, so "a;b\n" becomes "a_b " and then "a_b".
            return value.Replace(';', '_').Replace('"', '\'').Replace('\r', ' ').Replace('\n', ' ').Trim();
        }

        /// <summary>
        /// A header is one "#Key:value" line, so line breaks in the value become spaces.
        /// </summary>
        private static string SanitizePlanBuildHeaderValue(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            // Unlike piece fields, header values keep ';' and quotes, because a header ends only
            // at the line break.
            return value.Replace('\r', ' ').Replace('\n', ' ').Trim();
        }

        /// <summary>
        /// Replaces each character that is not allowed in a file name with '_' and trims the
        /// result. Example: " Haus/Dach " becomes "Haus_Dach". Null or empty gives an empty string.
        /// </summary>
        private static string SanitizeBlueprintFileName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return string.Empty;
            }

            // GetInvalidFileNameChars depends on the platform: on Windows it includes characters
            // such as ':' '*' '?' and '|', while other systems may reject only '/' and the null
            // character.
            char[] invalid = Path.GetInvalidFileNameChars();
            for (int i = 0; i < invalid.Length; i++)
            {
                name = name.Replace(invalid[i], '_');
            }

            return name.Trim();
        }

        /// <summary>
        /// The local player's name, read by reflection like the player id. Without a player the
        /// creator header stays empty.
        /// </summary>
        private static string GetBlueprintCreatorName()
        {
            try
            {
                Player player = GetLocalPlayer();
                // The method is looked up only when there is a local player, and only an overload
                // that takes no parameters is invoked; otherwise the name is empty.
                MethodInfo getPlayerName = player != null ? FindMethodNoLog(typeof(Player), "GetPlayerName") : null;
                if (getPlayerName == null || getPlayerName.GetParameters().Length != 0)
                {
                    return string.Empty;
                }

                object value = getPlayerName.Invoke(player, null);
                return value != null ? value.ToString() : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// The category is the name of the folder the blueprint is saved in; for example
        /// ".../blueprints/Haus" gives "Haus".
        /// </summary>
        private static string GetBlueprintCategoryName(string folder)
        {
            if (string.IsNullOrWhiteSpace(folder))
            {
                return string.Empty;
            }

            // Trailing separators are removed first, so ".../Haus/" still gives "Haus" instead of
            // an empty name.
            return Path.GetFileName(folder.Trim().TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)) ?? string.Empty;
        }

        /// <summary>
        /// The piece's crafting station is read by reflection and written by its object name, so
        /// "piece_workbench(Clone)" gives "piece_workbench". Pieces without a station give an
        /// empty field.
        /// </summary>
        private static string GetPlanBuildCraftingStationName(Piece piece)
        {
            if (piece == null)
            {
                return string.Empty;
            }

            try
            {
                FieldInfo stationField = FindFieldNoLog(typeof(Piece), "m_craftingStation");
                // A field value that is not a Component gives a null station and therefore an
                // empty field.
                Component station = stationField != null ? stationField.GetValue(piece) as Component : null;
                return station != null ? CleanCloneName(station.name) : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Saves a real blueprint. It may use the capture-studio snapshot, and it never overwrites
        /// an existing file because it adds a numeric suffix instead.
        /// </summary>
        public BlueprintSaveResult CreateBlueprintFromSelection(string blueprintName, string folderPath, bool useSelectionCenter, bool includeScale)
        {
            return CreateBlueprintFromSelectionInternal(blueprintName, folderPath, useSelectionCenter, includeScale, false);
        }

        /// <summary>
        /// Builds a throwaway preview. It always reads the live selection and writes a fixed
        /// "__axiom_preview_" file in the preview cache folder, replacing an earlier preview of the
        /// same name.
        /// </summary>
        public BlueprintSaveResult CreateBlueprintPreviewFromSelection(string blueprintName, string folderPath, bool useSelectionCenter, bool includeScale)
        {
            return CreateBlueprintFromSelectionInternal(blueprintName, folderPath, useSelectionCenter, includeScale, true);
        }

        /// <summary>
        /// The result starts as a failure with an empty path and error, so every early return
        /// reports Success = false. An exception anywhere puts its message in Error and is logged
        /// instead of being thrown to the caller.
        /// </summary>
        private BlueprintSaveResult CreateBlueprintFromSelectionInternal(string blueprintName, string folderPath, bool useSelectionCenter, bool includeScale, bool previewOnly)
        {
            BlueprintSaveResult result = new BlueprintSaveResult();
            result.Success = false;
            result.Count = 0;
            result.Path = string.Empty;
            result.Error = string.Empty;

            try
            {
                RefreshSelection();

                List<PlanBuildBlueprintPiece> blueprintCaptureSnapshot = null;
                Vector3 blueprintCaptureSnapshotOrigin = Vector3.zero;
                // previewOnly skips the snapshot completely, so preview runs always read
                // _selectedTargets.
                bool useBlueprintCaptureStudioSnapshot = !previewOnly && TryGetBlueprintCaptureStudioSnapshot(out blueprintCaptureSnapshot, out blueprintCaptureSnapshotOrigin);

                // Fails only when neither the live selection nor the snapshot has anything to
                // offer.
                if ((_selectedTargets == null || _selectedTargets.Count == 0) && !useBlueprintCaptureStudioSnapshot)
                {
                    result.Error = "keine Auswahl";
                    LogClick("Blueprint: keine Auswahl vorhanden.");
                    return result;
                }

                if (string.IsNullOrWhiteSpace(blueprintName))
                {
                    // The fallback name uses local time in the yyyyMMdd_HHmmss pattern, so two
                    // saves within the same second get the same base name and rely on the suffix
                    // loop further down.
                    blueprintName = "Blueprint_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
                }

                string safeName = SanitizeBlueprintFileName(blueprintName);
                if (string.IsNullOrEmpty(safeName))
                {
                    safeName = "Blueprint_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
                }

                if (string.IsNullOrWhiteSpace(folderPath))
                {
                    folderPath = GetDefaultBlueprintFolder();
                }

                // Environment variables such as %APPDATA% are expanded. requestedFolderPath keeps
                // the folder the user chose, so the category header is not taken from the cache
                // folder.
                folderPath = Environment.ExpandEnvironmentVariables(folderPath.Trim());
                string requestedFolderPath = folderPath;
                if (previewOnly)
                {
                    // Earlier preview files are removed before the new ones are written, so the
                    // cache does not grow with every preview.
                    folderPath = GetBlueprintPreviewTempFolder(folderPath);
                    CleanupBlueprintPreviewTempFolder(folderPath);
                }

                // CreateDirectory also creates missing parent folders and does nothing if the
                // folder already exists.
                Directory.CreateDirectory(folderPath);

                Vector3 center = Vector3.zero;
                int centerCount = 0;
                // The two sources compute the center differently: the snapshot uses its origin,
                // built from piece positions, while the live selection averages
                // GetObjectBoundsCenter. Bounds centers (0,1,0) and (2,1,4) give (1,1,2), which is
                // then subtracted from every saved position.
                if (useSelectionCenter)
                {
                    if (useBlueprintCaptureStudioSnapshot)
                    {
                        center = blueprintCaptureSnapshotOrigin;
                        centerCount = blueprintCaptureSnapshot != null ? blueprintCaptureSnapshot.Count : 0;
                    }
                    else
                    {
                        for (int i = 0; i < _selectedTargets.Count; i++)
                        {
                            HoverTarget target = _selectedTargets[i];
                            if (!target.IsValid || target.GameObject == null)
                            {
                                continue;
                            }

                            center += GetObjectBoundsCenter(target.GameObject);
                            centerCount++;
                        }

                        if (centerCount > 0)
                        {
                            center /= centerCount;
                        }
                    }
                }

                string path;
                if (previewOnly)
                {
                    path = Path.Combine(folderPath, "__axiom_preview_" + safeName + ".blueprint");
                    // Both the old preview blueprint and its PNG are deleted, so the thumbnail
                    // step cannot pick up a stale image.
                    TryDeleteBlueprintAndPreview(path);
                }
                else
                {
                    path = Path.Combine(folderPath, safeName + ".blueprint");
                    int suffix = 2;
                    // Only the .blueprint file is checked: if "Haus.blueprint" exists, the loop
                    // tries "Haus_2.blueprint", then "Haus_3.blueprint", until it finds a free
                    // name.
                    while (File.Exists(path))
                    {
                        path = Path.Combine(folderPath, safeName + "_" + suffix.ToString(CultureInfo.InvariantCulture) + ".blueprint");
                        suffix++;
                    }
                }

                // The #Name header keeps the trimmed name as typed, including characters that were
                // replaced only in the file name.
                string internalName = string.IsNullOrWhiteSpace(blueprintName) ? safeName : blueprintName.Trim();
                List<PlanBuildBlueprintPiece> savedPieces = new List<PlanBuildBlueprintPiece>(useBlueprintCaptureStudioSnapshot && blueprintCaptureSnapshot != null ? blueprintCaptureSnapshot.Count : _selectedTargets.Count);
                StringBuilder planBuild = new StringBuilder(4096);
                // Header order: Name, Creator, an empty quoted Description, Category, then a
                // single snap point at 0;0;0, then the #Pieces marker, after which piece lines
                // follow.
                planBuild.Append("#Name:").Append(SanitizePlanBuildHeaderValue(internalName)).Append("\r\n");
                planBuild.Append("#Creator:").Append(SanitizePlanBuildHeaderValue(GetBlueprintCreatorName())).Append("\r\n");
                planBuild.Append("#Description:\"\"\r\n");
                // For a preview of ".../blueprints/Haus" the category is "Haus", not the name of
                // the cache subfolder.
                planBuild.Append("#Category:").Append(SanitizePlanBuildHeaderValue(GetBlueprintCategoryName(previewOnly ? requestedFolderPath : folderPath))).Append("\r\n");
                planBuild.Append("#SnapPoints\r\n");
                planBuild.Append("0;0;0\r\n");
                planBuild.Append("#Pieces\r\n");

                int count = 0;
                if (useBlueprintCaptureStudioSnapshot)
                {
                    for (int i = 0; i < blueprintCaptureSnapshot.Count; i++)
                    {
                        PlanBuildBlueprintPiece sourcePiece = blueprintCaptureSnapshot[i];
                        if (string.IsNullOrEmpty(sourcePiece.PrefabName))
                        {
                            continue;
                        }

                        // With includeScale off, every piece is written with scale (1,1,1).
                        Vector3 pos = useSelectionCenter ? sourcePiece.Position - center : sourcePiece.Position;
                        Vector3 scale = includeScale ? sourcePiece.Scale : Vector3.one;

                        PlanBuildBlueprintPiece savedPiece = new PlanBuildBlueprintPiece();
                        savedPiece.PrefabName = sourcePiece.PrefabName;
                        savedPiece.DisplayName = sourcePiece.DisplayName;
                        savedPiece.CraftingStation = sourcePiece.CraftingStation;
                        savedPiece.Position = pos;
                        savedPiece.Rotation = sourcePiece.Rotation;
                        savedPiece.Scale = scale;
                        savedPieces.Add(savedPiece);

                        // The text line and savedPieces get the same values; the list is what the
                        // thumbnail step receives.
                        AppendPlanBuildPieceLine(planBuild, savedPiece.PrefabName, savedPiece.CraftingStation, savedPiece.Position, savedPiece.Rotation, savedPiece.Scale);
                        count++;
                    }
                }
                else
                {
                    for (int i = 0; i < _selectedTargets.Count; i++)
                    {
                        HoverTarget target = _selectedTargets[i];
                        if (!target.IsValid || target.GameObject == null)
                        {
                            continue;
                        }

                        GameObject go = target.GameObject;
                        Transform t = go.transform;
                        string prefabName = target.Piece != null ? CleanCloneName(target.Piece.name) : CleanCloneName(go.name);
                        if (string.IsNullOrEmpty(prefabName))
                        {
                            continue;
                        }

                        string displayName = CleanCloneName(go.name);
                        // Position is the world position minus the center and rotation is the
                        // world rotation, but scale is the local scale, so a scaled parent is not
                        // reflected in the saved scale.
                        Vector3 pos = useSelectionCenter ? t.position - center : t.position;
                        Quaternion rot = t.rotation;
                        Vector3 scale = includeScale ? t.localScale : Vector3.one;
                        string craftingStation = GetPlanBuildCraftingStationName(target.Piece);

                        PlanBuildBlueprintPiece savedPiece = new PlanBuildBlueprintPiece();
                        savedPiece.PrefabName = prefabName;
                        savedPiece.DisplayName = displayName;
                        savedPiece.CraftingStation = craftingStation;
                        savedPiece.Position = pos;
                        savedPiece.Rotation = rot;
                        savedPiece.Scale = scale;
                        savedPieces.Add(savedPiece);

                        AppendPlanBuildPieceLine(planBuild, prefabName, craftingStation, pos, rot, scale);
                        count++;
                    }
                }

                // With no usable pieces, nothing is written, but the folder has already been
                // created and, for previews, the cache has already been cleaned.
                if (count == 0)
                {
                    result.Error = "keine gültigen Objekte";
                    LogClick("Blueprint: Auswahl enthält keine gültigen Objekte.");
                    return result;
                }

                // UTF-8 without a byte order mark, so the first line starts directly with
                // "#Name:".
                File.WriteAllText(path, planBuild.ToString(), new UTF8Encoding(false));
                // The thumbnail step runs after the file is written because the native path loads
                // the blueprint back from disk and requires the file to exist.
                TryWriteBlueprintPreviewPng(path, savedPieces);

                result.Success = true;
                result.Count = count;
                result.Path = path;
                LogClick((previewOnly ? "Blueprint-Vorschau: erzeugt '" : "Blueprint: gespeichert '") + path + "' mit " + count.ToString() + " Objekt(en).");
            }
            catch (Exception ex)
            {
                result.Error = ex.Message;
                LogClick((previewOnly ? "Blueprint-Vorschau" : "Blueprint") + ": Speichern fehlgeschlagen: " + ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Path.Combine can throw on a path with invalid characters; in that case the cache folder
        /// is placed under the default blueprint folder. An exception thrown inside that fallback
        /// is not caught here.
        /// </summary>
        private static string GetBlueprintPreviewTempFolder(string baseFolder)
        {
            try
            {
                if (string.IsNullOrEmpty(baseFolder))
                {
                    baseFolder = GetDefaultBlueprintFolder();
                }

                return Path.Combine(baseFolder, ".valheimstudio_preview_cache");
            }
            catch
            {
            }

            return Path.Combine(GetDefaultBlueprintFolder(), ".valheimstudio_preview_cache");
        }

        /// <summary>
        /// Deletes only top-level "__axiom_preview_" files in the cache folder. Each delete has its
        /// own try block, so one locked file does not stop the rest, and a missing folder is simply
        /// skipped.
        /// </summary>
        private static void CleanupBlueprintPreviewTempFolder(string tempFolder)
        {
            try
            {
                if (string.IsNullOrEmpty(tempFolder) || !Directory.Exists(tempFolder))
                {
                    return;
                }

                string[] files = Directory.GetFiles(tempFolder, "__axiom_preview_*.*", SearchOption.TopDirectoryOnly);
                for (int i = 0; i < files.Length; i++)
                {
                    try { File.Delete(files[i]); } catch { }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The two deletes are guarded separately, so the PNG is still removed when the blueprint
        /// file is missing or cannot be deleted.
        /// </summary>
        private static void TryDeleteBlueprintAndPreview(string blueprintPath)
        {
            try
            {
                if (!string.IsNullOrEmpty(blueprintPath) && File.Exists(blueprintPath))
                {
                    File.Delete(blueprintPath);
                }
            }
            catch
            {
            }

            try
            {
                string preview = GetBlueprintPreviewPngPath(blueprintPath);
                if (!string.IsNullOrEmpty(preview) && File.Exists(preview))
                {
                    File.Delete(preview);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Maps "x.blueprint" to "x.png" and "x.json" to "x.preview.png" (five characters cut for
        /// ".json"); any other path just gets ".png" appended.
        /// </summary>
        private static string GetBlueprintPreviewPngPath(string blueprintPath)
        {
            if (string.IsNullOrEmpty(blueprintPath)) return string.Empty;

            try
            {
                if (blueprintPath.EndsWith(".blueprint", StringComparison.OrdinalIgnoreCase))
                {
                    return Path.ChangeExtension(blueprintPath, ".png");
                }

                if (blueprintPath.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                {
                    return blueprintPath.Substring(0, blueprintPath.Length - 5) + ".preview.png";
                }
            }
            catch
            {
            }

            return blueprintPath + ".png";
        }

        /// <summary>
        /// The thumbnail comes from the first source that works: the pending studio screenshot,
        /// then PlanBuild's native thumbnail, then a texture rendered here. Any failure is logged,
        /// not thrown, so the blueprint file written before stays in place. The temporary texture
        /// is destroyed in every case.
        /// </summary>
        private static void TryWriteBlueprintPreviewPng(string blueprintPath, List<PlanBuildBlueprintPiece> pieces)
        {
            Texture2D texture = null;
            try
            {
                if (string.IsNullOrEmpty(blueprintPath) || pieces == null || pieces.Count == 0)
                {
                    return;
                }

                if (_nextBlueprintThumbnailOverridePng != null && _nextBlueprintThumbnailOverridePng.Length > 0)
                {
                    string studioScreenshotPngPath = GetBlueprintPreviewPngPath(blueprintPath);
                    if (!string.IsNullOrEmpty(studioScreenshotPngPath))
                    {
                        string studioScreenshotDirectory = Path.GetDirectoryName(studioScreenshotPngPath);
                        if (!string.IsNullOrEmpty(studioScreenshotDirectory))
                        {
                            Directory.CreateDirectory(studioScreenshotDirectory);
                        }

                        // The screenshot bytes are cleared after they are written, so they are
                        // used for one save only. If no PNG path can be formed, the bytes stay and
                        // the native path is tried.
                        File.WriteAllBytes(studioScreenshotPngPath, _nextBlueprintThumbnailOverridePng);
                        _nextBlueprintThumbnailOverridePng = null;
                        LogClick("Blueprint: Preview-Studio-Screenshot als PNG übernommen.");
                        return;
                    }
                }

                if (TryWriteNativePlanBuildThumbnail(blueprintPath, 0))
                {
                    return;
                }

                // If encoding gives no bytes, nothing is written and nothing is logged.
                texture = CreatePlanBuildBlueprintThumbnail(pieces);
                byte[] png = TryEncodeTextureToPng(texture);
                if (png == null || png.Length == 0)
                {
                    return;
                }

                string pngPath = GetBlueprintPreviewPngPath(blueprintPath);
                if (string.IsNullOrEmpty(pngPath))
                {
                    return;
                }

                File.WriteAllBytes(pngPath, png);
                PostProcessBlueprintThumbnailFile(pngPath);
                LogClick("Blueprint: PlanBuild-Thumbnail nicht verfügbar, Fallback-PNG geschrieben.");
            }
            catch (Exception ex)
            {
                LogClick("Blueprint: PNG-Vorschaubild konnte nicht geschrieben werden: " + ex.Message);
            }
            finally
            {
                if (texture != null)
                {
                    UnityEngine.Object.Destroy(texture);
                }
            }
        }

        /// <summary>
        /// Loads the saved file through PlanBuild's Blueprint.FromFile(string) and calls
        /// CreateThumbnail(int, bool) with the rotation and true, all by reflection, so nothing
        /// happens when that type is not loaded. Success means the expected PNG exists afterwards
        /// or the image at ThumbnailLocation could be copied there. Every failure returns false, so
        /// the caller falls back.
        /// </summary>
        private static bool TryWriteNativePlanBuildThumbnail(string blueprintPath, int additionalRotation)
        {
            try
            {
                if (string.IsNullOrEmpty(blueprintPath) || !File.Exists(blueprintPath))
                {
                    return false;
                }

                Type blueprintType = FindLoadedType("PlanBuild.Blueprints.Blueprint");
                if (blueprintType == null)
                {
                    return false;
                }

                MethodInfo fromFile = blueprintType.GetMethod("FromFile", BindingFlags.Public | BindingFlags.Static, null, new Type[] { typeof(string) }, null);
                if (fromFile == null)
                {
                    return false;
                }

                object blueprint = fromFile.Invoke(null, new object[] { blueprintPath });
                if (blueprint == null)
                {
                    return false;
                }

                MethodInfo createThumbnail = blueprintType.GetMethod("CreateThumbnail", BindingFlags.Public | BindingFlags.Instance, null, new Type[] { typeof(int), typeof(bool) }, null);
                if (createThumbnail == null)
                {
                    return false;
                }

                object result = createThumbnail.Invoke(blueprint, new object[] { additionalRotation, true });
                // Only a boxed true counts as success; null or any other return value is treated
                // as false.
                bool ok = result is bool && ((bool)result);

                string expectedThumb = GetBlueprintPreviewPngPath(blueprintPath);
                if (ok && !string.IsNullOrEmpty(expectedThumb) && File.Exists(expectedThumb))
                {
                    PostProcessBlueprintThumbnailFile(expectedThumb);
                    LogClick("Blueprint: PlanBuild-Originalthumbnail geschrieben: " + expectedThumb);
                    return true;
                }

                FieldInfo thumbField = blueprintType.GetField("ThumbnailLocation", BindingFlags.Public | BindingFlags.Instance);
                string thumbLocation = thumbField != null ? thumbField.GetValue(blueprint) as string : null;
                if (!string.IsNullOrEmpty(thumbLocation) && File.Exists(thumbLocation))
                {
                    // The image is copied only when the paths differ, compared without regard to
                    // case, and an existing file at the target is overwritten.
                    if (!string.IsNullOrEmpty(expectedThumb) && !string.Equals(thumbLocation, expectedThumb, StringComparison.OrdinalIgnoreCase))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(expectedThumb));
                        File.Copy(thumbLocation, expectedThumb, true);
                    }

                    PostProcessBlueprintThumbnailFile(!string.IsNullOrEmpty(expectedThumb) ? expectedThumb : thumbLocation);
                    LogClick("Blueprint: PlanBuild-Originalthumbnail übernommen: " + (!string.IsNullOrEmpty(expectedThumb) ? expectedThumb : thumbLocation));
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                LogClick("Blueprint: PlanBuild-Originalthumbnail fehlgeschlagen: " + ex.Message);
                return false;
            }
        }

    }
}
