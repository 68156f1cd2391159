/*
 * Toggles a free-flying editor mode with Right Shift. While it is active, the local player is
 * pinned where the mode began, the main camera is disabled in favour of a spawned camera driven by
 * mouse and keyboard, the cursor stays visible and unlocked, and HUD build menus found by
 * reflection are closed every frame. SetActive is the single switch: it snapshots the player and
 * creates the camera, and on exit restores the camera, the cursor and the player component's
 * enabled flag. Game types are reached only by name through HarmonyLib's AccessTools, and
 * reflection failures are swallowed, so a missing member just skips that step. Other code reads
 * EditorCamera, GetEditorRay and IsHammerEquipped.
 */
using UnityEngine;

namespace ValheimAxiom
{
    public sealed class BuilderMode : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Awake, so the most recently awakened component becomes the shared instance.
        /// </summary>
        public static BuilderMode Instance { get; private set; }
        
        // Custom camera control state
        private bool _mouseLook = false;
        /// <summary>
        /// Orientation in degrees, seeded from the game camera on entry and then accumulated from
        /// mouse deltas. The rotation is rebuilt from these values each frame rather than read back
        /// from the transform.
        /// </summary>
        private float _yaw = 0f;
        private float _pitch = 0f;
        
        // Saved references to suppress the game camera and swap it out for first person camera
        private Camera _gameCamera;
        /// <summary>
        /// _editorCamera is created on entering the mode and destroyed on exit; _gameCamera
        /// remembers which camera was disabled so it can be re-enabled.
        /// </summary>
        private Camera _editorCamera;
        private GameObject _editorCameraObject;
        
        public string StatusText { get; private set; } = "Bereit";
        public bool IsActive { get; private set; } = false;

        // Controlled Player Lock state
        private Transform _lockedPlayerTransform = null;
        /// <summary>
        /// The player component is disabled while locked. Its previous enabled flag is kept so that
        /// unlocking restores that state rather than forcing the component on.
        /// </summary>
        private Behaviour _lockedPlayerComponent = null;
        private bool _lockedPlayerComponentWasEnabled;
        /// <summary>
        /// Snapshot of the player pose taken in LockPlayer; FreezePlayerInPlace writes it back on
        /// every call.
        /// </summary>
        private Vector3 _lockedPlayerPosition = Vector3.zero;
        private Quaternion _lockedPlayerRotation = Quaternion.identity;

        /// <summary>
        /// Falls back to Camera.main when no editor camera exists, such as before entering the mode
        /// or when entry found no main camera.
        /// </summary>
        public Camera EditorCamera => _editorCamera != null ? _editorCamera : Camera.main;

        private void Awake()
        {
            Instance = this;
        }

        private void Update()
        {
            // SetActive ignores calls that don't change the state, so this plain toggle is enough.
            if (Input.GetKeyDown(KeyCode.RightShift))
            {
                if (IsActive) SetActive(false);
                else SetActive(true);
            }

            if (!IsActive) return;

            // These steps repeat every frame because other game code can re-lock the cursor, move
            // the player or reopen menus at any time.
            ForceEditorCursor();
            FreezePlayerInPlace();
            CloseVanillaBuildMenus();
            
            // Handle editor free camera controls
            UpdateEditorCamera();
        }

        /// <summary>
        /// Unity runs LateUpdate after every Update, so repeating the same steps here overrides
        /// changes that other scripts made earlier in the frame.
        /// </summary>
        private void LateUpdate()
        {
            if (!IsActive) return;

            ForceEditorCursor();
            FreezePlayerInPlace();
            CloseVanillaBuildMenus();
        }

        /// <summary>
        /// Physics steps run at their own rate, so the freeze is also applied before each step;
        /// this keeps the rigidbody from drifting between rendered frames.
        /// </summary>
        private void FixedUpdate()
        {
            if (!IsActive) return;

            FreezePlayerInPlace();
        }

        public void ForceEditorCursor()
        {
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
        }

