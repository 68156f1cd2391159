/*
 * Drives an editor preview of weather and time of day, then puts the scene back as it was. It also
 * resolves icon sprites and textures for prefabs. The weather audio pass finds audio sources by
 * reflection and picks weather sounds by matching words in each object's lowercased hierarchy
 * path. It records original volumes, and particle states, in static dictionaries keyed by instance
 * ID, and RestoreEditorGlobalWeatherOverride writes those back and empties them. Fog and lighting
 * snapshots are guarded by captured flags, so only the first capture before a restore is kept.
 * Preview lookups cache results per cleaned prefab name, including null results.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimAxiom.Studio.Selection
{
    public sealed partial class StudioSelectionHover : ValheimAxiom.Core.EditorModule
    {
        /// <summary>
        /// Mutes or plays weather audio per source: clear silences and stops every match, otherwise
        /// rain-like sounds play only when rain is set and fog-like sounds only when fog is set.
        /// Non-matching weather sounds are muted but left running unless clear is set. The audio
        /// type is resolved by name and every member is touched through reflection, and any
        /// exception ends the whole pass silently.
        /// </summary>
        static void ApplyEditorGlobalWeatherOverrideOnAudio(bool clear, bool rain, bool fog)
        {
            try
            {
                Type audioSourceType = AccessTools.TypeByName("UnityEngine.AudioSource");
                if (audioSourceType == null) return;
                foreach (UnityEngine.Object audioSource in UnityEngine.Object.FindObjectsOfType(audioSourceType))
                {
                    Component component = audioSource as Component;
                    // Destroyed Unity objects compare equal to null, so stale entries from
                    // FindObjectsOfType are skipped here.
                    if (audioSource == null || component == null || component.gameObject == null) continue;
                    string lowerPath = GetObjectPathLower(component.gameObject);
                    // Paths containing the editor's own name markers are left alone, as is
                    // anything whose path does not read as weather audio.
                    if (IsStudioInternalName(lowerPath) || !LooksLikeWeatherAudio(lowerPath)) continue;
                    int id = audioSource.GetInstanceID();
                    float current = GetFloatMember(audioSource, audioSourceType, "volume", 1f);
                    // The volume is recorded only the first time an instance ID is seen, so later
                    // calls that already set it to 0 do not overwrite the real original.
                    if (!_editorWeatherAudioOriginalVolume.ContainsKey(id)) _editorWeatherAudioOriginalVolume[id] = current;
                    bool isRainAudio = LooksLikeRainObject(lowerPath) || lowerPath.Contains("thunder");
                    bool isFogAudio = LooksLikeFogObject(lowerPath);
                    bool shouldPlay = (rain && isRainAudio) || (fog && isFogAudio);
                    bool isPlaying = GetBoolMember(audioSource, audioSourceType, "isPlaying");
                    if (clear || !shouldPlay)
                    {
                        SetFloatMember(audioSource, audioSourceType, "volume", 0f);
                        if (isPlaying && clear) InvokeUnityMethod(audioSource, audioSourceType, "Stop");
                    }
                    else if (shouldPlay)
                    {
                        float original;
                        // Puts back the recorded volume; if no record exists, the current volume
                        // is used but never below 0.25.
                        SetFloatMember(audioSource, audioSourceType, "volume", _editorWeatherAudioOriginalVolume.TryGetValue(id, out original) ? original : Mathf.Max(current, 0.25f));
                        if (!isPlaying) InvokeUnityMethod(audioSource, audioSourceType, "Play");
                    }
                }
            }
            catch { }
        }
        /// <summary>
        /// Undoes every weather override recorded in the shared dictionaries and then empties them,
        /// so the next override records fresh originals. Particles and audio are restored in
        /// separate try blocks, so a failure in the particle pass does not stop volumes from being
        /// restored.
        /// </summary>
        static void RestoreEditorGlobalWeatherOverride()
        {
            try
            {
                Type particleType = AccessTools.TypeByName("UnityEngine.ParticleSystem");
                if (particleType != null)
                {
                    foreach (UnityEngine.Object particleSystem in UnityEngine.Object.FindObjectsOfType(particleType))
                    {
                        Component component = particleSystem as Component;
                        if (particleSystem == null || component == null || component.gameObject == null) continue;
                        int id = particleSystem.GetInstanceID();
                        bool originalActive;
                        if (_editorWeatherParticleOriginalActive.TryGetValue(id, out originalActive))
                        {
                            // Puts back the recorded active state only when it differs, to avoid
                            // redundant SetActive calls.
                            if (component.gameObject.activeSelf != originalActive) component.gameObject.SetActive(originalActive);
                            // Systems that were stopped are replayed with the bool argument true,
                            // but only if their object was originally active.
                            if (originalActive && _editorWeatherStoppedParticles.Contains(id)) InvokeUnityMethod(particleSystem, particleType, "Play", true);
                        }
                    }
                }
            }
            catch { }
            try
            {
                Type audioType = AccessTools.TypeByName("UnityEngine.AudioSource");
                if (audioType != null)
                {
                    foreach (UnityEngine.Object audioSource in UnityEngine.Object.FindObjectsOfType(audioType))
                    {
                        if (audioSource == null) continue;
                        float original;
                        if (_editorWeatherAudioOriginalVolume.TryGetValue(audioSource.GetInstanceID(), out original)) SetFloatMember(audioSource, audioType, "volume", original);
                    }
                }
            }
            catch { }
            // Cleared even if either restore pass threw, so stale instance IDs never carry into
            // the next override.
            _editorWeatherParticleOriginalActive.Clear();
            _editorWeatherAudioOriginalVolume.Clear();
            _editorWeatherStoppedParticles.Clear();
        }
        /// <summary>
        /// Reads a bool through a property first, then a field, public or not. The member type must
        /// be exactly bool; otherwise, or on any exception, the result is false.
        /// </summary>
        static bool GetBoolMember(object target, Type type, string name)
        {
            try
            {
                PropertyInfo pi = type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (pi != null && pi.PropertyType == typeof(bool)) return (bool)pi.GetValue(target, null);
                FieldInfo fi = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (fi != null && fi.FieldType == typeof(bool)) return (bool)fi.GetValue(target);
            }
            catch { }
            return false;
        }
        /// <summary>
        /// Same lookup order as GetBoolMember, but for float members, and it returns fallback when
        /// nothing matches or reading fails.
        /// </summary>
        static float GetFloatMember(object target, Type type, string name, float fallback)
        {
            try
            {
                PropertyInfo pi = type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (pi != null && pi.PropertyType == typeof(float)) return (float)pi.GetValue(target, null);
                FieldInfo fi = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (fi != null && fi.FieldType == typeof(float)) return (float)fi.GetValue(target);
            }
            catch { }
            return fallback;
        }
        /// <summary>
        /// Writes through a writable float property if there is one, otherwise through a float
        /// field. A member that is missing or of the wrong type is ignored.
        /// </summary>
        static void SetFloatMember(object target, Type type, string name, float value)
        {
            try
            {
                PropertyInfo pi = type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (pi != null && pi.PropertyType == typeof(float) && pi.CanWrite) { pi.SetValue(target, value, null); return; }
                FieldInfo fi = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (fi != null && fi.FieldType == typeof(float)) fi.SetValue(target, value);
            }
            catch { }
        }
        /// <summary>
        /// Calls only a parameterless overload; if none is found, nothing happens.
        /// </summary>
        static void InvokeUnityMethod(object target, Type type, string methodName)
        {
            try { MethodInfo mi = type.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null); if (mi != null) mi.Invoke(target, null); }
            catch { }
        }
        /// <summary>
        /// Tries an overload taking a single bool first. If it is missing or throws, the
        /// parameterless overload is called instead, so a method that throws may end up called
        /// twice.
        /// </summary>
        static void InvokeUnityMethod(object target, Type type, string methodName, bool boolArgument)
        {
            try { MethodInfo mi = type.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(bool) }, null); if (mi != null) { mi.Invoke(target, new object[] { boolArgument }); return; } }
            catch { }
            InvokeUnityMethod(target, type, methodName);
        }
        /// <summary>
        /// Every test is a substring check on the full lowercased path, so a match in any
        /// ancestor's name counts too. For example, a child named source under a parent named
        /// rain_fx matches through "rain".
        /// </summary>
        static bool LooksLikeWeatherObject(string lowerPath)
        {
            return LooksLikeRainObject(lowerPath) || LooksLikeFogObject(lowerPath) || lowerPath.Contains("snow") || lowerPath.Contains("storm") || lowerPath.Contains("ashrain");
        }
        /// <summary>
        /// Widens the weather test with sound-specific words such as thunder and named rain
        /// ambience.
        /// </summary>
        static bool LooksLikeWeatherAudio(string lowerPath)
        {
            return LooksLikeWeatherObject(lowerPath) || lowerPath.Contains("thunder") || lowerPath.Contains("ambient_rain") || lowerPath.Contains("sfx_rain");
        }
        static bool LooksLikeRainObject(string lowerPath)
        {
            return lowerPath.Contains("rain") || lowerPath.Contains("storm") || lowerPath.Contains("thunder") || lowerPath.Contains("sleet");
        }
        static bool LooksLikeFogObject(string lowerPath)
        {
            return lowerPath.Contains("fog") || lowerPath.Contains("mist") || lowerPath.Contains("myst") || lowerPath.Contains("misty");
        }
        /// <summary>
        /// Paths carrying either marker are excluded from the audio pass.
        /// </summary>
        static bool IsStudioInternalName(string lowerPath)
        {
            return lowerPath.Contains("valheimstudio_") || lowerPath.Contains("axiom");
        }
        /// <summary>
        /// Builds "parent/child" from the object upward, prepending each name. The guard caps the
        /// walk at 12 names, so deeper hierarchies keep only the object and its 11 nearest
        /// ancestors. For a Rain object under Root the result is "root/rain". If anything throws,
        /// only the object's own lowercased name is returned.
        /// </summary>
        static string GetObjectPathLower(GameObject go)
        {
            if (go == null) return string.Empty; try { System.Text.StringBuilder sb = new System.Text.StringBuilder(128); Transform current = go.transform; int guard = 0; while (current != null && guard++ < 12) { if (sb.Length > 0) sb.Insert(0, "/"); sb.Insert(0, current.name ?? string.Empty); current = current.parent; } return sb.ToString().ToLowerInvariant(); }
            catch { return (go.name ?? string.Empty).ToLowerInvariant(); }
        }
        /// <summary>
        /// Takes the fog snapshot only while the flag is unset, so repeated calls keep the state
        /// from before the first preview.
        /// </summary>
        static void CaptureEditorWeatherState()
        {
            if (_editorWeatherVisualStateCaptured) return; _editorWeatherOriginalFog = RenderSettings.fog; _editorWeatherOriginalFogColor = RenderSettings.fogColor; _editorWeatherOriginalFogMode = RenderSettings.fogMode; _editorWeatherOriginalFogDensity = RenderSettings.fogDensity; _editorWeatherVisualStateCaptured = true;
        }
        /// <summary>
        /// Writes the fog snapshot back and clears the flag even if a write threw, so the next
        /// capture takes a new snapshot.
        /// </summary>
        static void RestoreEditorWeatherPreview()
        {
            if (!_editorWeatherVisualStateCaptured) return; try { RenderSettings.fog = _editorWeatherOriginalFog; RenderSettings.fogColor = _editorWeatherOriginalFogColor; RenderSettings.fogMode = _editorWeatherOriginalFogMode; RenderSettings.fogDensity = _editorWeatherOriginalFogDensity; }
            catch { }
            _editorWeatherVisualStateCaptured = false;
        }
        /// <summary>
        /// Maps a day fraction to ambient colours and a sun pose, taking a lighting snapshot first
        /// so it can be restored. Values outside 0..1 wrap.
        /// </summary>
        static void ApplyEditorTimeLightingPreview(float dayFraction)
        {
            try
            {
                // phase is a sine that is -1 at 0, 0 at 0.25 and 1 at 0.5, and day rescales it to
                // 0..1. At 0.5, phase 1 gives day 1; at 0.25, phase 0 gives day 0.5.
                CaptureEditorTimeLightingState(); float phase = Mathf.Sin((Mathf.Repeat(dayFraction, 1f) - 0.25f) * Mathf.PI * 2f); float day = Mathf.Clamp01(phase * 0.5f + 0.5f);
                Color dayColor = new Color(0.72f, 0.78f, 0.86f, 1f); Color nightColor = new Color(0.045f, 0.06f, 0.105f, 1f); Color twilightColor = new Color(0.36f, 0.25f, 0.2f, 1f);
                // twilight peaks at 1 where phase is 0 and falls to 0 once |phase| reaches one
                // third. At 0.25 it is 1, so the ambient colour moves 45% toward the warm twilight
                // colour.
                float twilight = Mathf.Clamp01(1f - Mathf.Abs(phase) * 3f); Color ambient = Color.Lerp(Color.Lerp(nightColor, dayColor, day), twilightColor, twilight * 0.45f);
                // The sky is brightened by 1.18 and the ground darkened by 0.62 relative to the
                // base ambient colour.
                RenderSettings.ambientLight = ambient; RenderSettings.ambientSkyColor = ambient * 1.18f; RenderSettings.ambientEquatorColor = ambient; RenderSettings.ambientGroundColor = ambient * 0.62f;
                // Uses the scene's assigned sun, or else the brightest directional light, which is
                // then assigned as the sun.
                Light sun = RenderSettings.sun != null ? RenderSettings.sun : FindMainDirectionalLight();
                if (sun != null)
                {
                    // At fraction 0.5, yaw is 90 and pitch 74; at 0 the sun sits at yaw -90 and
                    // pitch 8. Intensity runs from 0.05 to 1.15 with day.
                    RenderSettings.sun = sun; float yaw = Mathf.Repeat(dayFraction, 1f) * 360f - 90f; float pitch = Mathf.Lerp(8f, 74f, day); sun.transform.rotation = Quaternion.Euler(pitch, yaw, 0f);
                    // Near twilight the sun colour is pulled toward orange, by up to 55% when
                    // twilight is 1.
                    sun.intensity = Mathf.Lerp(0.05f, 1.15f, day); sun.color = Color.Lerp(new Color(0.23f, 0.33f, 0.58f, 1f), new Color(1f, 0.93f, 0.82f, 1f), day); if (twilight > 0.01f) sun.color = Color.Lerp(sun.color, new Color(1f, 0.48f, 0.24f, 1f), twilight * 0.55f);
                }
            }
            catch { }
        }
        /// <summary>
        /// Snapshots ambient colours and the sun's rotation, colour and intensity once per preview
        /// session. The sun is picked the same way ApplyEditorTimeLightingPreview picks it, so both
        /// touch the same light.
        /// </summary>
        static void CaptureEditorTimeLightingState()
        {
            if (_editorTimeVisualStateCaptured) return; _editorTimeOriginalAmbientLight = RenderSettings.ambientLight; _editorTimeOriginalAmbientEquatorColor = RenderSettings.ambientEquatorColor; _editorTimeOriginalAmbientSkyColor = RenderSettings.ambientSkyColor; _editorTimeOriginalAmbientGroundColor = RenderSettings.ambientGroundColor; _editorTimeOriginalSun = RenderSettings.sun != null ? RenderSettings.sun : FindMainDirectionalLight();
            if (_editorTimeOriginalSun != null) { _editorTimeOriginalSunRotation = _editorTimeOriginalSun.transform.rotation; _editorTimeOriginalSunColor = _editorTimeOriginalSun.color; _editorTimeOriginalSunIntensity = _editorTimeOriginalSun.intensity; } _editorTimeVisualStateCaptured = true;
        }
        /// <summary>
        /// Writes the lighting snapshot back, including the sun assignment, then clears the flag so
        /// a later preview takes a new snapshot.
        /// </summary>
        static void RestoreEditorTimeLightingPreview()
        {
            if (!_editorTimeVisualStateCaptured) return; try { RenderSettings.ambientLight = _editorTimeOriginalAmbientLight; RenderSettings.ambientEquatorColor = _editorTimeOriginalAmbientEquatorColor; RenderSettings.ambientSkyColor = _editorTimeOriginalAmbientSkyColor; RenderSettings.ambientGroundColor = _editorTimeOriginalAmbientGroundColor; if (_editorTimeOriginalSun != null) { RenderSettings.sun = _editorTimeOriginalSun; _editorTimeOriginalSun.transform.rotation = _editorTimeOriginalSunRotation; _editorTimeOriginalSun.color = _editorTimeOriginalSunColor; _editorTimeOriginalSun.intensity = _editorTimeOriginalSunIntensity; } }
            catch { }
            _editorTimeVisualStateCaptured = false;
        }
        /// <summary>
        /// Picks the directional light with the highest intensity. The start value of -1 lets a
        /// zero-intensity light still win, and on a tie the first one found is kept. Returns null
        /// if none exists or the search throws.
        /// </summary>
        static Light FindMainDirectionalLight()
        {
            try { Light[] lights = UnityEngine.Object.FindObjectsOfType<Light>(); if (lights == null) return null; Light best = null; float bestIntensity = -1f; for (int i = 0; i < lights.Length; i++) { Light light = lights[i]; if (light == null || light.type != LightType.Directional) continue; if (light.intensity > bestIntensity) { bestIntensity = light.intensity; best = light; } } return best; }
            catch { return null; }
        }
        /// <summary>
        /// Invokes the first method named name, instance or static, whose parameter count matches
        /// and whose every argument converts. Reflection does not fix the order of GetMethods, so
        /// when several overloads fit, which one runs is not fixed. Static methods receive a null
        /// target. Exceptions, including ones thrown by the invoked method, are swallowed.
        /// </summary>
        static void InvokeEnvMethodCompatible(Type type, object instance, string name, params object[] args)
        {
            if (type == null || string.IsNullOrEmpty(name)) return; try
            {
                MethodInfo[] methods = type.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (methods == null) return; int argCount = args != null ? args.Length : 0;
                for (int mi = 0; mi < methods.Length; mi++)
                {
                    MethodInfo method = methods[mi]; if (method == null || method.Name != name) continue; ParameterInfo[] parameters = method.GetParameters(); if ((parameters != null ? parameters.Length : 0) != argCount) continue;
                    object[] invokeArgs = new object[argCount]; bool ok = true;
                    for (int i = 0; i < argCount; i++) { Type parameterType = parameters[i].ParameterType; object converted; if (!TryConvertReflectionArg(args[i], parameterType, out converted)) { ok = false; break; } invokeArgs[i] = converted; }
                    if (ok) { method.Invoke(method.IsStatic ? null : instance, invokeArgs); return; }
                }
            }
            catch { }
        }
        /// <summary>
        /// A null value passes only for reference-type targets. Directly assignable values pass
        /// unchanged. Otherwise only float, double, int, long and bool targets are converted
        /// through Convert; for example, int 3 for a float parameter becomes 3f, and int 1 for bool
        /// becomes true.
        /// </summary>
        static bool TryConvertReflectionArg(object value, Type targetType, out object converted)
        {
            converted = null; if (targetType == null) return false; if (value == null) { converted = null; return !targetType.IsValueType; }
            Type sourceType = value.GetType(); if (targetType.IsAssignableFrom(sourceType)) { converted = value; return true; }
            try
            {
                if (targetType == typeof(float)) { converted = Convert.ToSingle(value); return true; }
                if (targetType == typeof(double)) { converted = Convert.ToDouble(value); return true; }
                if (targetType == typeof(int)) { converted = Convert.ToInt32(value); return true; }
                if (targetType == typeof(long)) { converted = Convert.ToInt64(value); return true; }
                if (targetType == typeof(bool)) { converted = Convert.ToBoolean(value); return true; }
            }
            catch { }
            return false;
        }
        /// <summary>
        /// Tries static fields named instance, m_instance and s_instance in that order and returns
        /// the first that is not null. Failing that, it searches the scene for an object of the
        /// type.
        /// </summary>
        static object GetStaticInstance(Type type)
        {
            if (type == null) return null; string[] names = new[] { "instance", "m_instance", "s_instance" };
            for (int n = 0; n < names.Length; n++) { FieldInfo field = type.GetField(names[n], BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic); if (field == null) continue; object value = field.GetValue(null); if (value != null) return value; }
            return UnityEngine.Object.FindObjectOfType(type);
        }
        /// <summary>
        /// Converts the float to the field's type: double by widening, int and long by rounding, so
        /// 3.6 becomes 4. Any other type gets the float itself, and a failed assignment is ignored.
        /// Static fields are written without an instance.
        /// </summary>
        static void SetFloatFieldIfExists(Type type, object instance, string name, float value)
        {
            FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic); if (field == null) return; try { object converted = value; if (field.FieldType == typeof(double)) converted = (double)value; else if (field.FieldType == typeof(int)) converted = Mathf.RoundToInt(value); else if (field.FieldType == typeof(long)) converted = (long)Mathf.RoundToInt(value); if (field.IsStatic) field.SetValue(null, converted); else field.SetValue(instance, converted); } catch { }
        }
        /// <summary>
        /// An int field receives 1 or 0 in place of the bool.
        /// </summary>
        static void SetBoolFieldIfExists(Type type, object instance, string name, bool value)
        {
            FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic); if (field == null) return; try { object converted = value; if (field.FieldType == typeof(int)) converted = value ? 1 : 0; if (field.IsStatic) field.SetValue(null, converted); else field.SetValue(instance, converted); } catch { }
        }
        /// <summary>
        /// Wraps the fraction and converts it to rounded minutes. For example, 0.75 gives 1080
        /// minutes, shown as 18:00. A fraction that rounds up to 1440 minutes wraps to 00:00
        /// through the modulo. The prefix depends on enabled.
        /// </summary>
        static string FormatEditorTimeLabel(float fraction, bool enabled)
        {
            int minutes = Mathf.RoundToInt(Mathf.Repeat(fraction, 1f) * 24f * 60f); int hour = (minutes / 60) % 24; int minute = minutes % 60; return (enabled ? "AN " : "AUS ") + hour.ToString("00") + ":" + minute.ToString("00");
        }
        /// <summary>
        /// Looks up the icon under the cleaned name and then under a normalized variant, caching
        /// the result under the cleaned name. A null result is cached too, so a miss is not
        /// retried.
        /// </summary>
        public static Sprite GetPrefabPreviewSprite(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName)) return null;
            string key = CleanCloneName(prefabName);
            if (string.IsNullOrEmpty(key)) return null;
            Sprite cached;
            if (_prefabPreviewSpriteCache.TryGetValue(key, out cached)) return cached;
            Sprite sprite = ResolvePrefabIconSprite(key);
            if (sprite == null)
            {
                string normalized = NormalizePreviewPrefabName(key);
                sprite = ResolvePrefabIconSprite(normalized);
            }
            _prefabPreviewSpriteCache[key] = sprite;
            return sprite;
        }
        public static Sprite GetNaturePreviewSprite(string prefabName)
        {
            // Resolves once per cleaned name and caches the sprite, or null, for later calls.
            if (string.IsNullOrEmpty(prefabName)) return null; string key = CleanCloneName(prefabName); if (string.IsNullOrEmpty(key)) return null; Sprite cached; if (_naturePreviewSpriteCache.TryGetValue(key, out cached)) return cached; Sprite sprite = ResolveNatureIconSprite(key); _naturePreviewSpriteCache[key] = sprite; return sprite;
        }
        public static Texture2D GetOrCreateNaturePreviewTexture(string prefabName)
        {
            // Returns null, and caches null, when the prefab already has a usable icon sprite, so
            // callers are expected to use the sprite in that case. Null is also cached when the
            // prefab cannot be found.
            if (string.IsNullOrEmpty(prefabName)) return null; string key = CleanCloneName(prefabName); if (string.IsNullOrEmpty(key)) return null; Texture2D cached; if (_naturePreviewTextureCache.TryGetValue(key, out cached)) return cached; Sprite iconSprite = GetNaturePreviewSprite(key); if (iconSprite != null && iconSprite.texture != null) { _naturePreviewTextureCache[key] = null; return null; } GameObject prefab = ResolvePrefabByName(key); if (prefab == null) { _naturePreviewTextureCache[key] = null; return null; }
            // If rendering fails, a generated fallback texture is cached instead, so this path
            // does not return null.
            Texture2D texture = RenderNaturePreviewTexture(prefab); if (texture == null) texture = CreateFallbackPreviewTexture(key); _naturePreviewTextureCache[key] = texture; return texture;
        }
        /// <summary>
        /// Looks first for an ItemDrop icon on the prefab or its children, including inactive ones.
        /// It then reads an m_icon field from the first component whose type name is Plant,
        /// Pickable or TreeBase, ignoring case, and that has a sprite with a texture.
        /// </summary>
        static Sprite ResolveNatureIconSprite(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName)) return null; GameObject prefab = ResolvePrefabByName(prefabName); if (prefab == null) return null;
            try { ItemDrop drop = prefab.GetComponent<ItemDrop>(); if (drop == null) drop = prefab.GetComponentInChildren<ItemDrop>(true); Sprite dropSprite = TryGetItemDropIconSprite(drop); if (dropSprite != null) return dropSprite; }
            catch { }
            try { foreach (Component component in prefab.GetComponentsInChildren<Component>(true)) { if (component == null) continue; Type componentType = component.GetType(); string typeName = componentType.Name ?? string.Empty; if (!typeName.Equals("Plant", StringComparison.OrdinalIgnoreCase) && !typeName.Equals("Pickable", StringComparison.OrdinalIgnoreCase) && !typeName.Equals("TreeBase", StringComparison.OrdinalIgnoreCase)) continue; FieldInfo iconField = componentType.GetField("m_icon", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic); if (iconField == null) continue; Sprite sprite = iconField.GetValue(component) as Sprite; if (sprite != null && sprite.texture != null) return sprite; } }
            catch { }
            return null;
        }
        /// <summary>
        /// Tries a public parameterless GetIcon method, then the m_icons array on the item data,
        /// then m_icons on its m_shared object. Only sprites whose texture is not null are
        /// accepted.
        /// </summary>
        static Sprite TryGetItemDropIconSprite(ItemDrop itemDrop)
        {
            if (itemDrop == null) return null;
            try { MethodInfo getIcon = itemDrop.GetType().GetMethod("GetIcon", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null); if (getIcon != null) { Sprite sprite = getIcon.Invoke(itemDrop, null) as Sprite; if (sprite != null && sprite.texture != null) return sprite; } }
            catch { }
            try { if (itemDrop.m_itemData == null) return null; object itemData = itemDrop.m_itemData; Type itemType = itemData.GetType(); Sprite direct; if (TryGetFirstValidSprite(ReadMemberValue<Sprite[]>(itemData, itemType, "m_icons"), out direct)) return direct; object shared = ReadMemberValue<object>(itemData, itemType, "m_shared"); if (shared == null) return null; Type sharedType = shared.GetType(); Sprite fromShared; if (TryGetFirstValidSprite(ReadMemberValue<Sprite[]>(shared, sharedType, "m_icons"), out fromShared)) return fromShared; }
            catch { }
            return null;
        }
        /// <summary>
        /// Fields are tried before properties. A value that does not cast to T throws inside the
        /// try and yields default(T).
        /// </summary>
        static T ReadMemberValue<T>(object target, Type type, string memberName)
        {
            if (target == null || type == null || string.IsNullOrEmpty(memberName)) return default(T); try { FieldInfo field = type.GetField(memberName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic); if (field != null) return (T)field.GetValue(target); PropertyInfo prop = type.GetProperty(memberName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic); if (prop != null && prop.CanRead) return (T)prop.GetValue(target, null); }
            catch { }
            return default(T);
        }
        /// <summary>
        /// Skips null sprites and sprites without a texture, returning the first one left. An empty
        /// or null array gives false.
        /// </summary>
        static bool TryGetFirstValidSprite(Sprite[] icons, out Sprite sprite)
        {
            sprite = null; if (icons == null || icons.Length == 0) return false; for (int i = 0; i < icons.Length; i++) { if (icons[i] == null || icons[i].texture == null) continue; sprite = icons[i]; return true; } return false;
        }
    }
}
