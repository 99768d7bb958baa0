/*
 * A document layer whose settings, namely lock, visibility, output, transparency, colour, line
 * thickness, presentation and controller I/O, are stored with the document. Every setter returns
 * early when the value is unchanged. Otherwise it calls SaveUndo, then writes the field, then
 * raises PropertyChanged. Only the lock, visibility and output switches also raise the static
 * InteractivityChanged, so listeners hear about changes on any layer. The file also declares
 * PresentationMode, whose only member, Full, is the value a new layer starts with.
 */
using System;
using TELVIBEX.Common;
using TELVIBEX.Common.Serialization;

namespace TELVIBEX.Core.Topology
{
    /// <summary>
    /// A drawing layer of the document. Locked or hidden layers take their bodies out of editing;
    /// InteractivityChanged tells every open editor when that changes.
    /// </summary>
    [SerializeType]
    public class Layer : Entity
    {
        /// <summary>
        /// Raised when a layer's lock, visibility or output switch changed.
        /// </summary>
        public static event Action<Layer> InteractivityChanged;

        private bool _IsLocked;
        private bool _IsVisible = true;
        private bool _IsOutputEnabled = true;
        private float _Transparency;
        private Color _Color = Color.Black;
        private double _LineThickness = 1.0;
        private PresentationMode _PresentationMode = PresentationMode.Full;
        private LayerIoSettings _IoSettings = LayerIoSettings.Disabled;

        public Layer()
        {
            // The constructor writes the field directly, not Name, so a new layer records no undo
            // step and raises no change.
            _Name = "Layer";
        }

        [SerializeMember]
        public bool IsLocked
        {
            get => _IsLocked;
            set
            {
                if (_IsLocked != value)
                {
                    // SaveUndo records the property's current value, so it has to run before the
                    // field is written. Run afterwards, undo would bring back the new value.
                    // Nothing is recorded while loading or for a layer not registered with its
                    // model.
                    SaveUndo();
                    _IsLocked = value;
                    RaisePropertyChanged();
                    // The event fires after the field is set, so handlers see the new lock state.
                    // It carries the layer itself, letting one static handler serve every layer.
                    InteractivityChanged?.Invoke(this);
                }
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
                    // Hiding a layer goes through the same event as locking, because a hidden
                    // layer's bodies also leave editing.
                    InteractivityChanged?.Invoke(this);
                }
            }
        }

        /// <summary>
        /// Whether the layer's bodies are sent to the laser.
        /// </summary>
        [SerializeMember]
        public bool IsOutputEnabled
        {
            get => _IsOutputEnabled;
            set
            {
                if (_IsOutputEnabled != value)
                {
                    SaveUndo();
                    _IsOutputEnabled = value;
                    RaisePropertyChanged();
                    InteractivityChanged?.Invoke(this);
                }
            }
        }

        /// <summary>
        /// 0 is opaque, 1 fully transparent.
        /// </summary>
        [SerializeMember]
        public float Transparency
        {
            get => _Transparency;
            set
            {
                if (_Transparency != value)
                {
                    SaveUndo();
                    _Transparency = value;
                    RaisePropertyChanged();
                }
            }
        }

        [SerializeMember]
        public Color Color
        {
            get => _Color;
            set
            {
                // Colour is compared with Equals, so assigning an equal colour again records no
                // undo step.
                if (!_Color.Equals(value))
                {
                    SaveUndo();
                    _Color = value;
                    RaisePropertyChanged();
                }
            }
        }

        [SerializeMember]
        public double LineThickness
        {
            get => _LineThickness;
            set
            {
                if (_LineThickness != value)
                {
                    SaveUndo();
                    _LineThickness = value;
                    RaisePropertyChanged();
                }
            }
        }

        [SerializeMember]
        public PresentationMode PresentationMode
        {
            get => _PresentationMode;
            set
            {
                if (_PresentationMode != value)
                {
                    SaveUndo();
                    _PresentationMode = value;
                    RaisePropertyChanged();
                }
            }
        }

        /// <summary>
        /// What the controller waits for and writes after the layer was processed.
        /// </summary>
        [SerializeMember]
        public LayerIoSettings IoSettings
        {
            get => _IoSettings;
            set
            {
                // Null is replaced by Disabled before the comparison, so the field never holds
                // null.
                value ??= LayerIoSettings.Disabled;
                if (_IoSettings != value)
                {
                    SaveUndo();
                    _IoSettings = value;
                    RaisePropertyChanged();
                }
            }
        }
    }
}

namespace TELVIBEX.Core
{
    /// <summary>
    /// How the bodies of a layer are presented in the viewport.
    /// </summary>
    public enum PresentationMode
    {
        Full
    }
}
