/*
 * Spawns a clipboard prefab into the networked world by working through a chain of reflected spawn
 * routes and falling back to local instantiation with forced network registration. It also repairs
 * the wear and health of selected build pieces and writes the result into their network data.
 * TrySpawnClipboardPrefabWithValheim is the entry point for spawning, and every route it tries
 * hands its result to TryAcceptPersistableSpawn. The two local routes reuse
 * TryRepairSpawnedNetworkViews, TryForceSpawnedObjectZdoRegistration and
 * EnsureNetworkedPasteIsAwake in a fixed order. Reflected spawn methods are looked up once and
 * kept in _zNetSceneSpawnMethod and _instantiatePrefabSpawnMethod, guarded by _spawnMembersCached.
 * RepairSelectedObjectsFully walks _selectedTargets and repairs each WearNTear once through a
 * shared instance-id set.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using ValheimAxiom.Core;

namespace ValheimAxiom.Studio.Selection
{
    public sealed partial class StudioSelectionHover : EditorModule
    {
        // ============================ SPAWN RESOLUTION ============================

        // Tries spawn strategies in order and returns the first result that is accepted as persistable:
        // 1) ZNetScene.Instantiate overloads (prefab or prefab name, with and without a bool flag).
        // 2) InstantiatePrefab.Instantiate, when that type exists in the game assembly.
        // 3) Cached best-matching spawn methods on ZNetScene / InstantiatePrefab, then a prefab hash lookup.
        // 4) Local instantiation with forced ZDO registration.
        // If all fail, spawned remains null.
        private static bool TrySpawnClipboardPrefabWithValheim(GameObject prefab, Vector3 position, Quaternion rotation, out GameObject spawned)
        {
            // The out value is cleared first so that every early return and every caught exception
            // leaves the caller with null rather than a leftover object.
            spawned = null;

            if (prefab == null)
            {
                return false;
            }

            try
            {
                // This first attempt resolves the overload on the compile-time ZNetScene type. An
                // exception from any step is swallowed so that the next strategy still runs.
                if (ZNetScene.instance != null)
                {
                    MethodInfo direct = typeof(ZNetScene).GetMethod(
                        "Instantiate",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                        null,
                        new Type[] { typeof(GameObject), typeof(Vector3), typeof(Quaternion) },
                        null);

                    // The return-type check rejects an overload that matches by parameters but
                    // does not produce a GameObject. The "as GameObject" cast still yields null
                    // for any other result.
                    if (direct != null && typeof(GameObject).IsAssignableFrom(direct.ReturnType))
                    {
                        spawned = direct.Invoke(ZNetScene.instance, new object[] { prefab, position, rotation }) as GameObject;
                        // TryAcceptPersistableSpawn takes the result by ref and can change it, so
                        // spawned is only returned after it passes that check. On rejection the
                        // loop moves on without destroying the candidate.
                        if (TryAcceptPersistableSpawn(ref spawned))
                        {
                            return true;
                        }
                    }
                }
            }
            catch
            {
                spawned = null;
            }

            try
            {
                if (ZNetScene.instance != null)
                {
                    // This block repeats the lookup on the runtime type of the live instance,
                    // which can expose members the compile-time lookup did not find. It then tries
                    // three further overload shapes.
                    Type zNetSceneType = ZNetScene.instance.GetType();
                    MethodInfo direct = zNetSceneType.GetMethod(
                        "Instantiate",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                        null,
                        new Type[] { typeof(GameObject), typeof(Vector3), typeof(Quaternion) },
                        null);

                    if (direct != null && typeof(GameObject).IsAssignableFrom(direct.ReturnType))
                    {
                        spawned = direct.Invoke(ZNetScene.instance, new object[] { prefab, position, rotation }) as GameObject;
                        if (TryAcceptPersistableSpawn(ref spawned))
                        {
                            return true;
                        }
                    }

                    MethodInfo directWithFlag = zNetSceneType.GetMethod(
                        "Instantiate",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                        null,
                        new Type[] { typeof(GameObject), typeof(Vector3), typeof(Quaternion), typeof(bool) },
                        null);

                    if (directWithFlag != null && typeof(GameObject).IsAssignableFrom(directWithFlag.ReturnType))
                    {
                        // The flagged overload is tried with true and then with false. Because
                        // each call has its own try, an exception on the true call still lets the
                        // false call run.
                        bool[] flags = new bool[] { true, false };
                        for (int i = 0; i < flags.Length; i++)
                        {
                            try
                            {
                                spawned = directWithFlag.Invoke(ZNetScene.instance, new object[] { prefab, position, rotation, flags[i] }) as GameObject;
                                if (TryAcceptPersistableSpawn(ref spawned))
                                {
                                    return true;
                                }
                            }
                            catch
                            {
                                spawned = null;
                            }
                        }
                    }

                    MethodInfo byName = zNetSceneType.GetMethod(
                        "Instantiate",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                        null,
                        new Type[] { typeof(string), typeof(Vector3), typeof(Quaternion) },
                        null);

                    if (byName != null && typeof(GameObject).IsAssignableFrom(byName.ReturnType))
                    {
                        // The by-name overloads receive the prefab name after CleanCloneName, not
                        // the raw object name.
                        string prefabName = CleanCloneName(prefab.name);
                        spawned = byName.Invoke(ZNetScene.instance, new object[] { prefabName, position, rotation }) as GameObject;

                        if (TryAcceptPersistableSpawn(ref spawned))
                        {
                            return true;
                        }
                    }

                    MethodInfo byNameWithFlag = zNetSceneType.GetMethod(
                        "Instantiate",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                        null,
                        new Type[] { typeof(string), typeof(Vector3), typeof(Quaternion), typeof(bool) },
                        null);

                    if (byNameWithFlag != null && typeof(GameObject).IsAssignableFrom(byNameWithFlag.ReturnType))
                    {
                        string prefabName = CleanCloneName(prefab.name);
                        bool[] flags = new bool[] { true, false };

                        for (int i = 0; i < flags.Length; i++)
                        {
                            try
                            {
                                spawned = byNameWithFlag.Invoke(ZNetScene.instance, new object[] { prefabName, position, rotation, flags[i] }) as GameObject;
                                if (TryAcceptPersistableSpawn(ref spawned))
                                {
                                    return true;
                                }
                            }
                            catch
                            {
                                spawned = null;
                            }
                        }
                    }
                }
            }
            catch
            {
                spawned = null;
            }

            try
            {
                // The InstantiatePrefab type is found by name in the game assembly, so this route
                // is skipped silently when the type is absent. The call is made with a null target
                // because the method is looked up as static.
                Type instantiatePrefabType = typeof(ZNetScene).Assembly.GetType("InstantiatePrefab");
                if (instantiatePrefabType != null)
                {
                    MethodInfo direct = instantiatePrefabType.GetMethod(
                        "Instantiate",
                        BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic,
                        null,
                        new Type[] { typeof(GameObject), typeof(Vector3), typeof(Quaternion) },
                        null);

                    if (direct != null && typeof(GameObject).IsAssignableFrom(direct.ReturnType))
                    {
                        spawned = direct.Invoke(null, new object[] { prefab, position, rotation }) as GameObject;
                        if (TryAcceptPersistableSpawn(ref spawned))
                        {
                            return true;
                        }
                    }
                }
            }
            catch
            {
                spawned = null;
            }

            try
            {
                // The cache is filled on the first pass only. Later calls reuse the same
                // MethodInfo fields, which may be null when no candidate was found.
                CacheClipboardSpawnMembers();

                if (ZNetScene.instance != null &&
                    _zNetSceneSpawnMethod != null)
                {
                    spawned = InvokeSpawnMethod(_zNetSceneSpawnMethod, ZNetScene.instance, prefab, position, rotation) as GameObject;
                    if (TryAcceptPersistableSpawn(ref spawned))
                    {
                        return true;
                    }
                }

                // _instantiatePrefabSpawnMethod is invoked with a null instance, so it only works
                // when the cached method is static.
                if (_instantiatePrefabSpawnMethod != null)
                {
                    spawned = InvokeSpawnMethod(_instantiatePrefabSpawnMethod, null, prefab, position, rotation) as GameObject;
                    if (TryAcceptPersistableSpawn(ref spawned))
                    {
                        return true;
                    }
                }

                // The hash lookup has its own try and returns false on failure. Any exception that
                // reaches the surrounding catch here only clears spawned.
                if (TrySpawnViaZNetSceneHashLookup(prefab, position, rotation, out spawned))
                {
                    return true;
                }
            }
            catch
            {
                spawned = null;
            }

            // Both local fallbacks run outside any try in this method, because each one catches
            // its own exceptions and destroys its own rejected clone.
            if (TrySpawnViaInactiveHolderWithZdo(prefab, position, rotation, out spawned))
            {
                return true;
            }

            if (TrySpawnViaUnityInstantiateWithZdo(prefab, position, rotation, out spawned))
            {
                return true;
            }

            return false;
        }

        // Spawns a clone under the editor staging parent, deactivates and detaches it,
        // then re-activates it and forces ZNet/ZDO registration.
        private static bool TrySpawnViaInactiveHolderWithZdo(GameObject prefab, Vector3 position, Quaternion rotation, out GameObject spawned)
        {
            // Clears the out value first, because the catch path below can leave it unassigned.
            spawned = null;
            if (prefab == null)
            {
                return false;
            }

            try
            {
                // The clone is first created under the editor staging parent and then detached, so
                // it only appears at the world root after the steps below have prepared it.
                Transform holder = GetEditorStagingInstantiateParent();
                GameObject clone = UnityEngine.Object.Instantiate<GameObject>(prefab, position, rotation, holder);
                if (clone == null)
                {
                    return false;
                }

                // Deactivating before detaching and marker removal means the clone's components
                // see these changes while the object is inactive.
                clone.SetActive(false);
                // DestroyImmediate removes the staging marker at once. A plain Destroy would defer
                // removal until the end of the frame, after the reactivation below.
                EditorStagingMarker marker = clone.GetComponent<EditorStagingMarker>();
                if (marker != null)
                {
                    UnityEngine.Object.DestroyImmediate(marker);
                }

                // Passing true keeps the world pose while the parent changes. The pose is then set
                // again explicitly to the requested values.
                clone.transform.SetParent(null, true);
                clone.transform.SetPositionAndRotation(position, rotation);

                // The search includes inactive children, so disabled network views anywhere in the
                // hierarchy are switched on before activation.
                ZNetView[] views = clone.GetComponentsInChildren<ZNetView>(true);
                if (views != null)
                {
                    for (int i = 0; i < views.Length; i++)
                    {
                        ZNetView view = views[i];
                        if (view != null && !view.enabled)
                        {
                            view.enabled = true;
                        }
                    }
                }

                // The view repair runs twice: once before activation and once after ZDO
                // registration and wake-up, so views that change state during activation are
                // handled again.
                TryRepairSpawnedNetworkViews(clone, prefab);
                clone.SetActive(true);
                TryForceSpawnedObjectZdoRegistration(clone, prefab);
                EnsureNetworkedPasteIsAwake(clone);
                TryRepairSpawnedNetworkViews(clone, prefab);

                // If the acceptance check rejects the clone it is destroyed, so only an accepted
                // clone is handed back. The catch path logs a warning and returns false.
                if (TryAcceptPersistableSpawn(ref clone))
                {
                    spawned = clone;
                    return true;
                }

                if (clone != null)
                {
                    UnityEngine.Object.Destroy(clone);
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning("[AxiomHover] Inactive-holder spawn failed for '" + prefab.name + "': " + ex.Message + ".");
            }

            spawned = null;
            return false;
        }

        /// <summary>
        /// Spawns through a ZNetScene create or spawn method using the prefab that the scene has
        /// registered under the same hashed name.
        /// </summary>
        private static bool TrySpawnViaZNetSceneHashLookup(GameObject prefab, Vector3 position, Quaternion rotation, out GameObject spawned)
        {
            spawned = null;
            if (prefab == null || ZNetScene.instance == null)
            {
                return false;
            }

            try
            {
                // An empty cleaned name would give no lookup key, so the method gives up before
                // hashing.
                string prefabName = CleanCloneName(prefab.name);
                if (string.IsNullOrEmpty(prefabName))
                {
                    return false;
                }

                // GetStableHashCodeCompat is the same helper that BuildZNetSceneRegisterArgs uses,
                // so both places derive the same integer key from the same cleaned name.
                int prefabHash = GetStableHashCodeCompat(prefabName);
                // The given prefab is the default, and the hash lookup only replaces it when it
                // returns a non-null GameObject.
                GameObject registeredPrefab = prefab;

                MethodInfo getPrefabByHash = typeof(ZNetScene).GetMethod(
                    "GetPrefab",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    null,
                    new Type[] { typeof(int) },
                    null);

                if (getPrefabByHash != null)
                {
                    object lookupResult = getPrefabByHash.Invoke(ZNetScene.instance, new object[] { prefabHash });
                    GameObject hashedPrefab = lookupResult as GameObject;
                    if (hashedPrefab != null)
                    {
                        registeredPrefab = hashedPrefab;
                    }
                }

                if (registeredPrefab == null)
                {
                    registeredPrefab = ZNetScene.instance.GetPrefab(prefabName);
                }

                if (registeredPrefab == null)
                {
                    return false;
                }

                // Reflection does not guarantee an order for GetMethods, so when several methods
                // qualify, the one tried first is not fixed. The loop stops at the first result
                // that is accepted.
                MethodInfo[] methods = typeof(ZNetScene).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                for (int i = 0; i < methods.Length; i++)
                {
                    MethodInfo method = methods[i];
                    if (method == null || !typeof(GameObject).IsAssignableFrom(method.ReturnType))
                    {
                        continue;
                    }

                    string name = method.Name ?? string.Empty;
                    // Only names containing "Create" or "Spawn" in any letter case pass, for
                    // example "CreateObject" or "SpawnObject". Names containing only "Instantiate"
                    // are skipped here, because those are covered by the earlier routes.
                    if (name.IndexOf("Create", StringComparison.OrdinalIgnoreCase) < 0 &&
                        name.IndexOf("Spawn", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        continue;
                    }

                    // Only methods whose parameters InvokeSpawnMethod can fully fill are called,
                    // so no argument is left null.
                    if (!CanInvokeSpawnMethod(method))
                    {
                        continue;
                    }

                    spawned = InvokeSpawnMethod(method, ZNetScene.instance, registeredPrefab, position, rotation) as GameObject;
                    if (TryAcceptPersistableSpawn(ref spawned))
                    {
                        return true;
                    }
                }
            }
            catch
            {
                spawned = null;
            }

            return false;
        }

        /// <summary>
        /// This is the last fallback. It makes a plain local clone, forces network registration,
        /// and keeps it either when the acceptance check passes or when its view already has a ZDO.
        /// </summary>
        private static bool TrySpawnViaUnityInstantiateWithZdo(GameObject prefab, Vector3 position, Quaternion rotation, out GameObject spawned)
        {
            spawned = null;
            if (prefab == null)
            {
                return false;
            }

            try
            {
                Transform holder = GetEditorStagingInstantiateParent();
                spawned = UnityEngine.Object.Instantiate<GameObject>(prefab, position, rotation, holder);
                if (spawned == null)
                {
                    return false;
                }

                // This route deactivates, detaches and re-poses the clone like the inactive-holder
                // route. Unlike that route, it does not remove a staging marker or enable disabled
                // views before the first repair.
                spawned.SetActive(false);
                spawned.transform.SetParent(null, true);
                spawned.transform.SetPositionAndRotation(position, rotation);
                TryRepairSpawnedNetworkViews(spawned, prefab);

                spawned.SetActive(true);
                TryForceSpawnedObjectZdoRegistration(spawned, prefab);
                EnsureNetworkedPasteIsAwake(spawned);
                TryRepairSpawnedNetworkViews(spawned, prefab);

                // When acceptance fails, the clone is still returned if a ZNetView reports a
                // non-null ZDO. The view is taken from the root first and then from the first
                // child view, including inactive children.
                if (TryAcceptPersistableSpawn(ref spawned))
                {
                    return true;
                }

                ZNetView view = spawned.GetComponent<ZNetView>();
                if (view == null)
                {
                    view = spawned.GetComponentInChildren<ZNetView>(true);
                }

                if (view != null)
                {
                    object zdo = TryInvokeNoArgs(view, "GetZDO");
                    if (zdo != null)
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning("[AxiomHover] Unity spawn fallback failed for '" + prefab.name + "': " + ex.Message + ".");
            }

            // This point is reached on rejection or on exception, and in both cases the partly
            // prepared clone is destroyed so it does not stay in the scene.
            if (spawned != null)
            {
                UnityEngine.Object.Destroy(spawned);
                spawned = null;
            }

            return false;
        }

        /// <summary>
        /// Makes every ZNetView in the spawned hierarchy enabled and active, rebuilds its ZDO when
        /// it is not valid, and offers it to ZNetScene's registration-like methods.
        /// </summary>
        private static void TryForceSpawnedObjectZdoRegistration(GameObject spawned, GameObject prefab)
        {
            if (spawned == null)
            {
                return;
            }

            ZNetView[] views = spawned.GetComponentsInChildren<ZNetView>(true);
            if (views == null || views.Length == 0)
            {
                return;
            }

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

                // IsValid can throw on a half-initialised view, so a throw is treated the same as
                // "no valid ZDO".
                bool hasValidZdo = false;
                try
                {
                    hasValidZdo = view.IsValid();
                }
                catch
                {
                    hasValidZdo = false;
                }

                if (!hasValidZdo)
                {
                    // ResetZDO is only called when it exists with no parameters. Its own
                    // exceptions are swallowed so that the remaining views are still processed.
                    MethodInfo resetZdo = FindMethodNoLog(typeof(ZNetView), "ResetZDO");
                    if (resetZdo != null && resetZdo.GetParameters().Length == 0)
                    {
                        try { resetZdo.Invoke(view, null); } catch { }
                    }
                }

                // Registration is attempted for each view, whether or not its ZDO was valid or was
                // reset.
                TryRegisterSpawnedViewWithZNetScene(view, prefab);
            }
        }

        /// <summary>
        /// Calls every ZNetScene method whose name looks like registration and whose parameters can
        /// be built from the view. It does not stop at the first match, and each failed call is
        /// ignored.
        /// </summary>
        private static void TryRegisterSpawnedViewWithZNetScene(ZNetView view, GameObject prefab)
        {
            if (view == null || ZNetScene.instance == null)
            {
                return;
            }

            try
            {
                MethodInfo[] methods = typeof(ZNetScene).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (methods == null)
                {
                    return;
                }

                for (int i = 0; i < methods.Length; i++)
                {
                    MethodInfo method = methods[i];
                    if (method == null)
                    {
                        continue;
                    }

                    string name = method.Name ?? string.Empty;
                    // The match is on substrings in any letter case, so for example
                    // "RegisterInstance", "AddObjectTo" or "AwakeInstances" would all qualify.
                    bool looksLikeRegisterMethod =
                        name.IndexOf("Register", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        name.IndexOf("AddInstance", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        name.IndexOf("AddObject", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        name.IndexOf("AwakeInstance", StringComparison.OrdinalIgnoreCase) >= 0;

                    if (!looksLikeRegisterMethod)
                    {
                        continue;
                    }

                    ParameterInfo[] parameters = method.GetParameters();
                    // Methods with no parameters or with more than three are skipped, so each call
                    // must take something that identifies the view.
                    if (parameters == null || parameters.Length == 0 || parameters.Length > 3)
                    {
                        continue;
                    }

                    // A null result means a parameter type could not be supplied or no view or
                    // GameObject parameter exists, so the method is skipped without being called.
                    object[] args = BuildZNetSceneRegisterArgs(parameters, view, prefab);
                    if (args == null)
                    {
                        continue;
                    }

                    try
                    {
                        method.Invoke(ZNetScene.instance, args);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds an argument array by matching each parameter type to a value taken from the view
        /// or the prefab. It returns null when the array cannot be completed or does not identify
        /// the view.
        /// </summary>
        private static object[] BuildZNetSceneRegisterArgs(ParameterInfo[] parameters, ZNetView view, GameObject prefab)
        {
            if (parameters == null || view == null)
            {
                return null;
            }

            // Worked examples: the parameters (GameObject, Vector3, Quaternion) give the view's
            // GameObject, position and rotation. The parameters (int, bool) give null, because
            // there is no view argument. The parameters (ZNetView, float) give null, because float
            // is not supported.
            object[] args = new object[parameters.Length];
            bool hasViewArg = false;

            for (int i = 0; i < parameters.Length; i++)
            {
                Type pType = parameters[i].ParameterType;

                // Only a ZNetView or GameObject parameter sets hasViewArg, and that flag is what
                // makes a method count as operating on this object.
                if (typeof(ZNetView).IsAssignableFrom(pType))
                {
                    args[i] = view;
                    hasViewArg = true;
                    continue;
                }

                if (typeof(GameObject).IsAssignableFrom(pType))
                {
                    args[i] = view.gameObject;
                    hasViewArg = true;
                    continue;
                }

                // String and int parameters both come from the prefab's cleaned name, or from the
                // view object's name when no prefab is given. The int is the stable hash of that
                // same name.
                if (pType == typeof(string))
                {
                    string name = prefab != null ? CleanCloneName(prefab.name) : CleanCloneName(view.gameObject.name);
                    args[i] = name;
                    continue;
                }

                if (pType == typeof(int))
                {
                    string name = prefab != null ? CleanCloneName(prefab.name) : CleanCloneName(view.gameObject.name);
                    args[i] = GetStableHashCodeCompat(name);
                    continue;
                }

                // Every bool parameter is given true, and there is no way to choose otherwise.
                if (pType == typeof(bool))
                {
                    args[i] = true;
                    continue;
                }

                if (pType == typeof(Vector3))
                {
                    args[i] = view.transform.position;
                    continue;
                }

                if (pType == typeof(Quaternion))
                {
                    args[i] = view.transform.rotation;
                    continue;
                }

                // Any other parameter type rejects the whole method, so partly filled arrays are
                // never used.
                return null;
            }

            if (!hasViewArg)
            {
                return null;
            }

            return args;
        }

        /// <summary>
        /// Fills the two cached spawn-method fields once per process.
        /// </summary>
        private static void CacheClipboardSpawnMembers()
        {
            if (_spawnMembersCached)
            {
                return;
            }
            // The flag is set before the lookups, so a lookup that throws is not retried and its
            // field simply stays null.
            _spawnMembersCached = true;

            try
            {
                _zNetSceneSpawnMethod = FindBestSpawnMethod(typeof(ZNetScene));
            }
            catch
            {
                _zNetSceneSpawnMethod = null;
            }

            try
            {
                Type instantiatePrefabType = typeof(ZNetScene).Assembly.GetType("InstantiatePrefab");
                if (instantiatePrefabType != null)
                {
                    _instantiatePrefabSpawnMethod = FindBestSpawnMethod(instantiatePrefabType);
                }
            }
            catch
            {
                _instantiatePrefabSpawnMethod = null;
            }
        }

        /// <summary>
        /// Picks the highest-scoring method on the type that returns a GameObject, is named like a
        /// spawn method, does not contain "RPC", and has parameters that InvokeSpawnMethod can
        /// fill.
        /// </summary>
        private static MethodInfo FindBestSpawnMethod(Type type)
        {
            if (type == null)
            {
                return null;
            }

            MethodInfo[] methods = type.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            MethodInfo best = null;

            for (int i = 0; i < methods.Length; i++)
            {
                MethodInfo method = methods[i];
                if (method == null || !typeof(GameObject).IsAssignableFrom(method.ReturnType))
                {
                    continue;
                }

                string name = method.Name ?? string.Empty;
                // Names containing "RPC" are excluded even if they also contain "Instantiate", so
                // remote-call handlers are never chosen.
                if (name.IndexOf("RPC", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    continue;
                }

                if (name.IndexOf("Instantiate", StringComparison.OrdinalIgnoreCase) < 0 &&
                    name.IndexOf("CreateObject", StringComparison.OrdinalIgnoreCase) < 0 &&
                    name.IndexOf("SpawnObject", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }

                if (!CanInvokeSpawnMethod(method))
                {
                    continue;
                }

                // Because the comparison is strictly greater, the first method found keeps its
                // place on a tie. For example, between two "Instantiate" overloads scoring 30
                // each, the earlier one in reflection order wins.
                if (best == null || GetSpawnMethodScore(method) > GetSpawnMethodScore(best))
                {
                    best = method;
                }
            }

            return best;
        }

        /// <summary>
        /// Ranks spawn method names by substring, checked in this order: "Instantiate" scores 30,
        /// "SpawnObject" scores 20, "CreateObject" scores 10, and anything else scores 1. A name
        /// containing both "Instantiate" and "SpawnObject" scores 30.
        /// </summary>
        private static int GetSpawnMethodScore(MethodInfo method)
        {
            if (method == null)
            {
                return 0;
            }

            string name = method.Name ?? string.Empty;
            if (name.IndexOf("Instantiate", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return 30;
            }
            if (name.IndexOf("SpawnObject", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return 20;
            }
            if (name.IndexOf("CreateObject", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return 10;
            }
            return 1;
        }

        /// <summary>
        /// Accepts a method only if every parameter is a GameObject type, string, Vector3,
        /// Quaternion or bool, and at least one object-or-name, one Vector3 and one Quaternion are
        /// present.
        /// </summary>
        private static bool CanInvokeSpawnMethod(MethodInfo method)
        {
            if (method == null)
            {
                return false;
            }

            ParameterInfo[] parameters = method.GetParameters();
            bool hasZObject = false;
            bool hasPos = false;
            bool hasRot = false;

            for (int i = 0; i < parameters.Length; i++)
            {
                Type pType = parameters[i].ParameterType;
                // A string counts as the object parameter, because InvokeSpawnMethod passes the
                // cleaned prefab name for strings. For example, (string, Vector3, Quaternion,
                // bool) passes, while (GameObject, Vector3) fails for lack of a rotation.
                if (typeof(GameObject).IsAssignableFrom(pType) || pType == typeof(string))
                {
                    hasZObject = true;
                }
                else if (pType == typeof(Vector3))
                {
                    hasPos = true;
                }
                else if (pType == typeof(Quaternion))
                {
                    hasRot = true;
                }
                else if (pType != typeof(bool))
                {
                    // Any other parameter type, such as int or float, rejects the method
                    // immediately, since InvokeSpawnMethod could not fill it.
                    return false;
                }
            }

            return hasZObject && hasPos && hasRot;
        }

        /// <summary>
        /// Fills the method's parameters by type and invokes it. It relies on CanInvokeSpawnMethod
        /// having already accepted the method, so every slot receives a value.
        /// </summary>
        private static object InvokeSpawnMethod(MethodInfo method, object instance, GameObject prefab, Vector3 position, Quaternion rotation)
        {
            ParameterInfo[] parameters = method.GetParameters();
            object[] args = new object[parameters.Length];

            // Repeated types all receive the same value. For example, two Vector3 parameters would
            // both get the position, and every bool gets true.
            for (int i = 0; i < parameters.Length; i++)
            {
                Type pType = parameters[i].ParameterType;
                if (typeof(GameObject).IsAssignableFrom(pType))
                {
                    args[i] = prefab;
                    continue;
                }
                if (pType == typeof(string))
                {
                    args[i] = CleanCloneName(prefab != null ? prefab.name : string.Empty);
                    continue;
                }
                if (pType == typeof(Vector3))
                {
                    args[i] = position;
                    continue;
                }
                if (pType == typeof(Quaternion))
                {
                    args[i] = rotation;
                    continue;
                }
                if (pType == typeof(bool))
                {
                    args[i] = true;
                    continue;
                }
            }

            return method.Invoke(instance, args);
        }

        /// <summary>
        /// Enables every collider, makes every rigidbody kinematic while still colliding, and marks
        /// the nearest Piece as placed and attributed to a creator.
        /// </summary>
        private static void PrepareFreshBuildObjectForMove(GameObject go)
        {
            if (go == null)
            {
                return;
            }

            try
            {
                Collider[] cols = go.GetComponentsInChildren<Collider>(true);
                if (cols != null)
                {
                    for (int i = 0; i < cols.Length; i++)
                    {
                        Collider col = cols[i];
                        if (col != null)
                        {
                            col.enabled = true;
                        }
                    }
                }

                Rigidbody[] bodies = go.GetComponentsInChildren<Rigidbody>(true);
                if (bodies != null)
                {
                    for (int i = 0; i < bodies.Length; i++)
                    {
                        Rigidbody rb = bodies[i];
                        if (rb == null)
                        {
                            continue;
                        }

                        try
                        {
                            // The rigidbody settings are wrapped per body so that one failure does
                            // not stop the remaining bodies or the Piece step.
                            rb.isKinematic = true;
                            rb.detectCollisions = true;
                        }
                        catch
                        {
                        }
                    }
                }

                // The Piece is looked for on the object and its parents first, then in its
                // children including inactive ones.
                Piece piece = go.GetComponentInParent<Piece>();
                if (piece == null)
                {
                    piece = go.GetComponentInChildren<Piece>(true);
                }

                if (piece != null)
                {
                    // m_placed is set by reflection through SetBoolFieldIfExists, so nothing
                    // happens if the field is absent.
                    SetBoolFieldIfExists(piece.GetType(), piece, "m_placed", true);
                    TrySetCreatorIfPossible(piece);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Activates each network view's GameObject, rebuilds the ZDO where it is not valid, and
        /// claims ownership so the local client can write to the pasted object.
        /// </summary>
        private static void EnsureNetworkedPasteIsAwake(GameObject go)
        {
            if (go == null)
            {
                return;
            }

            try
            {
                ZNetView[] views = go.GetComponentsInChildren<ZNetView>(true);
                if (views == null)
                {
                    return;
                }

                for (int i = 0; i < views.Length; i++)
                {
                    ZNetView view = views[i];
                    if (view == null)
                    {
                        continue;
                    }

                    // Unlike the registration helper, this method does not enable disabled
                    // ZNetView components. It only activates their GameObjects.
                    if (!view.gameObject.activeSelf)
                    {
                        view.gameObject.SetActive(true);
                    }

                    bool hasValidZdo = false;
                    try
                    {
                        hasValidZdo = view.IsValid();
                    }
                    catch
                    {
                        hasValidZdo = false;
                    }

                    if (!hasValidZdo)
                    {
                        MethodInfo resetZdo = FindMethodNoLog(typeof(ZNetView), "ResetZDO");
                        if (resetZdo != null && resetZdo.GetParameters().Length == 0)
                        {
                            resetZdo.Invoke(view, null);
                        }
                    }

                    try
                    {
                        // Ownership is claimed only once the ZDO is valid. Any failure here is
                        // swallowed so the loop continues with the next view.
                        if (view.IsValid() && !view.IsOwner())
                        {
                            view.ClaimOwnership();
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }


        private void UpdatePendingPasteSupportRefresh()
        {
            // No support rebuild is run after paste; the queue is only cleared.
            if (_pendingPasteSupportRefresh.Count > 0)
            {
                _pendingPasteSupportRefresh.Clear();
            }
        }

        /// <summary>
        /// Repairs every selected object fully; the shared id set keeps a piece selected twice
        /// (or through a child) from being counted twice.
        /// </summary>
        public int RepairSelectedObjectsFully()
        {
            HashSet<int> repairedIds = new HashSet<int>();
            int repaired = 0;
            for (int i = 0; i < _selectedTargets.Count; i++)
            {
                // A null target GameObject contributes 0, and the shared id set is passed into
                // every call.
                repaired += RepairWearNTearsOnObjectFully(_selectedTargets[i].GameObject, repairedIds);
            }

            return repaired;
        }

        /// <summary>
        /// Repairs every WearNTear in the object's hierarchy and then the nearest one above it, and
        /// returns how many were repaired. With a null set, nothing is deduplicated.
        /// </summary>
        private static int RepairWearNTearsOnObjectFully(GameObject go, HashSet<int> repairedIds)
        {
            if (go == null)
            {
                return 0;
            }

            int repaired = 0;
            WearNTear[] wears = go.GetComponentsInChildren<WearNTear>(true);
            foreach (WearNTear wear in wears)
            {
                if (wear == null)
                {
                    continue;
                }

                // Instance ids are used as the deduplication key. HashSet.Add returns false for an
                // id already seen, so that component is skipped.
                int id = wear.GetInstanceID();
                if (repairedIds != null && !repairedIds.Add(id))
                {
                    continue;
                }

                if (TryRepairWearNTearFully(wear))
                {
                    repaired++;
                }
            }

            // GetComponentInParent also searches the object itself, so a WearNTear on go is found
            // both here and in the loop above. The set makes sure it is repaired only once.
            WearNTear parentWear = go.GetComponentInParent<WearNTear>();
            if (parentWear != null)
            {
                int id = parentWear.GetInstanceID();
                if (repairedIds == null || repairedIds.Add(id))
                {
                    if (TryRepairWearNTearFully(parentWear))
                    {
                        repaired++;
                    }
                }
            }

            return repaired;
        }

        /// <summary>
        /// Runs every known repair route on one WearNTear. It returns true when no step threw,
        /// which does not mean that any named repair method was found.
        /// </summary>
        private static bool TryRepairWearNTearFully(WearNTear wear)
        {
            if (wear == null)
            {
                return false;
            }

            try
            {
                // Ownership is claimed before any write, and the maximum health is read before the
                // repair calls so that SetHealth and the ZDO writes use the same value.
                ClaimWearOwnership(wear);

                float maxHealth = GetWearMaxHealth(wear);

                // Each name is tried only if a matching parameterless method exists, and a missing
                // one is a silent no-op. This lets the same call sequence work across differing
                // method sets.
                TryInvokeNoArgMethod(wear, "Repair");
                TryInvokeNoArgMethod(wear, "RepairWear");
                TryInvokeNoArgMethod(wear, "Heal");
                TryInvokeMethodWithSingleArg(wear, "SetHealth", maxHealth, typeof(float));
                TryInvokeMethodWithSingleArg(wear, "SetHealthPercentage", 1f, typeof(float));

                // The network view is looked for on the component itself, then in its parents,
                // then in its children including inactive ones.
                ZNetView view = wear.GetComponent<ZNetView>();
                if (view == null)
                {
                    view = wear.GetComponentInParent<ZNetView>();
                }

                if (view == null)
                {
                    view = wear.GetComponentInChildren<ZNetView>(true);
                }

                // The maximum health is written under both the "health" and the "m_health" ZDO
                // keys, so whichever key is read will see it.
                TrySetZdoFloat(view, "health", maxHealth);
                TrySetZdoFloat(view, "m_health", maxHealth);

                // Support registration and recalculation come after the health writes, and the
                // transform is persisted last.
                RegisterForcedStructuralSupport(wear);
                RecalculateWearSupport(wear);
                PersistGameObjectTransform(wear.gameObject);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns GetMaxHealth when it yields a positive value, otherwise a positive m_health
        /// field value, and otherwise 100. For example, if GetMaxHealth returns 0 and m_health is
        /// 1000, the result is 1000.
        /// </summary>
        private static float GetWearMaxHealth(WearNTear wear)
        {
            if (wear == null)
            {
                return 100f;
            }

            try
            {
                object result = TryInvokeNoArgs(wear, "GetMaxHealth");
                if (result != null)
                {
                    float value = Convert.ToSingle(result);
                    if (value > 0f)
                    {
                        return value;
                    }
                }
            }
            catch
            {
            }

            try
            {
                FieldInfo healthField = typeof(WearNTear).GetField("m_health", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (healthField != null)
                {
                    object value = healthField.GetValue(wear);
                    if (value != null)
                    {
                        float health = Convert.ToSingle(value);
                        if (health > 0f)
                        {
                            return health;
                        }
                    }
                }
            }
            catch
            {
            }

            // This default applies for a null wear, for missing members, or when every source
            // gives a value of zero or less.
            return 100f;
        }

        /// <summary>
        /// Calls only an exact parameterless overload. It returns false when no such method exists
        /// or when the invoked method itself throws.
        /// </summary>
        private static bool TryInvokeNoArgMethod(object target, string methodName)
        {
            if (target == null || string.IsNullOrEmpty(methodName))
            {
                return false;
            }

            try
            {
                MethodInfo method = target.GetType().GetMethod(
                    methodName,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    null,
                    Type.EmptyTypes,
                    null);

                if (method == null)
                {
                    return false;
                }

                method.Invoke(target, null);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Writes one float into the view's ZDO after trying to take ownership, then marks the ZDO
        /// and the view dirty under both method names.
        /// </summary>
        private static bool TrySetZdoFloat(ZNetView view, string key, float value)
        {
            if (view == null || string.IsNullOrEmpty(key))
            {
                return false;
            }

            try
            {
                // An ownership claim is only attempted on a valid view that the local client does
                // not own. A failure does not stop the write attempt below.
                if (view.IsValid() && !view.IsOwner())
                {
                    view.ClaimOwnership();
                }
            }
            catch
            {
            }

            // A null ZDO means there is nothing to write to, so the method returns false before
            // any dirty marking.
            object zdo = TryInvokeNoArgs(view, "GetZDO");
            if (zdo == null)
            {
                return false;
            }

            bool changed = TryInvokeZdoSetFloat(zdo, key, value);
            try
            {
                TryInvokeNoArgs(zdo, "SetDirty");
                TryInvokeNoArgs(zdo, "MarkDirty");
                TryInvokeNoArgs(view, "SetDirty");
                TryInvokeNoArgs(view, "MarkDirty");
            }
            catch
            {
            }

            // The result reflects only the float write. The dirty-marking calls do not affect it.
            return changed;
        }
    }
}
