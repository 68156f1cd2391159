namespace ValheimAxiom.Core
{
    /// <summary>
    /// Base of the editor's tools. EditorHost creates them with new and drives Update and OnGUI;
    /// Enable and Disable switch a module on and off once each, however often they are called.
    /// </summary>
    public abstract class EditorModule
    {
        public bool Enabled { get; private set; }

        public void Enable()
        {
            if (Enabled) return;
            Enabled = true;
            OnEnable();
        }

        public void Disable()
        {
            if (!Enabled) return;
            Enabled = false;
            OnDisable();
        }

        protected virtual void OnEnable()
        {
        }

        protected virtual void OnDisable()
        {
        }

        public virtual void Update()
        {
        }

        public virtual void OnGUI()
        {
        }
    }
}
