using System;
using System.Collections.Concurrent;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimAxiom
{
    /// <summary>
    /// This places build pieces with a live preview ghost. RotationY always stays in [0, 360).
    /// </summary>
    public sealed class PiecePlacement : MonoBehaviour
    {
        public static PiecePlacement Instance { get; private set; }
        public string StatusText { get; private set; } = "Bereit";
        public float RotationY;

        private Vector3 _previewPos;
        private bool _hasPreview;
        private bool _isSnapped;
        private GameObject _previewPrefab;
        private GameObject _previewObject;
        private string _previewName;

        private void Awake()
        {
            Instance = this;
        }

        private void Update()
        {
            if (BuilderMode.Instance == null || !BuilderMode.Instance.IsActive || EditorInput.Instance == null || EditorInput.Instance.CurrentTool != EditorTool.PlacePiece)
            {
                // The preview is removed whenever the editor is inactive or another tool is
                // chosen.
                DestroyPreview();
                return;
            }

            float wheel = Input.GetAxis("Mouse ScrollWheel");
            if (Mathf.Abs(wheel) > 0.001f && !EditorWindow.IsMouseOverEditorGui)
            {
                // Each frame with wheel input turns one 15° step, whatever the wheel magnitude.
                // Turning back from 0 gives 345.
                RotationY += wheel > 0f ? 15f : -15f;
                if (RotationY < 0f) RotationY += 360f;
                if (RotationY >= 360f) RotationY -= 360f;
            }

            // The prefab is resolved again every frame, so a change in the browser shows at once.
            _previewPrefab = GetSelectedPrefab();
            _hasPreview = TryGetPlacementPoint(out _previewPos);
            if (_hasPreview && _previewPrefab != null && SnapSystem.Instance != null)
                _previewPos = SnapSystem.Instance.ResolvePlacement(_previewPrefab, _previewPos, Quaternion.Euler(0f, RotationY, 0f), out _isSnapped);
            else
                _isSnapped = false;

            UpdatePreviewObject();

            if (Input.GetMouseButtonDown(0) && !EditorWindow.IsMouseOverEditorGui)
                PlaceCurrentPiece();
        }

        private void PlaceCurrentPiece()
        {
            if (_previewPrefab == null)
            {
                StatusText = "Kein Bauteil ausgewählt oder Prefab nicht gefunden.";
                return;
            }

            if (!_hasPreview)
            {
                StatusText = "Kein Zielpunkt vor der Kamera.";
                return;
            }

            var obj = InstantiateValheimPiece(_previewPrefab, _previewPos, Quaternion.Euler(0f, RotationY, 0f));
            if (obj == null)
            {
                StatusText = "Platzieren fehlgeschlagen: " + _previewPrefab.name;
                return;
            }

            // The name is set to the plain prefab name, without Unity's clone suffix.
            obj.name = _previewPrefab.name;
            StatusText = "Platziert: " + CleanName(_previewPrefab.name) + (_isSnapped ? " (Snap)" : "");
        }

        private void UpdatePreviewObject()
        {
            if (!_hasPreview || _previewPrefab == null)
            {
                DestroyPreview();
                return;
            }

            // The ghost is rebuilt only when the prefab name changes. Otherwise it is just moved.
            if (_previewObject == null || _previewName != _previewPrefab.name)
            {
                DestroyPreview();
                _previewObject = UnityEngine.Object.Instantiate(_previewPrefab, _previewPos, Quaternion.Euler(0f, RotationY, 0f));
                _previewName = _previewPrefab.name;
                _previewObject.name = "ValheimAxiom_Preview_" + _previewPrefab.name;
                MakePreviewSafe(_previewObject);
            }

            _previewObject.transform.position = _previewPos;
            _previewObject.transform.rotation = Quaternion.Euler(0f, RotationY, 0f);
        }

        private void DestroyPreview()
        {
            if (_previewObject != null)
                UnityEngine.Object.Destroy(_previewObject);
            _previewObject = null;
            _previewName = null;
        }

        private GameObject GetSelectedPrefab()
        {
            var browser = BuildPiecesBrowser.Instance;
            if (browser != null)
            {
                if (browser.SelectedPrefab != null) return browser.SelectedPrefab;
                var found = BuildPiecesBrowser.FindPrefab(browser.SelectedPrefabName);
                if (found != null) return found;
            }

            // Without a browser selection, wood_wall is used, then wood_floor.
            return BuildPiecesBrowser.FindPrefab("wood_wall") ?? BuildPiecesBrowser.FindPrefab("wood_floor");
        }

        private bool TryGetPlacementPoint(out Vector3 point)
        {
            point = Vector3.zero;
            // Without BuilderMode, a fixed ray from the origin along +Z is used.
            if (Physics.Raycast(BuilderMode.Instance != null ? BuilderMode.Instance.GetEditorRay() : new Ray(Vector3.zero, Vector3.forward), out RaycastHit hit, 500f, ~0, QueryTriggerInteraction.Ignore))
            {
                // A hit on an editor-owned object is not used as a surface. The point 6 units
                // ahead of the camera is used instead, or the hit point if there is no camera.
                if (hit.collider != null && hit.collider.gameObject.name.StartsWith("ValheimAxiom_"))
                {
                    var editorCam = BuilderMode.Instance != null ? BuilderMode.Instance.EditorCamera : Camera.main;
                    point = editorCam != null ? editorCam.transform.position + editorCam.transform.forward * 6f : hit.point;
                    return true;
                }
                point = hit.point;
                return true;
            }

            var cam = BuilderMode.Instance != null ? BuilderMode.Instance.EditorCamera : Camera.main;
            if (cam == null) return false;
            // With no hit within 500 units, the point is 6 units ahead. This returns false only
            // when there is no camera.
            point = cam.transform.position + cam.transform.forward * 6f;
            return true;
        }

        /// <summary>
        /// This tries ZNetScene.Instantiate through reflection first. Any failure or null result
        /// falls back to Object.Instantiate, and null comes back only if that also throws.
        /// </summary>
        public static GameObject InstantiateValheimPiece(GameObject prefab, Vector3 pos, Quaternion rot)
        {
            try
            {
                var znetSceneType = AccessTools.TypeByName("ZNetScene");
                object scene = znetSceneType == null ? null : AccessTools.Field(znetSceneType, "instance")?.GetValue(null);
                var method = znetSceneType == null ? null : AccessTools.Method(znetSceneType, "Instantiate", new[] { typeof(GameObject), typeof(Vector3), typeof(Quaternion) });

                if (scene != null && method != null)
                {
                    var result = method.Invoke(scene, new object[] { prefab, pos, rot }) as GameObject;
                    if (result != null) return result;
                }
            }
            catch
            {
            }

            try
            {
                return UnityEngine.Object.Instantiate(prefab, pos, rot);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// This strips the same components as the selection glow but keeps ItemDrop and
        /// Destructible.
        /// </summary>
        private void MakePreviewSafe(GameObject go)
        {
            if (go == null) return;

            foreach (var col in go.GetComponentsInChildren<Collider>(true))
                if (col != null) col.enabled = false;

            foreach (var rb in go.GetComponentsInChildren<Rigidbody>(true))
                if (rb != null) rb.isKinematic = true;

            string[] remove = { "ZNetView", "WearNTear", "Piece", "Container", "CraftingStation" };
            foreach (var name in remove)
            {
                var type = AccessTools.TypeByName(name);
                if (type == null) continue;

                foreach (Component c in go.GetComponentsInChildren(type, true))
                    if (c != null) UnityEngine.Object.Destroy(c);
            }
        }

        private static string CleanName(string name)
        {
            if (string.IsNullOrEmpty(name)) return "Bauteil";
            // "$piece_" is replaced before "piece_" so no stray "$" remains. For example,
            // "$piece_wood_wall" becomes "wood wall".
            return name.Replace("$piece_", "").Replace("piece_", "").Replace('_', ' ');
        }
    }

}
