/*
 * Runs the studio's vegetation brush: each frame it draws a ground ring under the cursor, and on a
 * left click it either places networked prefabs inside the ring or deletes unprotected world
 * objects there, recording one undo entry per click. It also builds and recolours the extrude
 * gizmo's cubes and direction labels, which share one overlay material setup.
 * UpdateVegetationBrush is the per-frame entry point and leads to StampVegetation or
 * DeleteWorldObjectsInBrush. Its return value tells the caller whether the brush owns the frame.
 * The undo paths push onto a typed stack and onto _undoActionStack together, so the two stay in
 * step.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ValheimAxiom.Core;
using ValheimAxiom.Studio.Terrain;
using ValheimAxiom.UI.Studio;

namespace ValheimAxiom.Studio.Selection;

public sealed partial class StudioSelectionHover : EditorModule
{
    /// <summary>
    /// Creates one billboard-style letter for an extrude direction under the gizmo root and stores
    /// its transform in _extrudeGizmoDirectionLabels, indexed by the enum's integer value, so the
    /// array must have a slot for every direction.
    /// </summary>
    private void CreateExtrudeGizmoDirectionLabel(ExtrudeDirection direction, Color color)
    {
        var labelObject = new GameObject(
            "ValheimStudio_ExtrudeGizmo_DirectionLabel_" + direction,
            typeof(TextMesh)
        );
        labelObject.transform.SetParent(_extrudeGizmoRoot.transform, false);
        labelObject.transform.localPosition = Vector3.zero;

        var label = labelObject.GetComponent<TextMesh>();
        label.text = GetExtrudeDirectionLetter(direction);
        // The first font lookup may throw when the built-in resource is missing, so the exception
        // is swallowed and the null check below falls back to a second built-in font.
        try
        {
            label.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
        }
        catch { }
        if (label.font == null)
            label.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        // A large font size paired with a small character size keeps the glyphs sharp while the
        // label stays small in world space.
        label.fontSize = 64;
        label.characterSize = 0.041f;
        label.fontStyle = FontStyle.Bold;
        label.anchor = TextAnchor.MiddleCenter;
        label.alignment = TextAlignment.Center;
        label.color = color;
        label.richText = false;

        var renderer = labelObject.GetComponent<Renderer>();
        if (renderer != null)
        {
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            // A sorting order near the 16-bit maximum draws the label above ordinary sorted
            // renderers.
            renderer.sortingOrder = 32000;
        }

        _extrudeGizmoDirectionLabels[(int)direction] = labelObject.transform;
    }

    private void CreateExtrudeGizmoPart(
        string name,
        ExtrudeDirection direction,
        Vector3 localPosition,
        Vector3 localScale,
        Color color
    )
    {
        // The cube primitive carries an ExtrudeGizmoMarker with its direction, which
        // HighlightExtrudeGizmoDirection later uses to find and recolour it.
        var primitive = GameObject.CreatePrimitive(PrimitiveType.Cube);
        primitive.name = "ValheimStudio_ExtrudeGizmo_" + name;
        primitive.transform.SetParent(_extrudeGizmoRoot.transform, false);
        primitive.transform.localPosition = localPosition;
        primitive.transform.localRotation = Quaternion.identity;
        primitive.transform.localScale = localScale;

        var marker = primitive.AddComponent<ExtrudeGizmoMarker>();
        marker.Direction = direction;

        // The collider that comes with the primitive is removed so the gizmo cube does not block
        // physics queries against the world. Destroy takes effect at the end of the frame.
        var collider = primitive.GetComponent<Collider>();
        if (collider != null)
            UnityEngine.Object.Destroy(collider);

        var renderer = primitive.GetComponent<Renderer>();
        if (renderer != null)
        {
            renderer.material = CreateExtrudeGizmoMaterial(color);
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.sortingOrder = 32000;
        }
    }

    /// <summary>
    /// Recolours every gizmo cube from its direction colour in one of three states. The active
    /// direction, when it has a nonzero count, is lightened toward white. Other directions with a
    /// count get alpha 0.92, and directions with a count of zero get alpha 0.68.
    /// </summary>
    private void HighlightExtrudeGizmoDirection(ExtrudeDirection activeDirection)
    {
        if (_extrudeGizmoRoot == null)
            return;

        // Inactive children are included, so hidden parts are also updated and look right when
        // they are shown again.
        var markers = _extrudeGizmoRoot.GetComponentsInChildren<ExtrudeGizmoMarker>(true);
        foreach (var marker in markers)
        {
            if (marker == null)
                continue;

            var renderer = marker.GetComponent<Renderer>();
            if (renderer == null || renderer.material == null)
                continue;

            var color = ExtrudeDirectionColor(marker.Direction);
            if (
                marker.Direction == activeDirection
                && _extrudeDirectionCounts[(int)activeDirection] > 0
            )
            {
                // Lerp also pulls alpha toward 1. For example, an axis colour with alpha 0.5 ends
                // at 0.5 + 0.5 × 0.55 = 0.775 alpha.
                color = Color.Lerp(color, Color.white, 0.55f);
            }
            else if (_extrudeDirectionCounts[(int)marker.Direction] > 0)
            {
                color.a = 0.92f;
            }
            else
            {
                color.a = 0.68f;
            }

            renderer.material.color = color;
        }
    }

    /// <summary>
    /// Builds an overlay material by trying three shaders in turn, falling back to
    /// CreateGizmoMaterial only when none is found. Each property write is guarded because a given
    /// shader may not expose that property.
    /// </summary>
    private static Material CreateExtrudeGizmoMaterial(Color color)
    {
        var shader = Shader.Find("Hidden/Internal-Colored");
        if (shader == null)
            shader = Shader.Find("Unlit/Color");
        if (shader == null)
            shader = Shader.Find("Sprites/Default");
        var material = shader != null ? new Material(shader) : CreateGizmoMaterial(color);
        material.color = color;
        try
        {
            material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
        }
        catch { }
        try
        {
            material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
        }
        catch { }
        try
        {
            // Cull 0 disables back-face culling. With ZWrite off and ZTest Always, the cube draws
            // through terrain and objects without hiding them.
            material.SetInt("_Cull", 0);
        }
        catch { }
        try
        {
            material.SetInt("_ZWrite", 0);
        }
        catch { }
        try
        {
            material.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
        }
        catch { }
        try
        {
            // A render queue of 5000 is the top of Unity's overlay range, so these parts render
            // after the ordinary scene geometry.
            material.renderQueue = 5000;
        }
        catch { }
        return material;
    }

    private static Color ExtrudeDirectionColor(ExtrudeDirection direction)
    {
        switch (direction)
        {
            case ExtrudeDirection.PositiveX:
                return StudioPalette.AxisPositiveX;
            case ExtrudeDirection.NegativeX:
                return StudioPalette.AxisNegativeX;
            case ExtrudeDirection.PositiveY:
                return StudioPalette.AxisPositiveY;
            case ExtrudeDirection.NegativeY:
                return StudioPalette.AxisNegativeY;
            case ExtrudeDirection.PositiveZ:
                return StudioPalette.AxisPositiveZ;
            // The default branch covers NegativeZ and any other enum value.
            default:
                return StudioPalette.AxisNegativeZ;
        }
    }

    /// <summary>
    /// Density is counted per 100 square units of brush area, then rounded and clamped to 1–200.
    /// For example, radius 8 and density 10 give π·64·10/100 ≈ 20.1, so 20 objects. Radius 32 at
    /// the same density gives about 322, which is clamped to 200.
    /// </summary>
    public static int VegetationBrushCount =>
        Mathf.Clamp(
            Mathf.RoundToInt(
                Mathf.PI * VegetationBrushRadius * VegetationBrushRadius * VegetationBrushDensity / 100f
            ),
            1,
            200
        );

    /// <summary>
    /// Returns null when no network scene exists yet or the name is blank. The scene lookup uses
    /// the trimmed name, while the alias fallback receives the name as given.
    /// </summary>
    internal static GameObject ResolveCatalogPrefab(string name)
    {
        if (ZNetScene.instance == null || string.IsNullOrWhiteSpace(name))
            return null;
        var prefab = ZNetScene.instance.GetPrefab(name.Trim());
        return prefab != null ? prefab : ResolveKnownBuildPrefabAlias(name);
    }

    /// <summary>
    /// Returns false only when the brush is off or its workspace context is inactive; the brush is
    /// then torn down and hover selection may proceed. In every other case it returns true, even
    /// when the cursor is over UI or off the ground.
    /// </summary>
    private bool UpdateVegetationBrush()
    {
        if (!(EditorState.IsActive && VegetationBrushEnabled))
        {
            DestroyVegetationBrush();
            return false;
        }

        if (!WorkspaceCanvasModule.IsVegetationBrushContextActive)
        {
            DestroyVegetationBrush();
            return false;
        }

        // The transform gizmos are hidden so they cannot be clicked through the brush.
        HideMoveGizmo();
        HideRotationGizmo();
        HideExtrudeGizmo();

        var camera = EditorHost.ActiveCamera != null ? EditorHost.ActiveCamera : Camera.main;
        if (
            WorkspaceCanvasModule.IsMouseOverStudioUi()
            || !WorkspaceCanvasModule.IsMouseInsideViewportFrame()
            || !ValheimTerrainBridge.TryGetGroundPoint(camera, out var center, out _)
        )
        {
            // The ring is only hidden, not destroyed, so it reappears without being rebuilt when
            // the cursor returns to the ground.
            if (_vegetationBrushRing != null)
                _vegetationBrushRing.gameObject.SetActive(false);
            return true; // Brush has consumed the frame; hover must stay clear.
        }

        // Scrolling changes the radius only while the cursor is on valid ground, in steps of the
        // wheel delta, clamped to 2–32. The UI is refreshed so its radius display stays in sync.
        float brushScroll = Input.mouseScrollDelta.y;
        if (Mathf.Abs(brushScroll) > 0.01f)
        {
            VegetationBrushRadius = Mathf.Clamp(VegetationBrushRadius + brushScroll, 2f, 32f);
            WorkspaceCanvasModule.RefreshVegetationBrushRadiusUi();
        }
        // The ground point's height is replaced by the sampled terrain height, and the ring and
        // the placement spacing both use this height.
        center.y = ValheimTerrainBridge.SampleGroundHeight(center);

        // The ring is created lazily and hidden from the hierarchy and scene saving. Its material
        // is owned here and destroyed by DestroyVegetationBrush.
        if (_vegetationBrushRing == null)
        {
            var brushObject = new GameObject("StudioVegetationBrush");
            brushObject.hideFlags =
                HideFlags.HideAndDontSave | HideFlags.DontUnloadUnusedAsset;
            _vegetationBrushRing = brushObject.AddComponent<LineRenderer>();
            var material = new Material(Shader.Find("Hidden/Internal-Colored"));
            material.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
            material.SetInt("_ZWrite", 0);
            _vegetationBrushRing.material = material;
            _vegetationBrushRing.useWorldSpace = true;
            _vegetationBrushRing.loop = true;
            _vegetationBrushRing.positionCount = 64;
            _vegetationBrushRing.widthMultiplier = 0.06f;
            _vegetationBrushRing.startColor = _vegetationBrushRing.endColor =
                new Color(0.4f, 1f, 0.35f, 0.9f);
        }

        _vegetationBrushRing.gameObject.SetActive(true);
        // The colour is set every frame so that switching delete mode takes effect immediately:
        // red while deleting, green while painting.
        _vegetationBrushRing.startColor = _vegetationBrushRing.endColor = VegetationBrushDeleteMode
            ? new Color(1f, 0.2f, 0.15f, 0.95f)
            : new Color(0.4f, 1f, 0.35f, 0.9f);
        for (var index = 0; index < 64; index++)
        {
            // The 64 points are spaced evenly around the circle. All of them sit 0.12 above the
            // centre height, so the ring is flat and does not follow the slope.
            float angle = index * Mathf.PI * 2f / 64f;
            var ringPosition =
                center + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * VegetationBrushRadius;
            ringPosition.y = center.y + 0.12f;
            _vegetationBrushRing.SetPosition(index, ringPosition);
        }

        // GetMouseButtonDown fires once per press, so holding the button applies the brush a
        // single time.
        if (Input.GetMouseButtonDown(0))
        {
            if (VegetationBrushDeleteMode)
                DeleteWorldObjectsInBrush(center);
            else
                StampVegetation(center);
        }

        return true; // Consume hover while painting/deleting.
    }

    /// <summary>
    /// The material is destroyed explicitly because destroying the GameObject does not free a
    /// material made with new Material. The field is then cleared so the next update rebuilds the
    /// ring.
    /// </summary>
    private void DestroyVegetationBrush()
    {
        if (_vegetationBrushRing == null)
            return;
        UnityEngine.Object.Destroy(_vegetationBrushRing.sharedMaterial);
        UnityEngine.Object.Destroy(_vegetationBrushRing.gameObject);
        _vegetationBrushRing = null;
    }

    /// <summary>
    /// Tests only horizontal distance on X and Z. An object counts as touching when its pivot lies
    /// within the radius or when any enabled, non-trigger collider in an active child comes within
    /// the radius.
    /// </summary>
    private static bool WorldObjectTouchesBrush(GameObject root, Vector3 center)
    {
        float radiusSquared = VegetationBrushRadius * VegetationBrushRadius;
        var delta = root.transform.position - center;
        if (delta.x * delta.x + delta.z * delta.z <= radiusSquared)
            return true;

        var colliders = root.GetComponentsInChildren<Collider>(true);
        foreach (var collider in colliders)
        {
            if (collider == null || !collider.enabled || collider.isTrigger)
                continue;
            if (!collider.gameObject.activeInHierarchy)
                continue;

            // The sample point takes the brush centre's X and Z, with its height clamped into the
            // collider's vertical bounds, so height differences do not push a nearby collider out
            // of range. For example, with radius 4, a pivot 5 away but a collider edge 3.5 away
            // still counts as touching.
            var bounds = collider.bounds;
            var samplePoint = new Vector3(
                center.x,
                Mathf.Clamp(center.y, bounds.min.y, bounds.max.y),
                center.z
            );
            // Non-convex mesh colliders do not support ClosestPoint, so their bounds are used instead.
            var closest = (collider is MeshCollider meshCollider && !meshCollider.convex
                ? bounds.ClosestPoint(samplePoint)
                : collider.ClosestPoint(samplePoint)) - center;
            if (closest.x * closest.x + closest.z * closest.z <= radiusSquared)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Collects every deletable networked object in the ring first and deletes them only after the
    /// scan is done. The whole click becomes one undo entry.
    /// </summary>
    private void DeleteWorldObjectsInBrush(Vector3 center)
    {
        var batch = new DeletedSelectionBatch();
        // The set stops a GameObject from being handled twice within one scan.
        var processed = new HashSet<GameObject>();
        int skipped = 0;
        // Only the first 12 skips are logged to keep the console readable; the skipped counter
        // still counts them all.
        const int maxDiagnostics = 12;

        foreach (var view in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
        {
            if (view == null || !view.IsValid())
                continue;
            var root = view.gameObject;
            if (!root.activeInHierarchy || !processed.Add(root))
                continue;
            if (!WorldObjectTouchesBrush(root, center))
                continue;

            // Protection checks run in order and the first match wins: staging previews, build
            // pieces, characters, terrain components and selection-glow objects are all left
            // untouched.
            string protectedKind = null;
            if (root.GetComponentInParent<EditorStagingMarker>() != null)
                protectedKind = "Platzierungsvorschau";
            else if (root.GetComponentInParent<Piece>() != null
                     || root.GetComponentInChildren<Piece>(true) != null)
                protectedKind = "Bauobjekt (Piece)";
            else if (root.GetComponentInParent<Character>() != null
                     || root.GetComponentInChildren<Character>(true) != null)
                protectedKind = "Lebewesen";
            else if (root.GetComponentInChildren<TerrainComp>(true) != null
                     || root.GetComponentInChildren<Heightmap>(true) != null)
                protectedKind = "Terrain";
            else if (SelectionGlow.IsGlowObject(root))
                protectedKind = "Editor-Markierung";
            if (protectedKind != null)
            {
                skipped++;
                if (skipped <= maxDiagnostics)
                    Debug.Log(
                        "[AxiomDeleteBrush] Übersprungen: "
                            + root.name
                            + " — "
                            + protectedKind
                    );
                continue;
            }

            var state = CaptureDeletedObjectState(root);
            // The prefab name is taken from the object's network data when possible, so undo
            // recreates the registered prefab rather than guessing from the instance name.
            var zdoPrefab = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab(view.GetZDO().GetPrefab())
                : null;
            if (zdoPrefab != null)
                state.PrefabName = zdoPrefab.name;

            // Objects whose prefab cannot be resolved are skipped, because an undo could not
            // recreate them.
            if (ResolvePrefabForUndo(state) == null)
            {
                skipped++;
                if (skipped <= maxDiagnostics)
                    Debug.LogWarning(
                        "[AxiomDeleteBrush] Übersprungen: "
                            + root.name
                            + " — Vorlage fehlt, ZDO-Prefab "
                            + view.GetZDO().GetPrefab()
                    );
                continue;
            }

            // Ownership is requested and then checked; objects owned by another peer are skipped
            // rather than deleted without authority.
            view.ClaimOwnership();
            if (!view.IsOwner())
            {
                skipped++;
                if (skipped <= maxDiagnostics)
                    Debug.LogWarning(
                        "[AxiomDeleteBrush] Übersprungen: "
                            + root.name
                            + " — Netzwerkzuständigkeit fehlt"
                    );
                continue;
            }

            batch.Objects.Add(state);
        }

        // When nothing was collected, no undo entry is pushed and the redo history is left intact.
        if (batch.Objects.Count == 0)
        {
            LogClick("Löschpinsel: keine löschbaren Weltobjekte im Radius.");
            return;
        }

        foreach (var state in batch.Objects)
            DeleteObjectForUndo(state);

        // Redo is cleared before the push, as any new action invalidates it. The batch and its
        // action type are pushed together, and both stacks are trimmed to their limits.
        ClearRedoHistory();
        _deleteUndoStack.Push(batch);
        _undoActionStack.Push(UndoActionType.Delete);
        TrimDeleteUndoStack();
        TrimUndoActionStack();
        LogClick(
            "Löschpinsel: "
                + batch.Objects.Count
                + " Weltobjekte entfernt. Bauobjekte bleiben erhalten. Strg+Z macht den Klick rückgängig."
        );
    }

    /// <summary>
    /// Places up to VegetationBrushCount networked prefabs at random points in the ring, keeping a
    /// minimum horizontal spacing between them. The placed objects are recorded as one move batch
    /// that removes them on undo and can recreate them on redo.
    /// </summary>
    private void StampVegetation(Vector3 center)
    {
        if (VegetationBrushSpecies.Count == 0)
        {
            LogClick("Vegetationspinsel: zuerst Arten im Browser auswählen.");
            return;
        }

        var spawnedPoints = new List<Vector3>();
        var spawnedRoots = new List<GameObject>();
        var batch = new MoveSelectionBatch { RevertNewEditorPlacementOnUndo = true };
        int targetCount = VegetationBrushCount;

        // Attempts are capped at 40 per target object, so 20 targets allow up to 800 tries.
        // Rejected spacing checks, missing prefabs and failed spawns all use up attempts, so dense
        // settings may place fewer than the target.
        for (int attempt = 0; attempt < targetCount * 40 && spawnedRoots.Count < targetCount; attempt++)
        {
            float angle = (float)_vegetationRandom.NextDouble() * Mathf.PI * 2f;
            // Taking the square root of the uniform value spreads the points evenly over the
            // disc's area instead of crowding them near the centre.
            float distance = Mathf.Sqrt((float)_vegetationRandom.NextDouble()) * VegetationBrushRadius;
            var candidate =
                center + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * distance;
            bool tooClose = false;
            foreach (var point in spawnedPoints)
            {
                // The candidate still has the centre's height here, and stored points use the
                // centre height too, so this compares horizontal distance only.
                if ((point - candidate).sqrMagnitude < VegetationBrushSpacing * VegetationBrushSpacing)
                {
                    tooClose = true;
                    break;
                }
            }
            if (tooClose)
                continue;

            candidate.y = ValheimTerrainBridge.SampleGroundHeight(candidate);
            // Without randomisation, only the first selected species is ever placed.
            string name = VegetationBrushSpecies[
                VegetationBrushRandomize
                    ? _vegetationRandom.Next(VegetationBrushSpecies.Count)
                    : 0
            ];
            var prefab = ResolvePrefabByName(name);
            // Prefabs without a ZNetView are skipped, since the placed object must be networked to
            // persist and be restored.
            if (prefab == null || prefab.GetComponentInChildren<ZNetView>(true) == null)
                continue;
            var rotation = Quaternion.Euler(
                0f,
                (float)_vegetationRandom.NextDouble() * 360f,
                0f
            );

            GameObject root = null;
            try
            {
                root = UnityEngine.Object.Instantiate(prefab, candidate, rotation);
                if (root == null)
                    continue;
                var view = root.GetComponentInChildren<ZNetView>(true);
                if (view == null || !view.IsValid())
                {
                    UnityEngine.Object.Destroy(root);
                    continue;
                }

                // These steps prepare the new instance in order: studio-only children are
                // stripped, renderers are forced on, the network object is woken and its transform
                // is written to persistent state.
                StripStudioRuntimeChildren(root);
                ForceEnableNewPasteRenderers(root);
                EnsureNetworkedPasteIsAwake(root);
                PersistGameObjectTransform(root);
                spawnedRoots.Add(root);
                // The stored point uses the centre height, which keeps later spacing checks
                // horizontal.
                spawnedPoints.Add(new Vector3(candidate.x, center.y, candidate.z));
            }
            catch (Exception ex)
            {
                // On any exception the partly created instance is destroyed, so no untracked
                // object is left in the world.
                if (root != null)
                    UnityEngine.Object.Destroy(root);
                Debug.LogWarning("[AxiomVegetation] Platzierung " + name + ": " + ex.Message);
            }
        }

        foreach (var root in spawnedRoots)
        {
            // Roots destroyed since placement compare equal to null in Unity and are left out of
            // the batch.
            if (root == null)
                continue;
            // Start and end transforms are equal because nothing moved. The batch exists so that
            // undo removes the new placement, and the captured delete state lets redo recreate it.
            batch.Objects.Add(
                new MoveObjectState
                {
                    GameObject = root,
                    Transform = root.transform,
                    DisplayName = root.name,
                    StartPosition = root.transform.position,
                    EndPosition = root.transform.position,
                    StartRotation = root.transform.rotation,
                    EndRotation = root.transform.rotation,
                    StartLocalScale = root.transform.localScale,
                    EndLocalScale = root.transform.localScale,
                }
            );
            batch.PlacementRedoStates.Add(CaptureDeletedObjectState(root));
        }

        // An undo entry is pushed only when something was placed, but the summary is logged either
        // way and reports placed count against target.
        if (batch.Objects.Count > 0)
        {
            ClearRedoHistory();
            _moveUndoStack.Push(batch);
            _undoActionStack.Push(UndoActionType.Move);
            TrimMoveUndoStack();
            TrimUndoActionStack();
        }
        LogClick(
            "Vegetationspinsel: "
                + batch.Objects.Count
                + "/"
                + targetCount
                + " Objekte platziert. Mindestabstand "
                + VegetationBrushSpacing.ToString("0.#")
                + " m; gemeinsam rückgängig machbar."
        );
    }
}