        public void SetActive(bool active)
        {
            // The early return keeps LockPlayer from taking a second snapshot and keeps
            // EnterEditorCameraMode from spawning a second camera.
            if (active == IsActive) return;
            IsActive = active;
            EditorWindow.SetVisible(active);
            
            if (active)
            {
                // The player is locked before the camera swap; on exit the order is reversed, so
                // the camera is restored before the player is released.
                LockPlayer();
                EnterEditorCameraMode();
                CloseVanillaBuildMenus();
                StatusText = "Axiom-Baumodus aktiv: freie Kamera. Spielinput blockiert, ESC bleibt Pause.";
            }
            else
            {
                ExitEditorCameraMode();
                UnlockPlayer();
                // Clearing mouse-look stops a right button still marked as held from rotating the
                // next session's camera straight away.
                _mouseLook = false;
                StatusText = "Axiom-Baumodus aus";
            }
        }

        private void LockPlayer()
        {
            // This may be null if no local player exists yet; FreezePlayerInPlace then retries on
            // each call until one is found.
            _lockedPlayerTransform = GetLocalPlayerTransform();
            if (_lockedPlayerTransform != null)
            {
                _lockedPlayerPosition = _lockedPlayerTransform.position;
                _lockedPlayerRotation = _lockedPlayerTransform.rotation;

                ZeroPlayerVelocity(_lockedPlayerTransform.gameObject);
                
                // The as-cast leaves the field null when the found component isn't a Behaviour,
                // and in that case only the transform is pinned.
                _lockedPlayerComponent = _lockedPlayerTransform.GetComponent(HarmonyLib.AccessTools.TypeByName("Player")) as Behaviour;
                if (_lockedPlayerComponent != null)
                {
                    _lockedPlayerComponentWasEnabled = _lockedPlayerComponent.enabled;
                    _lockedPlayerComponent.enabled = false;
                }
            }
        }

        private void UnlockPlayer()
        {
            if (_lockedPlayerComponent != null)
            {
                _lockedPlayerComponent.enabled = _lockedPlayerComponentWasEnabled;
                _lockedPlayerComponent = null;
            }
            _lockedPlayerTransform = null;
        }

        private void FreezePlayerInPlace()
        {
            // The lazy lock lets the mode start before the player exists. The player's pose at the
            // moment it is first found becomes the locked pose.
            if (_lockedPlayerTransform == null) LockPlayer();
            if (_lockedPlayerTransform != null)
            {
                // Writing the pose back cancels any movement made since the last call. Velocity is
                // then zeroed so that physics doesn't push the player away again.
                _lockedPlayerTransform.position = _lockedPlayerPosition;
                _lockedPlayerTransform.rotation = _lockedPlayerRotation;
                ZeroPlayerVelocity(_lockedPlayerTransform.gameObject);
            }
        }

        private static Transform GetLocalPlayerTransform()
        {
            try
            {
                // m_localPlayer is read as a static field with GetValue(null). Any reflection
                // exception yields null instead of propagating.
                var type = HarmonyLib.AccessTools.TypeByName("Player");
                var field = HarmonyLib.AccessTools.Field(type, "m_localPlayer");
                var playerObj = field?.GetValue(null) as Component;
                return playerObj != null ? playerObj.transform : null;
            }
            catch { return null; }
        }

