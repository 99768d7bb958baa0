using System;
using TELVIBEX.Common.Serialization;

namespace TELVIBEX.Core.Topology
{
    /// <summary>
    /// An entity the user sees and picks in the workspace: it sits on a layer, can be hidden,
    /// and tells its visuals when they have to be redrawn.
    /// </summary>
    [SerializeType]
    public abstract class InteractiveEntity : Entity
    {
        private Layer _Layer;
        private Guid _LayerId;
        private bool _IsVisible = true;
        private int _NameAssignmentVersion;

        /// <summary>
        /// Raised whenever the entity's appearance changed and its visuals must be rebuilt.
        /// </summary>
        public event EventHandler VisualChanged;

        public override string Name
        {
            get => base.Name;
            set
            {
                if (_Name != value)
                {
                    base.Name = value;
                    _NameAssignmentVersion++;
                }
            }
        }

        /// <summary>
        /// Counts the name assignments, so a prepared rename can tell whether the name was changed
        /// after it was prepared.
        /// </summary>
        public int NameAssignmentVersion => _NameAssignmentVersion;

        /// <summary>
        /// The layer the entity is drawn on. While loading only the layer's Guid is known; the
        /// layer itself is looked up in the owning model on first use.
        /// </summary>
        public Layer Layer
        {
            get
            {
                if (_Layer == null && _LayerId != Guid.Empty && OwnerDocument is Model model)
                    _Layer = model.Layers?.Find(_LayerId);
                return _Layer;
            }
            set
            {
                if (!ReferenceEquals(Layer, value))
                {
                    SaveUndo();
                    _Layer = value;
                    _LayerId = value?.Guid ?? Guid.Empty;
                    RaisePropertyChanged();
                    RaisePropertyChanged(nameof(LayerId));
                    RaiseVisualChanged();
                }
            }
        }

        [SerializeMember]
        public Guid LayerId
        {
            get => _Layer?.Guid ?? _LayerId;
            set
            {
                if (LayerId == value)
                    return;
                if (IsDeserializing)
                {
                    _LayerId = value;
                    _Layer = null;
                    return;
                }
                Layer = (OwnerDocument as Model)?.Layers?.Find(value);
                _LayerId = value;
            }
        }

        [SerializeMember]
        public bool IsVisible
        {
            get => _IsVisible;
            set
            {
                if (_IsVisible != value)
                {
                    SaveUndo();
                    _IsVisible = value;
                    RaisePropertyChanged();
                    RaiseVisualChanged();
                }
            }
        }

        /// <summary>
        /// Whether the entity's output encloses filled area; synthetic bodies built only to carry
        /// parameters switch it off.
        /// </summary>
        public bool HasFilledArea { get; set; } = true;

        /// <summary>
        /// Clears whatever the entity caches of its geometry.
        /// </summary>
        public virtual void Invalidate()
        {
        }

        public void RaiseVisualChanged()
        {
            VisualChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Puts the entity on a layer of the given model without undo or notification, as
        /// topology transfers do before the entity joins that model.
        /// </summary>
        internal void SetTopologyLayer(Layer layer, Model owner)
        {
            if (layer != null && owner != null && owner.Layers?.Contains(layer) == false)
                throw new InvalidOperationException("The layer does not belong to the target document.");
            _Layer = layer;
            _LayerId = layer?.Guid ?? Guid.Empty;
        }

        /// <summary>
        /// Writes a prepared name and its assignment count without undo or notification.
        /// </summary>
        internal void InstallPreparedName(string name, int version)
        {
            _Name = name;
            _NameAssignmentVersion = version;
        }

        internal void PublishPreparedName()
        {
            RaisePropertyChanged(nameof(Name));
        }

        /// <summary>
        /// Raises, through run, the notifications of a removal that was installed raw.
        /// </summary>
        internal void PublishPreparedRemoval(Action<Action> run)
        {
            run(() => RaiseEntityRemoved(this));
            run(RaiseVisualChanged);
        }

        /// <summary>
        /// The id of the native viewer body bound to this entity, or null while none is bound.
        /// </summary>
        public long? GetBoundNativeBodyUid() => null;
    }
}
