/*
 * Builds, places and recolours the rotation gizmo, recolours the move gizmo, reads keyboard
 * shortcuts, and copies and pastes the selection. The rotation gizmo is one root object
 * (`_rotationGizmoRoot`) holding three rings of cube segments. Segment names carry "_X_", "_Y_" or
 * "_Z_" and the root-name prefix. `AxisFromGizmoObject`, `IsRotationGizmoObject` and
 * `IsMoveGizmoObject` recover axis and ownership from those names alone. Copy fills
 * `_clipboardObjects` with prefab name, offset from the selection centre, rotation and scale, then
 * stores a memory signature. Paste reads that list and signature, spawns and selects the copies,
 * and hands them to direct move. Plain-key shortcuts share one rule: any held Ctrl or Command
 * suppresses them.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using ValheimAxiom.Core;
using ValheimAxiom.UI.Studio;

namespace ValheimAxiom.Studio.Selection
{
    public sealed partial class StudioSelectionHover : EditorModule
    {
        /// <summary>
        /// Each call builds a new material, so every segment can be recoloured on its own. The
        /// shader is Hidden/Internal-Colored, else Sprites/Default, else Standard. Src-alpha and
        /// one-minus-src-alpha blending lets the lowered alpha set by the highlight methods show as
        /// a faded axis.
        /// </summary>
        private static Material CreateGizmoMaterial(Color color)
        {
            Shader shader = Shader.Find("Hidden/Internal-Colored");
            if (shader == null)
            {
                shader = Shader.Find("Sprites/Default");
            }

            Material material = shader != null ? new Material(shader) : new Material(Shader.Find("Standard"));
            material.color = color;
            ConfigureFourPointMarkerMaterialAlwaysVisible(material);
            material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            return material;
        }

        /// <summary>
        /// Recolours every renderer under the move gizmo root, inactive ones too (the true
        /// argument). Each renderer's axis comes from its object or ancestor names. With None,
        /// every renderer returns to its base axis colour. Otherwise the chosen axis is lightened
        /// and the other axes drop to alpha 0.34. Renderers whose names carry no axis get
        /// `StudioPalette.Text`.
        /// </summary>
        private void HighlightMoveGizmoAxis(MoveAxis axis)
        {
            if (_moveGizmoRoot == null)
            {
                return;
            }

            Renderer[] renderers = _moveGizmoRoot.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer == null || renderer.material == null)
                {
                    continue;
                }

                MoveAxis rendererAxis = AxisFromGizmoObject(renderer.gameObject);
                Color color = AxisColor(rendererAxis);

                if (axis != MoveAxis.None)
                {
                    if (rendererAxis == axis)
                    {
                        // Lerping 55% toward white: pure red (1,0,0) becomes (1, 0.55, 0.55), with
                        // alpha kept at 1.
                        color = Color.Lerp(color, Color.white, 0.55f);
                    }
                    else
                    {
                        // Alpha is replaced, not multiplied, so a dimmed axis is 0.34 whatever its
                        // palette alpha was.
                        color.a = 0.34f;
                    }
                }

                renderer.material.color = color;
            }
        }

        /// <summary>
        /// Places the rotation gizmo beside the selection instead of over it. It projects the eight
        /// corners of the selection bounds to get a screen rectangle. It puts the marker above that
        /// rectangle, clear by the projected ring radius plus a 12 px gap. If there is no room
        /// above, it tries right, then left, then below. It returns `fallbackCenter` when there is
        /// no camera, no bounds, a centre behind the camera, a zero-sized viewport or no corner in
        /// front.
        /// </summary>
        private Vector3 GetRotationGizmoVisualAnchor(Camera camera, Vector3 fallbackCenter)
        {
            Bounds bounds;
            if (camera == null || !TryGetCurrentSelectionBounds(out bounds))
            {
                return fallbackCenter;
            }

            Vector3 selectionCenter = bounds.center;
            Vector3 screenCenter = camera.WorldToScreenPoint(selectionCenter);
            // `WorldToScreenPoint` returns depth in z, so z at or below 0.01 means the centre is
            // behind or on the camera plane.
            if (screenCenter.z <= 0.01f || camera.pixelHeight <= 0 || camera.pixelWidth <= 0)
            {
                return fallbackCenter;
            }

            float minX = float.MaxValue;
            float maxX = float.MinValue;
            float minY = float.MaxValue;
            float maxY = float.MinValue;
            Vector3 extentsForScreen = bounds.extents;
            // Bits 0, 1 and 2 of i pick minus or plus extent per axis. So i=0 is (-x,-y,-z) and
            // i=5 is (+x,-y,+z), covering all eight corners once.
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = bounds.center + new Vector3(
                    (i & 1) == 0 ? -extentsForScreen.x : extentsForScreen.x,
                    (i & 2) == 0 ? -extentsForScreen.y : extentsForScreen.y,
                    (i & 4) == 0 ? -extentsForScreen.z : extentsForScreen.z);
                Vector3 screen = camera.WorldToScreenPoint(corner);
                // Corners behind the camera are skipped rather than clamped, so the rectangle
                // covers only visible corners.
                if (screen.z <= 0.01f)
                {
                    continue;
                }

                minX = Mathf.Min(minX, screen.x);
                maxX = Mathf.Max(maxX, screen.x);
                minY = Mathf.Min(minY, screen.y);
                maxY = Mathf.Max(maxY, screen.y);
            }

            // minX still at MaxValue means every corner was skipped.
            if (minX == float.MaxValue)
            {
                return fallbackCenter;
            }

            // Match UpdateRotationGizmo's local scale expression without
            // multiplying the already-scaled marker size.
            float desiredScreenRadius = Mathf.Clamp(
                Vector3.Distance(camera.transform.position, selectionCenter) * 0.075f * RotationGizmoBaseScale,
                RotationGizmoMinScale,
                RotationGizmoMaxScale);

            // Pixels per world unit at the selection's depth: the viewport's pixel height divided
            // by the world height it shows. In perspective that height is 2·tan(fov/2)·depth.
            // Example: 1080 px, fov 60°, depth 10 gives about 11.55 units, so about 93.5 px per
            // unit. The Max(0.01) guard keeps the divisor above zero.
            float pixelsPerUnit;
            if (camera.orthographic)
            {
                pixelsPerUnit = camera.pixelHeight / Mathf.Max(0.01f, 2f * camera.orthographicSize);
            }
            else
            {
                pixelsPerUnit = camera.pixelHeight / Mathf.Max(0.01f, 2f * Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad) * screenCenter.z);
            }

            // Must stay equal to the 1.22 ring radius used in `CreateRotationGizmoRing`, or the
            // clearance no longer matches the drawn ring.
            const float markerRadiusPixels = 1.22f; // Ring/base radius in local marker units.
            float gapPixels = 12f;
            // Example: scale 0.5 at 93.5 px per unit gives 1.22·0.5·93.5 ≈ 57 px of ring radius,
            // so clearance ≈ 69 px.
            float markerPixelRadius = markerRadiusPixels * desiredScreenRadius * pixelsPerUnit;
            float clearance = markerPixelRadius + gapPixels;
            float screenX = screenCenter.x;
            // Screen y grows upward in Unity screen space, so maxY plus clearance sits above the
            // selection's top edge.
            float screenY = maxY + clearance;

            // If the base does not fit in the browser/editor viewport, prefer
            // left/right of the selected object. Keep the equivalent distance
            // from selected object borders rather than diagonal.
            if (screenY > camera.pixelHeight - 12f)
            {
                // Right is tried before left. Either side keeps the selection centre's height,
                // clamped into the 12 px margin.
                bool canGoRight = maxX + clearance <= camera.pixelWidth - 12f;
                bool canGoLeft = minX - clearance >= 12f;

                if (canGoRight)
                {
                    screenX = maxX + clearance;
                    screenY = Mathf.Clamp(screenCenter.y, 12f, camera.pixelHeight - 12f);
                }
                else if (canGoLeft)
                {
                    screenX = minX - clearance;
                    screenY = Mathf.Clamp(screenCenter.y, 12f, camera.pixelHeight - 12f);
                }
                else
                {
                    // With neither side free, the marker goes below if it fits there, else it is
                    // pinned to the top margin.
                    screenY = minY - clearance >= 12f ? minY - clearance : camera.pixelHeight - 12f;
                }
            }

            // The final clamp always keeps the marker inside the 12 px margin, even if it then
            // overlaps the selection.
            screenX = Mathf.Clamp(screenX, 12f, camera.pixelWidth - 12f);
            screenY = Mathf.Clamp(screenY, 12f, camera.pixelHeight - 12f);
            // Converting back at the centre's own depth keeps the anchor at the same camera
            // distance as the selection centre.
            return camera.ScreenToWorldPoint(new Vector3(screenX, screenY, screenCenter.z));
        }

        /// <summary>
        /// Shows the rings only when all of these hold: Move mode, rotation mode, a non-empty
        /// selection, a camera, and `ShouldShowMoveGizmo` true. Otherwise it hides them and
        /// returns. During a rotation drag the rings stay at `_rotationDragVisualCenter` instead of
        /// following the selection centre. Rotation is reset to identity so the rings stay aligned
        /// to world axes.
        /// </summary>
        private void UpdateRotationGizmo(Camera camera)
        {
            bool show = _toolMode == StudioToolMode.Move && _rotationMode && _selectedTargets.Count > 0 && camera != null && ShouldShowMoveGizmo();
            if (!show)
            {
                HideRotationGizmo();
                return;
            }

            EnsureRotationGizmo();
            if (_rotationGizmoRoot == null)
            {
                return;
            }

            Vector3 center = _rotationDragging ? _rotationDragVisualCenter : GetSelectionCenter();
            _rotationGizmoRoot.transform.position = center;
            _rotationGizmoRoot.transform.rotation = Quaternion.identity;
            // Scale grows with camera distance so the rings keep about the same screen size.
            // Example: at 20 units, 20·0.075 = 1.5 times the base scale, then clamped to the min
            // and max. `GetRotationGizmoVisualAnchor` repeats this expression and must match it.
            float scale = Mathf.Clamp(Vector3.Distance(camera.transform.position, center) * 0.075f * RotationGizmoBaseScale, RotationGizmoMinScale, RotationGizmoMaxScale);
            _rotationGizmoRoot.transform.localScale = Vector3.one * scale;
            _rotationGizmoRoot.SetActive(true);
        }

        /// <summary>
        /// Pulls a point toward the camera along the view direction until it lies 0.12 units in
        /// front of the selection bounds. `projectedRadius` is the box's half-depth along that
        /// direction. Points already nearer than the front face are returned unchanged.
        /// </summary>
        private Vector3 MoveRotationGizmoInFrontOfSelection(Camera camera, Vector3 visualCenter)
        {
            Bounds bounds;
            if (camera == null || !TryGetCurrentSelectionBounds(out bounds))
            {
                return visualCenter;
            }

            Vector3 viewDirection = camera.transform.forward;
            if (viewDirection.sqrMagnitude < 0.0001f)
            {
                return visualCenter;
            }

            viewDirection.Normalize();
            Vector3 extents = bounds.extents;
            // Example: view (0,0,1) and extents (1,2,3) give a radius of 3. With the bounds centre
            // at depth 10, minDepth = 10 − 3 − 0.12 = 6.88. A marker at depth 10 then moves by
            // −3.12.
            float projectedRadius = Mathf.Abs(viewDirection.x) * extents.x + Mathf.Abs(viewDirection.y) * extents.y + Mathf.Abs(viewDirection.z) * extents.z;
            float minDepth = Vector3.Dot(bounds.center, viewDirection) - projectedRadius - 0.12f;
            float markerDepth = Vector3.Dot(visualCenter, viewDirection);
            if (markerDepth > minDepth)
            {
                visualCenter += viewDirection * (minDepth - markerDepth);
            }

            return visualCenter;
        }

        /// <summary>
        /// Builds the gizmo once; later calls return at once while the root exists. The root
        /// survives scene loads, so only `DestroyRotationGizmo` removes it. It starts with neutral
        /// colours and inactive until `UpdateRotationGizmo` turns it on.
        /// </summary>
        private void EnsureRotationGizmo()
        {
            if (_rotationGizmoRoot != null)
            {
                return;
            }

            _rotationGizmoRoot = new GameObject(RotationGizmoRootName);
            UnityEngine.Object.DontDestroyOnLoad(_rotationGizmoRoot);

            CreateRotationGizmoRing(MoveAxis.X, StudioPalette.AxisX);
            CreateRotationGizmoRing(MoveAxis.Y, StudioPalette.AxisY);
            CreateRotationGizmoRing(MoveAxis.Z, StudioPalette.AxisZ);

            HighlightRotationGizmoAxis(MoveAxis.None);
            _rotationGizmoRoot.SetActive(false);
        }

        /// <summary>
        /// Builds one ring of 72 cubes, one every 5°, at radius 1.22 in the plane at right angles
        /// to the axis. `LookRotation` points each cube's forward along the axis and its up outward
        /// from the centre, so its long local x runs along the ring. The circumference is 2π·1.22 ≈
        /// 7.67, about 0.106 per segment. Segments 0.14 long therefore overlap and leave no gaps.
        /// </summary>
        private void CreateRotationGizmoRing(MoveAxis axis, Color color)
        {
            const int segmentCount = 72;
            for (int i = 0; i < segmentCount; i++)
            {
                float angle = (Mathf.PI * 2f * i) / segmentCount;
                Vector3 localPosition;
                Quaternion localRotation;
                if (axis == MoveAxis.X)
                {
                    localPosition = new Vector3(0f, Mathf.Cos(angle) * 1.22f, Mathf.Sin(angle) * 1.22f);
                    localRotation = Quaternion.LookRotation(Vector3.right, new Vector3(0f, Mathf.Cos(angle), Mathf.Sin(angle)));
                }
                else if (axis == MoveAxis.Y)
                {
                    localPosition = new Vector3(Mathf.Cos(angle) * 1.22f, 0f, Mathf.Sin(angle) * 1.22f);
                    localRotation = Quaternion.LookRotation(Vector3.up, new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)));
                }
                else
                {
                    localPosition = new Vector3(Mathf.Cos(angle) * 1.22f, Mathf.Sin(angle) * 1.22f, 0f);
                    localRotation = Quaternion.LookRotation(Vector3.forward, new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f));
                }

                GameObject segment = GameObject.CreatePrimitive(PrimitiveType.Cube);
                // Names look like root + "_X_Ring_5". The "_X_" part feeds `AxisFromGizmoObject`,
                // and the root prefix feeds the gizmo-object checks, so changing this format
                // breaks both.
                segment.name = RotationGizmoRootName + "_" + axis.ToString() + "_Ring_" + i.ToString();
                segment.transform.SetParent(_rotationGizmoRoot.transform, false);
                segment.transform.localPosition = localPosition;
                segment.transform.localRotation = localRotation;
                segment.transform.localScale = new Vector3(0.14f, 0.032f, 0.032f);

                BoxCollider collider = segment.GetComponent<BoxCollider>();
                if (collider != null)
                {
                    // Collider size is in the cube's local units. 1.15·0.14 ≈ 0.16 along the ring
                    // and 5·0.032 = 0.16 across, so the hit area is much thicker than the thin
                    // visible bar.
                    collider.size = new Vector3(1.15f, 5f, 5f);
                }

                Renderer renderer = segment.GetComponent<Renderer>();
                if (renderer != null)
                {
                    // Up to 216 materials in all (3 rings × 72), one per segment renderer.
                    renderer.material = CreateGizmoMaterial(color);
                    renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    renderer.receiveShadows = false;
                }
            }
        }

        /// <summary>
        /// Works like `HighlightMoveGizmoAxis` on the rotation rings, but dims non-chosen axes to
        /// alpha 0.32.
        /// </summary>
        private void HighlightRotationGizmoAxis(MoveAxis axis)
        {
            if (_rotationGizmoRoot == null)
            {
                return;
            }

            Renderer[] renderers = _rotationGizmoRoot.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer == null || renderer.material == null)
                {
                    continue;
                }

                MoveAxis rendererAxis = AxisFromGizmoObject(renderer.gameObject);
                Color color = AxisColor(rendererAxis);
                if (axis != MoveAxis.None)
                {
                    if (rendererAxis == axis)
                    {
                        color = Color.Lerp(color, Color.white, 0.55f);
                    }
                    else
                    {
                        color.a = 0.32f;
                    }
                }

                renderer.material.color = color;
            }
        }

        /// <summary>
        /// Checks the object and up to 15 ancestors, 16 names in all, for the rotation root prefix.
        /// Anything nested deeper is not recognised.
        /// </summary>
        private static bool IsRotationGizmoObject(GameObject go)
        {
            if (go == null)
            {
                return false;
            }

            Transform current = go.transform;
            for (int i = 0; current != null && i < 16; i++)
            {
                string name = current.name;
                if (name != null && name.StartsWith(RotationGizmoRootName, StringComparison.Ordinal))
                {
                    return true;
                }

                current = current.parent;
            }

            return false;
        }
        private void HideRotationGizmo()
        {
            if (_rotationGizmoRoot != null)
            {
                _rotationGizmoRoot.SetActive(false);
            }
        }

        /// <summary>
        /// `Destroy` takes effect later in the frame, but the field is cleared now. The next
        /// `EnsureRotationGizmo` call therefore builds a fresh gizmo, and rotation mode is switched
        /// off.
        /// </summary>
        private void DestroyRotationGizmo()
        {
            if (_rotationGizmoRoot != null)
            {
                UnityEngine.Object.Destroy(_rotationGizmoRoot);
            }

            _rotationGizmoRoot = null;
            _rotationMode = false;
        }

        private void HideMoveGizmo()
        {
            if (_moveGizmoRoot != null)
            {
                _moveGizmoRoot.SetActive(false);
            }
        }

        /// <summary>
        /// Also clears the drag flag and active axis so no drag state outlives the gizmo.
        /// </summary>
        private void DestroyMoveGizmo()
        {
            if (_moveGizmoRoot != null)
            {
                UnityEngine.Object.Destroy(_moveGizmoRoot);
            }

            _moveGizmoRoot = null;
            _moveDragging = false;
            _activeMoveAxis = MoveAxis.None;
        }

        /// <summary>
        /// None, or any other value, maps to `Vector3.zero`.
        /// </summary>
        private static Vector3 AxisToVector(MoveAxis axis)
        {
            switch (axis)
            {
                case MoveAxis.X:
                    return Vector3.right;
                case MoveAxis.Y:
                    return Vector3.up;
                case MoveAxis.Z:
                    return Vector3.forward;
                default:
                    return Vector3.zero;
            }
        }

        /// <summary>
        /// Checks the object's own name first, then every ancestor with no depth limit; the first
        /// match wins. X is tested before Y and Y before Z, so a name holding both "_X_" and "_Y_"
        /// gives X.
        /// </summary>
        private static MoveAxis AxisFromGizmoObject(GameObject go)
        {
            if (go == null || go.name == null)
            {
                return MoveAxis.None;
            }

            string name = go.name;
            if (name.IndexOf("_X_", StringComparison.Ordinal) >= 0)
            {
                return MoveAxis.X;
            }

            if (name.IndexOf("_Y_", StringComparison.Ordinal) >= 0)
            {
                return MoveAxis.Y;
            }

            if (name.IndexOf("_Z_", StringComparison.Ordinal) >= 0)
            {
                return MoveAxis.Z;
            }

            Transform current = go.transform.parent;
            while (current != null)
            {
                name = current.name;
                if (name != null)
                {
                    if (name.IndexOf("_X_", StringComparison.Ordinal) >= 0)
                    {
                        return MoveAxis.X;
                    }

                    if (name.IndexOf("_Y_", StringComparison.Ordinal) >= 0)
                    {
                        return MoveAxis.Y;
                    }

                    if (name.IndexOf("_Z_", StringComparison.Ordinal) >= 0)
                    {
                        return MoveAxis.Z;
                    }
                }

                current = current.parent;
            }

            return MoveAxis.None;
        }

        private static Color AxisColor(MoveAxis axis)
        {
            switch (axis)
            {
                case MoveAxis.X:
                    return StudioPalette.AxisX;
                case MoveAxis.Y:
                    return StudioPalette.AxisY;
                case MoveAxis.Z:
                    return StudioPalette.AxisZ;
                default:
                    return StudioPalette.Text;
            }
        }

        /// <summary>
        /// Also matches the rotation root prefix, so callers that skip gizmo objects skip both
        /// gizmos. `CopySelectionToClipboard` is one such caller.
        /// </summary>
        private static bool IsMoveGizmoObject(GameObject go)
        {
            if (go == null)
            {
                return false;
            }

            Transform current = go.transform;
            for (int i = 0; current != null && i < 16; i++)
            {
                string name = current.name;
                if (name != null && (name.StartsWith(MoveGizmoRootName, StringComparison.Ordinal)
                    || name.StartsWith(RotationGizmoRootName, StringComparison.Ordinal)))
                {
                    return true;
                }

                current = current.parent;
            }

            return false;
        }

        /// <summary>
        /// Runs only while the editor is active. Undo wins: if both shortcuts fire in one frame,
        /// only undo runs.
        /// </summary>
        private void HandleDeleteUndoInput()
        {
            if (!EditorState.IsActive)
            {
                return;
            }

            if (GetUndoShortcutDown())
            {
                UndoLastAction();
                return;
            }

            if (GetDeleteShortcutDown())
            {
                DeleteSelection();
            }
        }

        private static bool IsCtrlOrCommandDown()
        {
            // Command/Ctrl belongs to Studio clipboard/undo command chords;
            // plain-key shortcuts are ignored while either is held.
            return Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)
                || Input.GetKey(KeyCode.LeftCommand) || Input.GetKey(KeyCode.RightCommand);
        }

        /// <summary>
        /// Comma is read through its key code and two key names. Any held Ctrl or Command
        /// suppresses it.
        /// </summary>
        private static bool GetSnapToggleShortcutDown()
        {
            if (IsCtrlOrCommandDown())
            {
                return false;
            }

            return Input.GetKeyDown(KeyCode.Comma) || SafeGetKeyDown(",") || SafeGetKeyDown("comma");
        }

        /// <summary>
        /// Minus counts from the main or keypad key code, from the key names, or from typed
        /// characters. This catches minus on layouts where it does not arrive as `KeyCode.Minus`.
        /// </summary>
        public static bool GetBuildDismissShortcutDown()
        {
            // Any Ctrl/Command chord belongs to editor/game commands and must
            // never dismiss Studio. Only key-down events count, never held state.
            if (IsCtrlOrCommandDown())
            {
                return false;
            }

            if (Input.GetKeyDown(KeyCode.Minus) || Input.GetKeyDown(KeyCode.KeypadMinus))
            {
                return true;
            }

            if (SafeGetKeyDown("-") || SafeGetKeyDown("minus"))
            {
                return true;
            }

            return InputStringContainsMinusCharacter();
        }

        /// <summary>
        /// `Input.inputString` holds this frame's typed characters. Hyphen-minus, the Unicode minus
        /// sign U+2212 and the en dash U+2013 all count.
        /// </summary>
        private static bool InputStringContainsMinusCharacter()
        {
            string input = Input.inputString;
            if (string.IsNullOrEmpty(input))
            {
                return false;
            }

            for (int i = 0; i < input.Length; i++)
            {
                char value = input[i];
                if (value == '-' || value == '\u2212' || value == '\u2013')
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Applies the same Ctrl/Command rule as `IsCtrlOrCommandDown`. It then tests the key name
        /// before the key code.
        /// </summary>
        private static bool GetPlainKeyDown(KeyCode keyCode, string keyName)
        {
            bool controlDown = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            bool commandDown = Input.GetKey(KeyCode.LeftCommand) || Input.GetKey(KeyCode.RightCommand);
            if (controlDown || commandDown)
            {
                // Ctrl+W/Ctrl+E/Ctrl+R/Ctrl+T/Ctrl+F are deliberately not Studio gizmos/snap keys.
                return false;
            }

            return SafeGetKeyDown(keyName) || Input.GetKeyDown(keyCode);
        }

        private static bool GetUndoShortcutDown()
        {
            return StudioShortcutBindings.IsShortcutDown("Undo");
        }

        private static bool GetDeleteShortcutDown()
        {
            return StudioShortcutBindings.IsShortcutDown("Delete");
        }

        /// <summary>
        /// `Input.GetKeyDown(string)` throws for names the input system does not know. Catching
        /// every exception turns such names into a plain false.
        /// </summary>
        private static bool SafeGetKeyDown(string keyName)
        {
            try
            {
                return Input.GetKeyDown(keyName);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Starts by clearing the clipboard and paste memory, so an empty selection leaves an empty
        /// clipboard. Each selected object is resolved to its deletable root. Glow and gizmo
        /// objects are skipped both before and after that step. Entries whose prefab name resolves
        /// empty are dropped without a log line, but they do not lower the logged count.
        /// </summary>
        public void CopySelectionToClipboard()
        {
            _clipboardObjects.Clear();
            ClearPastePlacementMemory();
            RefreshSelection();
            if (_selectedTargets.Count == 0)
            {
                _clipboardHasBounds = false;
                LogClick("Copy: no selected objects.");
                return;
            }

            _clipboardCenter = GetSelectionCenter();
            _clipboardHasBounds = TryGetCurrentSelectionBounds(out _clipboardBounds);

            for (int i = 0; i < _selectedTargets.Count; i++)
            {
                GameObject selected = _selectedTargets[i].GameObject;
                if (selected == null || SelectionGlow.IsGlowObject(selected) || IsMoveGizmoObject(selected))
                {
                    continue;
                }

                selected = ResolveDeletableRoot(selected);
                if (selected == null || SelectionGlow.IsGlowObject(selected) || IsMoveGizmoObject(selected))
                {
                    continue;
                }

                ClipboardObjectState state = new ClipboardObjectState();
                state.PrefabName = ResolvePrefabNameForUndo(selected);
                state.DisplayName = selected.name;
                // Offsets are kept relative to the selection centre so paste can rebuild the group
                // around any base point. Example: an object at (5,0,3) with centre (4,0,2) stores
                // (1,0,1).
                state.OffsetFromCenter = selected.transform.position - _clipboardCenter;
                state.Rotation = selected.transform.rotation;
                state.LocalScale = selected.transform.localScale;

                if (!string.IsNullOrEmpty(state.PrefabName))
                {
                    _clipboardObjects.Add(state);
                }
            }

            // The signature is built after the list is filled. Paste compares it against the
            // remembered rotation signature.
            _activeClipboardMemorySignature = BuildClipboardSnapMemorySignature();
            LogClick("Copy: copied " + _clipboardObjects.Count.ToString() + " object(s). Ctrl+V paste mode: " + PasteLocationLabel + ".");
        }

        /// <summary>
        /// Wipes the snap offset, rotation delta and their signatures, so memory from earlier
        /// clipboard content is not applied to a new copy.
        /// </summary>
        private void ClearPastePlacementMemory()
        {
            _lastPasteSourceSnapOffset = Vector3.zero;
            _lastPasteSourceSnapSignature = string.Empty;
            _hasLastPasteSourceSnapOffset = false;
            _lastPasteRotationDelta = Quaternion.identity;
            _lastPasteRotationSignature = string.Empty;
            _hasLastPasteRotationDelta = false;
            _activePasteAppliedRotationDelta = Quaternion.identity;
            _hasActivePasteAppliedRotationDelta = false;
            _activeClipboardMemorySignature = string.Empty;
        }

        /// <summary>
        /// Picks a base centre: the copied centre, a placement candidate under the camera, or a
        /// camera fallback. It works out any remembered rotation, ends running drags and clears the
        /// selection. It then either hands off to the blueprint ghost or spawns, checks and selects
        /// each entry. It returns false if the clipboard is empty or nothing ends up selected.
        /// Otherwise it switches to Move and starts a direct move.
        /// </summary>
        public bool PasteClipboardAndStartMove(Camera camera)
        {
            if (_clipboardObjects.Count == 0)
            {
                LogClick("Paste: clipboard empty.");
                return false;
            }

            MovePlacementCandidate candidate = null;
            bool pasteAtOriginalLocation = _pasteAtOriginalLocation;
            // The short-circuit skips the candidate search when pasting at the original spot or
            // with no camera, leaving candidate null.
            bool foundStructure = !pasteAtOriginalLocation && camera != null && TryFindBuildPlacementCandidate(camera, out candidate);
            Vector3 baseCenter;
            if (pasteAtOriginalLocation)
            {
                baseCenter = _clipboardCenter;
            }
            else
            {
                baseCenter = foundStructure
                    ? ComputeClipboardPasteCenter(candidate)
                    : ComputeClipboardPasteFallbackCenter(camera);
            }

            if (!pasteAtOriginalLocation)
            {
                baseCenter = NudgeClipboardPasteIfOverlappingOriginal(baseCenter, camera);
            }

            // Uses the signature from copy if there is one. Otherwise it builds one and stores it
            // so later pastes reuse the same value.
            string memorySignature = !string.IsNullOrEmpty(_activeClipboardMemorySignature)
                ? _activeClipboardMemorySignature
                : BuildClipboardSnapMemorySignature();
            if (string.IsNullOrEmpty(_activeClipboardMemorySignature))
            {
                _activeClipboardMemorySignature = memorySignature;
            }

            // The rotation delta is reused only if the signatures match, ignoring case.
            bool rememberedRotation = _hasLastPasteRotationDelta
                && !string.IsNullOrEmpty(memorySignature)
                && string.Equals(_lastPasteRotationSignature, memorySignature, StringComparison.OrdinalIgnoreCase);

            Quaternion appliedRotationDelta = rememberedRotation
                ? _lastPasteRotationDelta
                : Quaternion.identity;

            // Running drags end before the selection is cleared underneath them.
            if (_directMoveDragging)
            {
                EndDirectMove(true);
            }

            if (_moveDragging)
            {
                EndMoveDrag(true);
            }

            ClearSelection();
            SelectionGlow.ClearAll();
            SelectionGlow.CleanupOrphans();

            // Recorded even when it is identity, so the active paste always has a known applied
            // delta.
            _activePasteAppliedRotationDelta = appliedRotationDelta;
            _hasActivePasteAppliedRotationDelta = true;

            int pastedCount = 0;

            // The ghost path returns before any object is spawned, but after the selection has
            // been cleared.
            if (_blueprintGhostRequested)
            {
                return StartBlueprintGhostMove(camera, baseCenter, appliedRotationDelta, memorySignature);
            }

            List<GameObject> newlyPastedObjects = new List<GameObject>(_clipboardObjects.Count);
            for (int i = 0; i < _clipboardObjects.Count; i++)
            {
                ClipboardObjectState state = _clipboardObjects[i];
                GameObject prefab = ResolvePrefabByName(state.PrefabName);
                if (prefab == null)
                {
                    UnityEngine.Debug.LogWarning("[AxiomHover] Paste failed: prefab not found for '" + state.PrefabName + "'.");
                    continue;
                }

                // The delta turns both each offset and each rotation, so the whole group turns
                // about the base centre. Example: a 90° turn about Y maps offset (1,0,0) to
                // (0,0,−1).
                Vector3 finalPosition = baseCenter + (rememberedRotation ? appliedRotationDelta * state.OffsetFromCenter : state.OffsetFromCenter);
                Quaternion finalRotation = rememberedRotation
                    ? appliedRotationDelta * state.Rotation
                    : state.Rotation;

                GameObject spawned = null;
                HoverTarget target;
                // Any exception in spawning or setup destroys the partial object and skips that
                // entry; the other entries still paste.
                try
                {
                    spawned = InstantiateClipboardPrefab(prefab, finalPosition, finalRotation);
                    if (spawned == null)
                    {
                        throw new InvalidOperationException("InstantiateClipboardPrefab returned null");
                    }

                    // The copy takes the source's display name, or the prefab name plus "(Clone)"
                    // when that name is empty.
                    spawned.name = string.IsNullOrEmpty(state.DisplayName)
                        ? prefab.name + "(Clone)"
                        : state.DisplayName;
                    spawned.transform.localScale = state.LocalScale;
                    StripStudioRuntimeChildren(spawned);
                    ForceEnableNewPasteRenderers(spawned);
                    RememberEditorPlacedObjectForExit(spawned);
                    newlyPastedObjects.Add(spawned);
                }
                catch (Exception ex)
                {
                    UnityEngine.Debug.LogWarning("[AxiomHover] Paste instantiate failed for '" + state.PrefabName + "': " + ex.Message + ".");
                    if (spawned != null)
                    {
                        UnityEngine.Object.Destroy(spawned);
                    }

                    continue;
                }

                // An instance that fails validation is destroyed and skipped, so it is not
                // counted.
                if (!ValidateEditorStagingInstance(spawned))
                {
                    UnityEngine.Debug.LogWarning("[AxiomHover] Paste rejected broken staging instance for '" + state.PrefabName + "'.");
                    UnityEngine.Object.Destroy(spawned);
                    continue;
                }

                target = ResolveTargetFromTransform(spawned.transform);
                // Only objects that resolve to a valid target are selected and counted. An
                // unresolved spawn stays in the scene unselected.
                if (target.IsValid)
                {
                    AddSelection(target);
                    pastedCount++;
                }
            }

            // On false, the earlier selection is already cleared and any drag already ended.
            if (pastedCount == 0)
            {
                return false;
            }

            HoldPastedStructureUntilEditorExit(newlyPastedObjects);

            // Rotation mode is turned off and both gizmos hidden, so the pasted group moves only
            // through the direct move started below.
            SetToolMode(StudioToolMode.Move);
            _rotationMode = false;
            SelectionGlow.ClearAll();
            SelectionGlow.CleanupOrphans();
            RefreshSelection();
            HideMoveGizmo();
            HideRotationGizmo();
            _moveGizmoExplicitlyRequested = false;
            // The pending restore flag is stored with this paste's signature, so any restore
            // matches the memory of this clipboard.
            _pendingPasteSnapRestore = true;
            _pendingPasteSnapMemorySignature = memorySignature;
            _activeClipboardMemorySignature = memorySignature;
            bool directMoveStarted = BeginDirectMove(camera);
            if (directMoveStarted)
            {
                // The flag is set only if the left button is held at this moment. A paste made
                // with no button down leaves it false.
                _pasteSuppressConfirmUntilMouseUp = Input.GetMouseButton(0);
            }

            string mode = pasteAtOriginalLocation ? "at original copied location" : foundStructure ? "under mouse on surface" : "at copied center fallback";
            LogClick("Paste: fast editor-pasted " + pastedCount.ToString() + " object(s) " + mode + ", selected them, switched to Move" + (directMoveStarted ? ", restored rotation/source-snap memory if available" : string.Empty) + ", and deferred heavy persistence until F8 exit.");
            return true;
        }
    }
}
