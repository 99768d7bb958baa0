using System.Runtime.CompilerServices;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core.Topology;

namespace TELVIBEX.Core.Components
{
    /// <summary>
    /// An extension a body carries (relief settings, point clouds, photo engraving). It lives in
    /// its body's document, records undo like every entity, and marks the document unsaved when
    /// its settings change.
    /// </summary>
    [SerializeType]
    public abstract class Component : Entity
    {
        private Body _Owner;

        /// <summary>
        /// The body the component belongs to.
        /// </summary>
        public Body Owner
        {
            get => _Owner;
            set
            {
                if (!ReferenceEquals(_Owner, value))
                {
                    _Owner = value;
                    RaiseRuntimePropertyChanged(nameof(Owner));
                }
            }
        }

        /// <summary>
        /// Links the component to the body it was read with, without notification.
        /// </summary>
        public void RestoreOwnerAfterDeserialization(Body owner)
        {
            _Owner = owner;
            if (!ReferenceEquals(Document, owner?.Document))
                Document = owner?.Document;
        }

        protected override void RaisePropertyChanged([CallerMemberName] string propertyName = "")
        {
            base.RaisePropertyChanged(propertyName);
            if (!IsDeserializing && OwnerDocument is Model model)
                model.MarkAsUnsaved();
        }

        /// <summary>
        /// Reports a change that is neither saved nor undone.
        /// </summary>
        protected void RaiseRuntimePropertyChanged([CallerMemberName] string propertyName = "")
        {
            base.RaisePropertyChanged(propertyName);
        }
    }
}
