/*
 * Draws a selection highlight over a GameObject by cloning each of its usable mesh and
 * skinned-mesh renderers into a slightly enlarged child that renders only with a translucent glow
 * material. Apply builds one Entry per target, keyed by instance ID in _active, holding a
 * per-target material, an empty marker root and the copies. Remove and ClearAll tear entries down
 * through DestroyEntry. Glow objects are recognised by the marker name, or by the copy prefix
 * together with DontSave, so stray ones can be found by scanning hierarchies. CleanupOrphans
 * sweeps every loaded scene object once per session, and after that pass both it and the fallback
 * scan in Remove stop running.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ValheimAxiom.UI.Studio;

namespace ValheimAxiom.Studio.Selection
{
    internal static class SelectionGlow
    {
        /// <summary>
        /// Name of the marker child placed directly under the target; the name alone identifies it,
        /// unlike copies, which also need the DontSave flag.
        /// </summary>
        private const string GlowRootName = "ValheimStudio_SelectionGlow";
        /// <summary>
        /// Prefix for renderer copies; IsGlowCopyObject requires this prefix together with
        /// HideFlags.DontSave, so ordinary objects whose names merely start with it are not treated
        /// as glow copies.
        /// </summary>
        private const string GlowCopyPrefix = "glow_";

        private static readonly Color OverlayColor = StudioPalette.SelectionOverlay;
        private static readonly Color EmissionColor = StudioPalette.SelectionEmission;

        private static Material _sharedGlowMaterial;
        /// <summary>
        /// Live glow entries keyed by the target's GetInstanceID; an entry is stored only once at
        /// least one renderer copy was built for it.
        /// </summary>
        private static readonly Dictionary<int, Entry> _active = new Dictionary<int, Entry>(128);
        /// <summary>
        /// Set after the first complete CleanupOrphans pass; from then on CleanupOrphans returns at
        /// once and Remove no longer scans the hierarchy of targets without an entry.
        /// </summary>
        private static bool _legacyOrphansCleaned;

        /// <summary>
        /// Uses the palette's default selection overlay and emission colours.
        /// </summary>
        public static void Apply(GameObject go)
        {
            Apply(go, OverlayColor, EmissionColor);
        }

        public static void Apply(GameObject go, Color overlayColor, Color emissionColor)
        {
            // Inactive targets get no glow, since their renderers would fail IsRendererUsable
            // anyway.
            if (go == null || !go.activeInHierarchy)
            {
                return;
            }

            // Only the overlay colour is keyed, so a repeat call that changes just emissionColor
            // leaves the existing material as it is.
            int colorKey = MakeColorKey(overlayColor);
            int id = go.GetInstanceID();
            if (_active.TryGetValue(id, out Entry existing))
            {
                // A live entry is reused: its material is recoloured when the overlay key differs,
                // and no renderers are rebuilt.
                if (existing != null && existing.Root != null)
                {
                    if (existing.ColorKey != colorKey)
                    {
                        ConfigureGlowMaterial(existing.Material, overlayColor, emissionColor);
                        existing.ColorKey = colorKey;
                    }

                    return;
                }

                // The stored root has been destroyed outside this class, so the stale entry is
                // discarded and the glow is rebuilt from scratch.
                DestroyEntry(existing);
                _active.Remove(id);
            }

            // Strips glow objects already under the target so they are not duplicated by the
            // rebuild below.
            RemoveExistingGlowObjects(go);

            // Includes inactive children; IsRendererUsable filters those out later.
            Renderer[] sourceRenderers = go.GetComponentsInChildren<Renderer>(true);
            if (sourceRenderers == null || sourceRenderers.Length == 0)
            {
                return;
            }

            // One material per target, owned by the entry and destroyed with it; null when neither
            // a shader nor a source material can be found, which leaves the target without glow.
            Material glowMaterial = CreateGlowMaterial(sourceRenderers, overlayColor, emissionColor);
            if (glowMaterial == null)
            {
                return;
            }

            Entry entry = new Entry();
            entry.Material = glowMaterial;
            entry.ColorKey = colorKey;
            // The root is only a marker; the copies are parented to their source renderers, not to
            // it, so DestroyEntry has to destroy each copy itself.
            entry.Root = new GameObject(GlowRootName);
            entry.Root.hideFlags = HideFlags.DontSave;

            entry.Root.transform.SetParent(go.transform, false);
            entry.Root.transform.localPosition = Vector3.zero;
            entry.Root.transform.localRotation = Quaternion.identity;
            entry.Root.transform.localScale = Vector3.one;

            for (int i = 0; i < sourceRenderers.Length; i++)
            {
                Renderer sourceRenderer = sourceRenderers[i];
                // Skips disabled, inactive, soft-deleted, glow and UI canvas renderers.
                if (!IsRendererUsable(sourceRenderer))
                {
                    continue;
                }

                MeshRenderer meshRenderer = sourceRenderer as MeshRenderer;
                if (meshRenderer != null)
                {
                    MeshFilter sourceFilter = meshRenderer.GetComponent<MeshFilter>();
                    // MeshRenderers without a mesh to share produce no copy.
                    if (sourceFilter == null || sourceFilter.sharedMesh == null)
                    {
                        continue;
                    }

                    GameObject copy = new GameObject(GlowCopyPrefix + sourceRenderer.name);
                    copy.hideFlags = HideFlags.DontSave;
                    copy.layer = sourceRenderer.gameObject.layer;
                    // Parenting to the source transform makes the copy follow it without any
                    // per-frame update.
                    copy.transform.SetParent(sourceRenderer.transform, false);
                    copy.transform.localPosition = Vector3.zero;
                    copy.transform.localRotation = Quaternion.identity;
                    // Enlarging by 0.6% puts the shell just outside the original surface so the
                    // overlay does not compete with it for depth; a 2-unit-wide mesh becomes 2.012
                    // units wide.
                    copy.transform.localScale = Vector3.one * 1.006f;

                    MeshFilter copyFilter = copy.AddComponent<MeshFilter>();
                    copyFilter.sharedMesh = sourceFilter.sharedMesh;

                    MeshRenderer copyRenderer = copy.AddComponent<MeshRenderer>();
                    CopyRendererSettings(sourceRenderer, copyRenderer);
                    // Every submesh slot gets the glow material, so all parts of a multi-material
                    // mesh are covered.
                    copyRenderer.sharedMaterials = BuildMaterialArray(sourceRenderer.sharedMaterials, glowMaterial);
                    entry.Copies.Add(copy);
                    continue;
                }

                SkinnedMeshRenderer skinned = sourceRenderer as SkinnedMeshRenderer;
                if (skinned != null && skinned.sharedMesh != null)
                {
                    GameObject copy = new GameObject(GlowCopyPrefix + sourceRenderer.name);
                    copy.hideFlags = HideFlags.DontSave;
                    copy.layer = sourceRenderer.gameObject.layer;
                    copy.transform.SetParent(sourceRenderer.transform, false);
                    copy.transform.localPosition = Vector3.zero;
                    copy.transform.localRotation = Quaternion.identity;
                    copy.transform.localScale = Vector3.one * 1.006f;

                    SkinnedMeshRenderer copyRenderer = copy.AddComponent<SkinnedMeshRenderer>();
                    // Sharing the source's bones and root bone lets the copy deform with the same
                    // animation as the original.
                    copyRenderer.sharedMesh = skinned.sharedMesh;
                    copyRenderer.rootBone = skinned.rootBone;
                    copyRenderer.bones = skinned.bones;
                    CopyRendererSettings(sourceRenderer, copyRenderer);
                    copyRenderer.sharedMaterials = BuildMaterialArray(sourceRenderer.sharedMaterials, glowMaterial);
                    entry.Copies.Add(copy);
                }
            }

            // Nothing usable was copied; the root and material are destroyed and no entry is
            // stored, so a later Apply tries again.
            if (entry.Copies.Count == 0)
            {
                DestroyEntry(entry);
                return;
            }

            _active[id] = entry;
        }

        public static void Remove(GameObject go)
        {
            if (go == null)
            {
                return;
            }

            int id = go.GetInstanceID();
            // Tracked targets are torn down through their entry alone; their hierarchy is not
            // scanned.
            if (_active.TryGetValue(id, out Entry entry))
            {
                _active.Remove(id);
                DestroyEntry(entry);
                return;
            }

            // Untracked targets are scanned for leftover glow objects only until the first full
            // orphan sweep has finished.
            if (!_legacyOrphansCleaned)
            {
                RemoveExistingGlowObjects(go);
            }
        }

        public static void ClearAll()
        {
            try
            {
                // The try guards only the loop over entries; the dictionary is cleared afterwards
                // whether or not the loop completed.
                foreach (Entry entry in _active.Values)
                {
                    DestroyEntry(entry);
                }
            }
            catch
            {
                // ignored
            }

            _active.Clear();
            // Sweeps scene objects only while the one-time sweep has not yet completed, because
            // CleanupOrphans returns early afterwards.
            CleanupOrphansThrottled();
        }

        /// <summary>
        /// Calls CleanupOrphans directly; calls after the first complete sweep return immediately.
        /// </summary>
        public static void CleanupOrphansThrottled()
        {
            CleanupOrphans();
        }

        public static void CleanupOrphans()
        {
            if (_legacyOrphansCleaned)
            {
                return;
            }

            try
            {
                // Instance IDs of the roots and copies of live entries, which the sweep must leave
                // in place.
                HashSet<int> alive = new HashSet<int>();
                foreach (Entry entry in _active.Values)
                {
                    if (entry.Root != null)
                    {
                        alive.Add(entry.Root.GetInstanceID());
                    }

                    for (int i = 0; i < entry.Copies.Count; i++)
                    {
                        if (entry.Copies[i] != null)
                        {
                            alive.Add(entry.Copies[i].GetInstanceID());
                        }
                    }
                }

                // Returns inactive objects and assets too; the scene check below drops objects
                // that are not in a loaded scene, such as prefabs.
                GameObject[] all = Resources.FindObjectsOfTypeAll<GameObject>();
                if (all == null)
                {
                    return;
                }

                for (int i = 0; i < all.Length; i++)
                {
                    GameObject candidate = all[i];
                    if (candidate == null)
                    {
                        continue;
                    }

                    if (!candidate.scene.IsValid())
                    {
                        continue;
                    }

                    if (alive.Contains(candidate.GetInstanceID()))
                    {
                        continue;
                    }

                    if (candidate.name == GlowRootName || IsGlowCopyObject(candidate))
                    {
                        DestroyGameObject(candidate);
                    }
                }

                // Reached only when the whole scan finished without an exception, so a failed scan
                // is retried on the next call.
                _legacyOrphansCleaned = true;
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Walks from the object up through its ancestors, so anything nested under a glow copy or
        /// marker root also counts as glow.
        /// </summary>
        public static bool IsGlowObject(GameObject go)
        {
            if (go == null)
            {
                return false;
            }

            Transform current = go.transform;
            // The walk covers at most 16 transforms, the object included; a glow ancestor further
            // up is not detected.
            for (int i = 0; current != null && i < 16; i++, current = current.parent)
            {
                GameObject candidate = current.gameObject;
                if (candidate == null)
                {
                    continue;
                }

                if (candidate.name == GlowRootName || IsGlowCopyObject(candidate))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool IsGlowCopyObject(GameObject go)
        {
            if (go == null || string.IsNullOrEmpty(go.name))
            {
                return false;
            }

            if (!go.name.StartsWith(GlowCopyPrefix, StringComparison.Ordinal))
            {
                return false;
            }

            // Requiring DontSave, which every copy built here carries, keeps scene objects that
            // only share the prefix from matching.
            return (go.hideFlags & HideFlags.DontSave) != 0;
        }

        private static void RemoveExistingGlowObjects(GameObject owner)
        {
            if (owner == null)
            {
                return;
            }

            try
            {
                // Includes inactive children and the owner itself, which is skipped below.
                Transform[] transforms = owner.GetComponentsInChildren<Transform>(true);
                if (transforms == null)
                {
                    return;
                }

                // GetComponentsInChildren lists parents before their children, so walking
                // backwards handles children first.
                for (int i = transforms.Length - 1; i >= 0; i--)
                {
                    Transform candidate = transforms[i];
                    if (candidate == null || candidate.gameObject == owner)
                    {
                        continue;
                    }

                    GameObject candidateObject = candidate.gameObject;
                    if (candidateObject == null)
                    {
                        continue;
                    }

                    if (candidateObject.name == GlowRootName || IsGlowCopyObject(candidateObject))
                    {
                        DestroyGameObject(candidateObject);
                    }
                }
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Destroys the copies, the marker root and the material, and nulls the references so the
        /// entry holds nothing afterwards; null entries are ignored.
        /// </summary>
        private static void DestroyEntry(Entry entry)
        {
            if (entry == null)
            {
                return;
            }

            if (entry.Copies != null)
            {
                for (int i = 0; i < entry.Copies.Count; i++)
                {
                    DestroyGameObject(entry.Copies[i]);
                }

                entry.Copies.Clear();
            }

            DestroyGameObject(entry.Root);
            entry.Root = null;

            if (entry.Material != null)
            {
                try
                {
                    UnityEngine.Object.Destroy(entry.Material);
                }
                catch
                {
                    // ignored
                }

                entry.Material = null;
            }
        }

        /// <summary>
        /// Destroy takes effect at the end of the frame, so the object is deactivated first to hide
        /// it at once; each step swallows its own exception, so the destroy still runs when
        /// deactivation throws.
        /// </summary>
        private static void DestroyGameObject(GameObject go)
        {
            if (go == null)
            {
                return;
            }

            try
            {
                go.SetActive(false);
            }
            catch
            {
                // ignored
            }

            try
            {
                UnityEngine.Object.Destroy(go);
            }
            catch
            {
                // ignored
            }
        }

        private static bool IsRendererUsable(Renderer renderer)
        {
            if (renderer == null || !renderer.enabled)
            {
                return false;
            }

            GameObject go = renderer.gameObject;

            if (StudioSelectionHover.IsSoftDeletedObject(go))
            {
                return false;
            }

            if (go == null || !go.activeInHierarchy)
            {
                return false;
            }

            // Renderers that belong to glow objects are never copied, so glow cannot stack on
            // glow.
            if (IsGlowObject(go))
            {
                return false;
            }

            // Renderers under a UI Canvas are excluded so interface elements never receive a glow
            // copy.
            if (go.GetComponentInParent<Canvas>() != null)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns one glow slot per original material, at least one: three source materials give
        /// three glow slots, while a null or empty array gives one.
        /// </summary>
        private static Material[] BuildMaterialArray(Material[] originalMaterials, Material glowMaterial)
        {
            int count = originalMaterials != null && originalMaterials.Length > 0 ? originalMaterials.Length : 1;
            Material[] mats = new Material[count];
            for (int i = 0; i < count; i++)
            {
                mats[i] = glowMaterial;
            }

            return mats;
        }

        /// <summary>
        /// Turns off shadows, light and reflection probes and dynamic occlusion on the copy so it
        /// draws as a plain overlay, then enables it.
        /// </summary>
        private static void CopyRendererSettings(Renderer source, Renderer target)
        {
            target.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            target.receiveShadows = false;
            target.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            target.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            target.allowOcclusionWhenDynamic = false;
            target.enabled = true;
        }

        private static Material CreateGlowMaterial(Renderer[] sourceRenderers, Color overlayColor, Color emissionColor)
        {
            // A built-in shader is preferred; a copy of a source material is used only when no
            // candidate shader can be found.
            Shader shader = FindUsableGlowShader();
            Material fallbackMaterial = FindFallbackMaterial(sourceRenderers);

            Material result;
            if (shader != null)
            {
                result = new Material(shader);
            }
            else if (fallbackMaterial != null)
            {
                // The clone keeps the source material's shader and properties;
                // ConfigureGlowMaterial then overrides only the properties that shader declares.
                result = new Material(fallbackMaterial);
            }
            else
            {
                return null;
            }

            result.name = "ValheimStudio_SelectionGlow_Material";
            // DontSave keeps the runtime material out of saved scenes; DestroyEntry destroys it
            // explicitly.
            result.hideFlags = HideFlags.DontSave;

            ConfigureGlowMaterial(result, overlayColor, emissionColor);

            return result;
        }

        private static Shader FindUsableGlowShader()
        {
            // Tried in order with Shader.Find; the first shader available in the build wins.
            string[] candidates = new string[]
            {
                "Hidden/Internal-Colored",
                "Unlit/Color",
                "Unlit/Transparent",
                "Unlit/Transparent Colored",
                "Sprites/Default",
                "UI/Default",
                "Legacy Shaders/Transparent/Diffuse",
                "Legacy Shaders/Particles/Additive",
                "Legacy Shaders/Particles/Alpha Blended",
                "Standard",
            };

            for (int i = 0; i < candidates.Length; i++)
            {
                Shader shader = Shader.Find(candidates[i]);
                if (shader != null)
                {
                    return shader;
                }
            }

            // When none of the names resolves, loaded shaders are scanned by name, first for
            // unlit-style ones and then for any containing "standard".
            try
            {
                Shader[] shaders = Resources.FindObjectsOfTypeAll<Shader>();
                if (shaders != null)
                {
                    for (int i = 0; i < shaders.Length; i++)
                    {
                        Shader shader = shaders[i];
                        if (shader == null || string.IsNullOrEmpty(shader.name))
                        {
                            continue;
                        }

                        string name = shader.name.ToLowerInvariant();
                        if (name.Contains("internal-colored") ||
                            name.Contains("unlit") ||
                            name.Contains("sprite") ||
                            name.Contains("ui/default"))
                        {
                            return shader;
                        }
                    }

                    for (int i = 0; i < shaders.Length; i++)
                    {
                        Shader shader = shaders[i];
                        if (shader == null || string.IsNullOrEmpty(shader.name))
                        {
                            continue;
                        }

                        string name = shader.name.ToLowerInvariant();
                        if (name.Contains("standard"))
                        {
                            return shader;
                        }
                    }
                }
            }
            catch
            {
                // ignored
            }

            return null;
        }

        /// <summary>
        /// Returns the first usable renderer's main material when it has a shader, otherwise the
        /// first material with a shader in that renderer's array.
        /// </summary>
        private static Material FindFallbackMaterial(Renderer[] sourceRenderers)
        {
            if (sourceRenderers == null)
            {
                return null;
            }

            for (int i = 0; i < sourceRenderers.Length; i++)
            {
                Renderer renderer = sourceRenderers[i];
                if (!IsRendererUsable(renderer))
                {
                    continue;
                }

                Material sharedMaterial = renderer.sharedMaterial;
                if (sharedMaterial != null && sharedMaterial.shader != null)
                {
                    return sharedMaterial;
                }

                Material[] materials = renderer.sharedMaterials;
                if (materials != null)
                {
                    for (int j = 0; j < materials.Length; j++)
                    {
                        Material material = materials[j];
                        if (material != null && material.shader != null)
                        {
                            return material;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Sets only the properties the shader declares, so one routine works across the different
        /// candidate shaders.
        /// </summary>
        private static void ConfigureGlowMaterial(Material material, Color overlayColor, Color emissionColor)
        {
            if (material == null)
            {
                return;
            }

            try
            {
                // 3100 comes after Unity's Transparent queue at 3000, so the glow draws after
                // opaque and ordinary transparent geometry.
                material.renderQueue = 3100;

                SetColorIfPresent(material, "_Color", overlayColor);
                SetColorIfPresent(material, "_BaseColor", overlayColor);
                SetColorIfPresent(material, "_TintColor", overlayColor);
                SetColorIfPresent(material, "_EmissionColor", emissionColor);

                material.EnableKeyword("_EMISSION");

                // SrcAlpha with One is additive blending: the overlay is added to what is behind
                // it, scaled by its alpha, and with ZWrite off it never hides other geometry.
                SetIntIfPresent(material, "_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                SetIntIfPresent(material, "_DstBlend", (int)UnityEngine.Rendering.BlendMode.One);
                SetIntIfPresent(material, "_ZWrite", 0);
                // Culling off draws both faces, so the enlarged shell also shows from inside.
                SetIntIfPresent(material, "_Cull", (int)UnityEngine.Rendering.CullMode.Off);

                material.DisableKeyword("_ALPHATEST_ON");
                material.EnableKeyword("_ALPHABLEND_ON");
                material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Quantises each channel to 0-255 and packs R, G, B and A from the low byte upwards; (1,
        /// 0, 0, 1) gives 255 | 255 &lt;&lt; 24, and any alpha above 127 makes the key negative,
        /// which does not matter for equality checks.
        /// </summary>
        private static int MakeColorKey(Color color)
        {
            int r = Mathf.RoundToInt(Mathf.Clamp01(color.r) * 255f);
            int g = Mathf.RoundToInt(Mathf.Clamp01(color.g) * 255f);
            int b = Mathf.RoundToInt(Mathf.Clamp01(color.b) * 255f);
            int a = Mathf.RoundToInt(Mathf.Clamp01(color.a) * 255f);
            return r | (g << 8) | (b << 16) | (a << 24);
        }

        private static void SetColorIfPresent(Material material, string property, Color color)
        {
            if (material != null && material.HasProperty(property))
            {
                material.SetColor(property, color);
            }
        }

        private static void SetIntIfPresent(Material material, string property, int value)
        {
            if (material != null && material.HasProperty(property))
            {
                material.SetInt(property, value);
            }
        }

        /// <summary>
        /// Per-target glow state: the marker root, the material it owns, the overlay colour key it
        /// was built with, and the renderer copies.
        /// </summary>
        private sealed class Entry
        {
            public GameObject Root;
            public Material Material;
            public int ColorKey;
            public readonly List<GameObject> Copies = new List<GameObject>(16);
        }
    }
}
