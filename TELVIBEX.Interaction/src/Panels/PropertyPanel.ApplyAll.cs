using TELVIBEX.Core.Topology;

namespace TELVIBEX.Interaction.Panels
{
    public abstract partial class PropertyPanel
    {
        /// <summary>
        /// Prepares the page's pending edit so that it can be applied together with other pages;
        /// false when the page has no such edit.
        /// </summary>
        internal virtual bool TryPrepareObjectEdit(out PreparedPropertyPageEdit edit)
        {
            edit = null;
            return false;
        }

        /// <summary>
        /// The apply-all state of a page still deferred: it holds no edit, and stays clean while it
        /// edits the same object.
        /// </summary>
        internal virtual PropertyPageApplyAllState CaptureDeferredState(Model owner)
        {
            var instance = Instance;
            return PropertyPageApplyAllState.Clean(this, owner, () => ReferenceEquals(Instance, instance));
        }
    }
}
