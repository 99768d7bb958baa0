using System;
using System.Runtime.CompilerServices;
using TELVIBEX.Common;
using TELVIBEX.Common.Serialization;

namespace TELVIBEX.Core.Topology
{
    /// <summary>
    /// Base of everything the document holds: a stable Guid, a name, the owning document and the
    /// undo recording its setters call. Setting Document registers the entity with that document,
    /// so it can be found again by Guid (undo restores work that way).
    /// </summary>
    [SerializeType]
    public abstract class Entity : BaseObject
    {
        /// <summary>
        /// Raised by Remove, after the entity has left its document.
        /// </summary>
        public static event Action<Entity> EntityRemoved;

        private Guid _Guid = Guid.NewGuid();
        private IDocument _Document;
        private bool _HasErrors;

        /// <summary>
        /// Written by derived classes that set a name without undo or notification.
        /// </summary>
        protected string _Name;

        /// <summary>
        /// Stable identity, stored with the document; an entity met again while writing is written
        /// as a reference to it. Changing it while the entity is registered moves the registration
        /// to the new Guid.
        /// </summary>
        [SerializeMember, SerializeReferenceId]
        public Guid Guid
        {
            get => _Guid;
            set
            {
                if (_Guid == value)
                    return;
                var document = _Document;
                bool registered = document != null && ReferenceEquals(document.FindInstance(_Guid), this);
                if (registered)
                    document.UnregisterInstance(this);
                _Guid = value;
                if (registered)
                    document.RegisterInstance(this);
            }
        }

        [SerializeMember(SortKey = -900)]
        public virtual string Name
        {
            get => _Name;
            set
            {
                if (_Name != value)
                {
                    SaveUndo();
                    _Name = value;
                    RaisePropertyChanged();
                }
            }
        }

        /// <summary>
        /// The document the entity belongs to. Setting it unregisters the entity from the old
        /// document and registers it with the new one.
        /// </summary>
        public IDocument Document
        {
            get => _Document;
            set
            {
                if (ReferenceEquals(_Document, value))
                    return;
                _Document?.UnregisterInstance(this);
                _Document = value;
                _Document?.RegisterInstance(this);
            }
        }

        /// <summary>
        /// The document the entity is registered with, or null while detached.
        /// </summary>
        public IDocument OwnerDocument => _Document;

        public bool HasErrors
        {
            get => _HasErrors;
            protected set
            {
                if (_HasErrors != value)
                {
                    _HasErrors = value;
                    RaisePropertyChanged(nameof(HasErrors));
                }
            }
        }

        /// <summary>
        /// Sets the owning document without registration, undo or notification. Prepared edits
        /// install the document's registry themselves.
        /// </summary>
        internal void InstallPreparedDocument(IDocument document)
        {
            _Document = document;
        }

        /// <summary>
        /// Records the current value of the property for undo. Nothing is recorded while loading,
        /// while an undo step is being restored, or when the entity is not registered with its
        /// model.
        /// </summary>
        protected virtual void SaveUndo([CallerMemberName] string propertyName = "", object value = null)
        {
            if (IsDeserializing)
                return;
            if (OwnerDocument is not Model model || model.UndoHandler.IsRestoring)
                return;
            if (!ReferenceEquals(model.FindInstance(Guid), this))
                return;
            model.UndoHandler.AddPropertyChange(this, propertyName, value);
        }

        /// <summary>
        /// Takes the entity out of its document for good and tells the listeners of EntityRemoved.
        /// </summary>
        public virtual void Remove()
        {
            Document = null;
            RaiseEntityRemoved(this);
        }

        private protected static void RaiseEntityRemoved(Entity entity)
        {
            EntityRemoved?.Invoke(entity);
        }

        /// <summary>
        /// Takes the entity out of its document while keeping everything it holds, so an undo
        /// step can put it back.
        /// </summary>
        internal virtual void DetachForUndo()
        {
            Document = null;
        }

        public override string ToString() => Name ?? GetType().Name;
    }
}
