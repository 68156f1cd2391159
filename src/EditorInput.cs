/*
 * Binds four configurable keys when the component wakes. Each frame while the editor window is
 * visible, it switches the current editor tool from key presses. A rebind started by StartRebind
 * captures the next key event in OnGUI, writes it to the named config entry and saves at once.
 * While a rebind is pending, Update skips the tool keys, so the key being captured does not also
 * switch tools.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace ValheimAxiom
{
    public sealed class EditorInput : MonoBehaviour
    {
        /// <summary>
        /// These entries stay null until Awake binds them; IsClearSelectionPressed checks for that,
        /// but Update reads them directly.
        /// </summary>
        internal static ConfigEntry<KeyCode> MoveKey;
        internal static ConfigEntry<KeyCode> RotateKey;
        internal static ConfigEntry<KeyCode> ScaleKey;
        internal static ConfigEntry<KeyCode> ClearSelectionKey;

        public static EditorInput Instance { get; private set; }
        public EditorTool CurrentTool { get; private set; }
        /// <summary>
        /// Holds the config key name of the binding awaiting a key, matched in SetBinding; null
        /// means no rebind is pending.
        /// </summary>
        public string WaitingForBinding { get; private set; }

        private void Awake()
        {
            // The most recently woken instance becomes the shared Instance used by EditorWindow.
            Instance = this;
            MoveKey = Plugin.Instance.Config.Bind("Input", "MoveTool", KeyCode.G, "Move Tool auswählen.");
            RotateKey = Plugin.Instance.Config.Bind("Input", "RotateTool", KeyCode.R, "Rotate Tool auswählen.");
            ScaleKey = Plugin.Instance.Config.Bind("Input", "ScaleTool", KeyCode.T, "Scale Tool auswählen.");
            ClearSelectionKey = Plugin.Instance.Config.Bind("Input", "ClearSelection", KeyCode.Escape, "Auswahl aufheben.");
        }

        private void Update()
        {
            if (!EditorWindow.IsVisible)
                return;

            if (WaitingForBinding != null)
                return;

            // The three checks are separate ifs, so if two settings share one key, the later check
            // wins: Move and Rotate both on G gives Rotate.
            if (Input.GetKeyDown(MoveKey.Value))
                CurrentTool = EditorTool.Move;
            if (Input.GetKeyDown(RotateKey.Value))
                CurrentTool = EditorTool.Rotate;
            if (Input.GetKeyDown(ScaleKey.Value))
                CurrentTool = EditorTool.Scale;
        }

        private void OnGUI()
        {
            // The capture runs in OnGUI because Event.current there carries the keyCode of the key
            // just pressed.
            if (!EditorWindow.IsVisible || WaitingForBinding == null)
                return;

            Event e = Event.current;
            // Key events whose keyCode is None are skipped, so a binding is never set to None.
            if (e == null || e.type != EventType.KeyDown || e.keyCode == KeyCode.None)
                return;

            SetBinding(WaitingForBinding, e.keyCode);
            WaitingForBinding = null;
            Plugin.SaveConfigNow();
            // Marks the event as consumed so later GUI code in the same pass does not react to the
            // captured key.
            e.Use();
        }

        public void SetTool(EditorTool tool)
        {
            CurrentTool = tool;
        }

        /// <summary>
        /// The name should be one of the four config key names; any other name is cleared by the
        /// next key press without changing an entry.
        /// </summary>
        public void StartRebind(string bindingName)
        {
            WaitingForBinding = bindingName;
        }

        public static bool IsClearSelectionPressed()
        {
            return ClearSelectionKey != null && Input.GetKeyDown(ClearSelectionKey.Value);
        }

        /// <summary>
        /// Maps a config key name to its entry; the names match the keys passed to Config.Bind in
        /// Awake.
        /// </summary>
        private static void SetBinding(string bindingName, KeyCode key)
        {
            switch (bindingName)
            {
                case "MoveTool":
                    MoveKey.Value = key;
                    break;

                case "RotateTool":
                    RotateKey.Value = key;
                    break;

                case "ScaleTool":
                    ScaleKey.Value = key;
                    break;

                case "ClearSelection":
                    ClearSelectionKey.Value = key;
                    break;
            }
        }
    }
}
