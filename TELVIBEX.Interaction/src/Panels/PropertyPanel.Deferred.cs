namespace TELVIBEX.Interaction.Panels
{
    public abstract partial class PropertyPanel
    {
        /// <summary>
        /// Raised once a deferred page has run its Initialize; the editor that created it sets
        /// the page up from here (CreateDeferredPanel).
        /// </summary>
        internal event Action InitializationCompleted;

        internal void RaiseInitializationCompleted()
        {
            var handler = InitializationCompleted;
            InitializationCompleted = null;
            handler?.Invoke();
        }
    }
}
