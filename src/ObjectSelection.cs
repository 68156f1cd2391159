using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimAxiom
{
    /// <summary>
    /// This holds a single world object as the selection and highlights it with a translucent blue
    /// clone. Instance is whichever copy ran Awake last.
    /// </summary>
    public sealed class ObjectSelection : MonoBehaviour
    {
        public static ObjectSelection Instance { get; private set; }
        public GameObject SelectedObject { get; private set; }
        public string StatusText { get; private set; } = "Kein Objekt ausgewählt";

        private GameObject _selectionGlow;
        private Material _glowMaterial;
        private readonly List<Material[]> _originalMaterials = new List<Material[]>();
        private float _nextStatusTime;

        private void Awake()
        {
            Instance = this;
        }

        private void Update()
        {
            if (BuilderMode.Instance == null || !BuilderMode.Instance.IsActive) return;

            var input = EditorInput.Instance;
            // Without EditorInput the select tool is assumed, so clicks still select. Delete and
            // clear work under any tool.
            bool selectTool = input == null || input.CurrentTool == EditorTool.Select;
            if (selectTool && Input.GetMouseButtonDown(0) && !EditorWindow.IsMouseOverEditorGui)
                TrySelectObjectUnderMouse();

            if (Input.GetKeyDown(KeyCode.Delete) && SelectedObject != null)
                DeleteSelected();

            if (EditorInput.IsClearSelectionPressed() && SelectedObject != null)
                ClearSelection();

            // The glow is also synced in LateUpdate to follow moves made later in the frame.
            UpdateGlowTransform();
        }

        private void TrySelectObjectUnderMouse()
        {
            var cam = BuilderMode.Instance != null ? BuilderMode.Instance.EditorCamera : Camera.main;
            if (cam == null)
            {
                SetStatus("Keine Editor-Kamera gefunden.");
                return;
            }

            Ray ray = BuilderMode.Instance != null ? BuilderMode.Instance.GetEditorRay() : cam.ScreenPointToRay(Input.mousePosition);

            // The ray reaches 500 units, hits all layers and ignores triggers.
            if (!Physics.Raycast(ray, out RaycastHit hit, 500f, ~0, QueryTriggerInteraction.Ignore))
            {
                ClearSelection();
                SetStatus("Nichts getroffen.");
                return;
            }

            var rawHit = hit.collider != null ? hit.collider.gameObject : hit.transform.gameObject;
            // Hitting the glow clone leaves the current selection unchanged.
            if (rawHit != null && rawHit.name.StartsWith("ValheimAxiom_SelectGlow_")) return;

            var candidate = ResolveValheimObject(rawHit);
            if (candidate == null)
            {
                ClearSelection();
                SetStatus("Treffer konnte keinem Objekt zugeordnet werden.");
                return;
            }

            SelectedObject = candidate;
            RebuildSelectionGlow();
            SetStatus("Ausgewählt: " + GetDisplayName(candidate));
        }

        /// <summary>
        /// The component names are tried in order, taking the nearest parent that has one, so a
        /// Piece outranks a bare ZNetView. If none match, the raw hit is used. Objects named
        /// ValheimAxiom_ never resolve.
        /// </summary>
        private static GameObject ResolveValheimObject(GameObject hitObject)
        {
            if (hitObject == null) return null;
            if (hitObject.name.StartsWith("ValheimAxiom_")) return null;

            string[] componentNames =
            {
                "Piece", "WearNTear", "TreeBase", "MineRock", "Destructible", "Pickable", "ItemDrop", "ZNetView"
            };

            foreach (var name in componentNames)
            {
                var type = AccessTools.TypeByName(name);
                if (type == null) continue;

                Component c = hitObject.GetComponentInParent(type);
                if (c != null && c.gameObject != null && !c.gameObject.name.StartsWith("ValheimAxiom_"))
                    return c.gameObject;
            }

            return hitObject;
        }

        public void ClearSelection()
        {
            SelectedObject = null;
            DestroySelectionGlow();
            SetStatus("Auswahl aufgehoben.");
        }

        public void DeleteSelected()
        {
            if (SelectedObject == null) return;
            string name = GetDisplayName(SelectedObject);
            try
            {
                // The selection and glow are cleared before the target is destroyed. Destroy takes
                // effect at the end of the frame.
                GameObject target = SelectedObject;
                SelectedObject = null;
                DestroySelectionGlow();
                UnityEngine.Object.Destroy(target);
                SetStatus("Gelöscht: " + name);
            }
            catch (Exception ex)
            {
                SetStatus("Löschen fehlgeschlagen: " + ex.Message);
            }
        }

        public void Nudge(Vector3 delta)
        {
            if (SelectedObject == null) return;
            SelectedObject.transform.position += delta;
            TouchNetworkTransform(SelectedObject);
            SetStatus("Verschoben: " + GetDisplayName(SelectedObject));
        }

        public void RotateY(float degrees)
        {
            if (SelectedObject == null) return;
            SelectedObject.transform.Rotate(Vector3.up, degrees, Space.World);
            TouchNetworkTransform(SelectedObject);
            SetStatus("Gedreht: " + degrees.ToString("0") + "°");
        }

        public void ScaleUniform(float factor)
        {
            if (SelectedObject == null) return;
            // This multiplies the current scale: 1.1 twice gives 1.21. A factor of 0 sets the
            // scale to zero, and no later factor can restore it.
            SelectedObject.transform.localScale *= factor;
            SetStatus("Skaliert: x" + factor.ToString("0.00"));
        }

        public string GetSelectedName() => SelectedObject == null ? "-" : GetDisplayName(SelectedObject);
        public Vector3 GetSelectedPosition() => SelectedObject == null ? Vector3.zero : SelectedObject.transform.position;
        public Vector3 GetSelectedRotationEuler() => SelectedObject == null ? Vector3.zero : SelectedObject.transform.rotation.eulerAngles;
        public Vector3 GetSelectedScale() => SelectedObject == null ? Vector3.one : SelectedObject.transform.localScale;

        private static string GetDisplayName(GameObject obj)
        {
            if (obj == null) return "-";
            string n = obj.name ?? "Objekt";
            // "Stump(Clone)" becomes "Stump". The cut is at the first match, ignoring case.
            int idx = n.IndexOf("(Clone)", StringComparison.OrdinalIgnoreCase);
            if (idx >= 0) n = n.Substring(0, idx).Trim();
            return n;
        }

        private void SetStatus(string text)
        {
            StatusText = text;
            // A message holds for 4 s of real time. After that LateUpdate shows the selection line
            // again.
            _nextStatusTime = Time.realtimeSinceStartup + 4f;
        }

        private void LateUpdate()
        {
            if (BuilderMode.Instance == null || !BuilderMode.Instance.IsActive) return;
            // With nothing selected, the last message stays.
            if (Time.realtimeSinceStartup > _nextStatusTime && SelectedObject != null)
                StatusText = "Ausgewählt: " + GetDisplayName(SelectedObject);
            UpdateGlowTransform();
        }

        private void RebuildSelectionGlow()
        {
            DestroySelectionGlow();
            if (SelectedObject == null) return;

            try
            {
                // The clone has no parent, so copying lossyScale into localScale makes it match
                // the source in world size.
                _selectionGlow = UnityEngine.Object.Instantiate(SelectedObject, SelectedObject.transform.position, SelectedObject.transform.rotation);
                _selectionGlow.name = "ValheimAxiom_SelectGlow_" + GetDisplayName(SelectedObject);
                _selectionGlow.transform.localScale = SelectedObject.transform.lossyScale;
                // Colliders are disabled so the clone blocks neither raycasts nor physics.
                // Component Destroy is deferred, so the cloned components have already run Awake.
                MakeGlowSafe(_selectionGlow);
                ApplyGlowMaterial(_selectionGlow);
            }
            catch (Exception ex)
            {
                DestroySelectionGlow();
                SetStatus("Auswahl-Glow fehlgeschlagen: " + ex.Message);
            }
        }

        private void UpdateGlowTransform()
        {
            if (SelectedObject == null || _selectionGlow == null) return;
            _selectionGlow.transform.position = SelectedObject.transform.position;
            _selectionGlow.transform.rotation = SelectedObject.transform.rotation;
            _selectionGlow.transform.localScale = SelectedObject.transform.lossyScale;
        }

        private void DestroySelectionGlow()
        {
            if (_selectionGlow != null)
                UnityEngine.Object.Destroy(_selectionGlow);
            _selectionGlow = null;
            _originalMaterials.Clear();
        }

        private void MakeGlowSafe(GameObject go)
        {
            foreach (var col in go.GetComponentsInChildren<Collider>(true))
                if (col != null) col.enabled = false;
            foreach (var rb in go.GetComponentsInChildren<Rigidbody>(true))
                if (rb != null) rb.isKinematic = true;

            string[] removeComponents = { "ZNetView", "WearNTear", "Piece", "Container", "CraftingStation", "ItemDrop", "Destructible" };
            foreach (var name in removeComponents)
            {
                var type = AccessTools.TypeByName(name);
                if (type == null) continue;
                foreach (Component c in go.GetComponentsInChildren(type, true))
                    if (c != null) UnityEngine.Object.Destroy(c);
            }
        }

        private void ApplyGlowMaterial(GameObject go)
        {
            EnsureGlowMaterial();
            if (_glowMaterial == null || go == null) return;

            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) continue;
                // Every material slot gets the one glow material, keeping the slot count.
                // Renderers are switched on even if they were hidden on the source.
                var materials = new Material[r.sharedMaterials.Length];
                for (int i = 0; i < materials.Length; i++) materials[i] = _glowMaterial;
                r.sharedMaterials = materials;
                r.enabled = true;
            }
        }

        private void EnsureGlowMaterial()
        {
            if (_glowMaterial != null) return;

            // If neither shader exists, the clone keeps its original materials.
            Shader shader = Shader.Find("Standard") ?? Shader.Find("Hidden/Internal-Colored");
            if (shader == null) return;

            _glowMaterial = new Material(shader);
            _glowMaterial.name = "ValheimAxiom_SelectedBlueGlow";
            // An alpha of 0.42 makes the highlight see-through.
            _glowMaterial.color = new Color(0.05f, 0.45f, 1f, 0.42f);

            try
            {
                // Standard-Shader spezifische Properties nur setzen, wenn möglich.
                _glowMaterial.EnableKeyword("_EMISSION");
                _glowMaterial.SetColor("_EmissionColor", new Color(0f, 0.75f, 1f, 1f));
                // These set source-alpha blending, no depth writes and the transparent queue
                // (3000).
                _glowMaterial.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                _glowMaterial.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                _glowMaterial.SetInt("_ZWrite", 0);
                _glowMaterial.EnableKeyword("_ALPHABLEND_ON");
                _glowMaterial.renderQueue = 3000;
            }
            catch
            {
                // Falls ein individueller Shader genutzt wird, bleibt die Standardfarbe aktiv.
            }
        }

        private static void TouchNetworkTransform(GameObject obj)
        {
        }

        }
}
