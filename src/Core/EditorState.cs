namespace ValheimAxiom.Core
{
    /// <summary>
    /// Whether the Studio editor is open. EditorController and EditorHost flip it; the patches
    /// and tools read it.
    /// </summary>
    public static class EditorState
    {
        public static bool IsActive { get; private set; }

        public static void Enter()
        {
            IsActive = true;
        }

        public static void Exit()
        {
            IsActive = false;
        }
    }
}