        private static void ZeroPlayerVelocity(GameObject go)
        {
            if (go == null) return;
            try
            {
                var rb = go.GetComponent<Rigidbody>();
                if (rb != null)
                {
                    rb.velocity = Vector3.zero;
                    // linearVelocity is reached by reflection, so nothing happens where the
                    // property doesn't exist. Its own try keeps a failure here from skipping the
                    // angular reset.
                    try { var pLinear = rb.GetType().GetProperty("linearVelocity"); pLinear?.SetValue(rb, Vector3.zero, null); } catch { }
                    rb.angularVelocity = Vector3.zero;
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns early while the static Hud instance is absent. Otherwise it invokes each listed
        /// method that exists, and deactivates each listed field whose value is a GameObject, or
        /// the GameObject of a Component; names that aren't found are skipped.
        /// </summary>
        private static void CloseVanillaBuildMenus()
        {
            try
            {
                var hudType = HarmonyLib.AccessTools.TypeByName("Hud");
                var instance = HarmonyLib.AccessTools.Field(hudType, "m_instance")?.GetValue(null);
                if (instance == null) return;

                string[] methods = { "HidePieceSelection", "ClosePieceSelection", "CloseBuildMenu", "HideBuildMenu" };
                foreach (var m in methods)
                {
                    var mi = HarmonyLib.AccessTools.Method(hudType, m, null, null);
                    // Only parameterless overloads are invoked, since the call passes no
                    // arguments.
                    if (mi != null && mi.GetParameters().Length == 0)
                    {
                        mi.Invoke(instance, null);
                    }
                }

                string[] fields = { "m_buildSelection", "m_pieceSelectionWindow", "m_pieceSelectionRoot", "m_buildHud" };
                foreach (var f in fields)
                {
                    var field = HarmonyLib.AccessTools.Field(hudType, f);
                    object val = field != null ? field.GetValue(instance) : null;
                    var go = val as GameObject;
                    if (go != null) go.SetActive(false);
                    var comp = val as Component;
                    if (comp != null) comp.gameObject.SetActive(false);
                }
            }
            catch { }
        }

        // -------------------------------------------------------------
        // CUSTOM FIRST-PERSON EDITOR CAMERA
        // -------------------------------------------------------------

        private void EnterEditorCameraMode()
        {
            ForceEditorCursor();
            
            // If no main camera exists, no editor camera is made, and the camera users fall back
            // to Camera.main.
            _gameCamera = Camera.main;
            if (_gameCamera == null)
            {
                StatusText = "Keine Valheim-Kamera gefunden.";
                return;
            }
            
            // Save camera tracking properties
            Vector3 originalPos = _gameCamera.transform.position;
            Quaternion originalRot = _gameCamera.transform.rotation;
            
            Vector3 euler = originalRot.eulerAngles;
            _yaw = euler.y;
            // Euler x comes back in the range 0..360. NormalizePitch maps 350 to -10, so the later
            // clamp to ±85 doesn't turn a slight upward look into 85 degrees down.
            _pitch = NormalizePitch(euler.x);
            
            // Create our new editor camera
            _editorCameraObject = new GameObject("ValheimAxiom_EditorCamera");
            _editorCameraObject.transform.position = originalPos;
            _editorCameraObject.transform.rotation = originalRot;
            
            // Copies the game camera's projection, clear and culling settings so the view looks
            // the same after the swap.
            _editorCamera = _editorCameraObject.AddComponent<Camera>();
            _editorCamera.fieldOfView = _gameCamera.fieldOfView;
            _editorCamera.nearClipPlane = _gameCamera.nearClipPlane;
            _editorCamera.farClipPlane = _gameCamera.farClipPlane;
            _editorCamera.clearFlags = _gameCamera.clearFlags;
            _editorCamera.backgroundColor = _gameCamera.backgroundColor;
            _editorCamera.cullingMask = _gameCamera.cullingMask;
            // A higher depth makes this camera render after, and so on top of, cameras with lower
            // depth.
            _editorCamera.depth = _gameCamera.depth + 20f;
            
            // Disable game camera
            _gameCamera.enabled = false;
        }

        private void ExitEditorCameraMode()
        {
            if (_gameCamera != null)
            {
                _gameCamera.enabled = true;
            }
            
            if (_editorCameraObject != null)
            {
                // Destroy takes effect at the end of the frame. The references are cleared at
                // once, so EditorCamera falls back to Camera.main immediately.
                UnityEngine.GameObject.Destroy(_editorCameraObject);
            }
            _editorCameraObject = null;
            _editorCamera = null;
            _gameCamera = null;
            
            // The cursor is left hidden and locked on exit, whatever state it was in before the
            // mode started.
            Cursor.visible = false;
            Cursor.lockState = CursorLockMode.Locked;
        }

        private void UpdateEditorCamera()
        {
            var cam = _editorCamera != null ? _editorCamera : Camera.main;
            if (cam == null) return;

            // Right mouse to look
            if (Input.GetMouseButtonDown(1)) _mouseLook = true;
            if (Input.GetMouseButtonUp(1)) _mouseLook = false;

            ForceEditorCursor();

            if (_mouseLook)
            {
                // Axis deltas are scaled by 3 degrees per unit; for example, yaw 90 with a Mouse X
                // of 0.5 becomes 91.5. Pitch subtracts so that moving the mouse up tilts the view
                // up, and the clamp to ±85 stops the view flipping over the poles.
                _yaw += Input.GetAxis("Mouse X") * 3.0f;
                _pitch -= Input.GetAxis("Mouse Y") * 3.0f;
                _pitch = Mathf.Clamp(_pitch, -85f, 85f);
                cam.transform.rotation = Quaternion.Euler(_pitch, _yaw, 0f);
            }

            // WASD movement
            float speed = Plugin.BuilderFlySpeed != null ? Plugin.BuilderFlySpeed.Value : 18f;
            if (Input.GetKey(KeyCode.LeftShift)) speed *= 3f;
            if (Input.GetKey(KeyCode.LeftControl)) speed *= 0.35f;

            Vector3 move = Vector3.zero;
            // W, S, A and D follow the camera's facing, including its pitch, while E and Q move
            // along world up.
            if (Input.GetKey(KeyCode.W)) move += cam.transform.forward;
            if (Input.GetKey(KeyCode.S)) move -= cam.transform.forward;
            if (Input.GetKey(KeyCode.D)) move += cam.transform.right;
            if (Input.GetKey(KeyCode.A)) move -= cam.transform.right;
            if (Input.GetKey(KeyCode.E)) move += Vector3.up;
            if (Input.GetKey(KeyCode.Q)) move -= Vector3.up;

            // The summed direction is normalized so diagonals aren't faster. The threshold skips
            // movement when opposite keys cancel out, for example W and S together.
            if (move.sqrMagnitude > 0.001f)
            {
                cam.transform.position += move.normalized * speed * Time.deltaTime;
            }
        }

        /// <summary>
        /// Casts a ray from the active camera through the mouse position. With no camera, it
        /// returns a fixed ray from the origin along +Z.
        /// </summary>
        public Ray GetEditorRay()
        {
            var cam = _editorCamera != null ? _editorCamera : Camera.main;
            if (cam == null) return new Ray(Vector3.zero, Vector3.forward);
            return cam.ScreenPointToRay(Input.mousePosition);
        }

        /// <summary>
        /// Angles above 180 become negative; values from 0 to 180 pass through unchanged.
        /// </summary>
        private static float NormalizePitch(float pitch)
        {
            if (pitch > 180f) pitch -= 360f;
            return pitch;
        }

        // -------------------------------------------------------------
        // HAMMER CHECK
        // -------------------------------------------------------------

        public static bool IsHammerEquipped()
        {
            try
            {
                // Calls the player's GetRightItem and matches lowercase text taken from the item
                // against several hammer strings. Any missing step returns false, and exceptions
                // are logged as warnings.
                var playerType = HarmonyLib.AccessTools.TypeByName("Player");
                if (playerType == null) return false;
                var localPlayerObj = HarmonyLib.AccessTools.Field(playerType, "m_localPlayer")?.GetValue(null);
                if (localPlayerObj == null) return false;

                var getRightItem = HarmonyLib.AccessTools.Method(playerType, "GetRightItem");
                var rightItem = getRightItem?.Invoke(localPlayerObj, null);
                if (rightItem == null) return false;

                // GetItemDebugText can return only spaces, which match none of the strings.
                string data = GetItemDebugText(rightItem).ToLowerInvariant();
                return data.Contains("hammer") || data.Contains("$item_hammer") || data.Contains("item_hammer") || data.Contains("bauhammer");
            }
            catch (System.Exception ex)
            {
                UnityEngine.Debug.LogWarning("[ValheimAxiom] Hammer-Erkennung fehlgeschlagen: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Joins, each with a leading space, the item's ToString, its shared name and description,
        /// and its drop prefab's name. Each part has its own try, so a failure in one still keeps
        /// the others.
        /// </summary>
        private static string GetItemDebugText(object item)
        {
            string result = string.Empty;

            try
            {
                result += " " + item.ToString();
            }
            catch { }

            try
            {
                var sharedField = item.GetType().GetField("m_shared", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                object shared = sharedField != null ? sharedField.GetValue(item) : null;
                if (shared != null)
                {
                    var nameField = shared.GetType().GetField("m_name", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                    var descField = shared.GetType().GetField("m_description", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                    result += " " + ((nameField != null ? nameField.GetValue(shared) as string : null) ?? string.Empty);
                    result += " " + ((descField != null ? descField.GetValue(shared) as string : null) ?? string.Empty);
                }
            }
            catch { }

            try
            {
                var prefabField = item.GetType().GetField("m_dropPrefab", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                object prefab = prefabField != null ? prefabField.GetValue(item) : null;
                var go = prefab as GameObject;
                // The object cast compares by reference, bypassing Unity's overloaded null check.
                // A prefab value that isn't a GameObject falls back to its ToString.
                if ((object)go != null) result += " " + go.name;
                else if (prefab != null) result += " " + prefab.ToString();
            }
            catch { }

            return result;
        }
    }
}
