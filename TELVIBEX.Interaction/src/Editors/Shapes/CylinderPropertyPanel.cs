/*
 * Exposes a cylinder body's X and Y position as two bindable panel properties. Initialize takes
 * the edited object, hooks the body's PropertyChanged and builds the UI, and Cleanup later unhooks
 * that same handler. Edits from the panel write a new Position back to the body. Position changes
 * from any source are relayed as WorldCenterX and WorldCenterY notifications.
 */
using System;
using System.ComponentModel;
using System.Windows;
using TELVIBEX.Common;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Interaction.Panels;
using TELVIBEX.Occt;

namespace TELVIBEX.Interaction.Editors.Shapes
{
    public partial class CylinderPropertyPanel : PropertyPanel
    {
        public CylinderPropertyPanel()
        {
        }

        public Cylinder Cylinder { get; private set; }

        public override void Initialize(BaseObject instance)
        {
            // A non-Cylinder instance leaves Cylinder null, so every accessor then reads 0.0 and
            // ignores writes.
            Cylinder = instance as Cylinder;

            if (Cylinder?.Body != null)
            {
                Cylinder.Body.PropertyChanged += _Body_PropertyChanged;
            }

            this.InitializeComponent();
        }

        public override void Cleanup()
        {
            if (Cylinder?.Body != null)
            {
                Cylinder.Body.PropertyChanged -= _Body_PropertyChanged;
            }
        }

        public double WorldCenterX
        {
            get => Cylinder?.Body != null ? Cylinder.Body.Position.X : 0.0;
            set
            {
                if (Cylinder?.Body == null) return;
                var pos = Cylinder.Body.Position;
                // Changes of 0.0001 or less are dropped: with X at 10, setting 10.00005 leaves the
                // body untouched and raises nothing.
                if (Math.Abs(pos.X - value) > 0.0001)
                {
                    pos.X = value;
                    Cylinder.Body.Position = pos;
                    RaisePropertyChanged(nameof(WorldCenterX));
                }
            }
        }

        public double WorldCenterY
        {
            get => Cylinder?.Body != null ? Cylinder.Body.Position.Y : 0.0;
            set
            {
                if (Cylinder?.Body == null) return;
                var pos = Cylinder.Body.Position;
                if (Math.Abs(pos.Y - value) > 0.0001)
                {
                    pos.Y = value;
                    Cylinder.Body.Position = pos;
                    RaisePropertyChanged(nameof(WorldCenterY));
                }
            }
        }

        private void _Body_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only a Position change matters here, and both coordinates are refreshed because
            // either may have moved.
            if (e.PropertyName == nameof(Cylinder.Body.Position))
            {
                RaisePropertyChanged(nameof(WorldCenterX));
                RaisePropertyChanged(nameof(WorldCenterY));
            }
        }
    }
}
