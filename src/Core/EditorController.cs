using UnityEngine;

namespace ValheimAxiom.Core
{
    public static class EditorController
    {
        /// <summary>
        /// Flips between editing and play based on EditorState.IsActive.
        /// </summary>
        public static void Toggle()
        {
            if (EditorState.IsActive)
            {
                ExitEditor();
                return;
            }

            EnterEditor();
        }

        public static void EnterEditor()
        {
            EditorState.Enter();
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
        }

        public static void ExitEditor()
        {
            EditorState.Exit();

            // Restore for Valheim gameplay
            Cursor.visible = false;
            Cursor.lockState = CursorLockMode.Locked;
        }
    }
}
