/*
 * Backs a cone's property panel by exposing its body's world X and Y position as bindable values.
 * Edits are written back to the body, and change notifications are raised again when the body's
 * position changes elsewhere.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Interaction.Panels;
using TELVIBEX.Occt;

namespace TELVIBEX.Interaction.Editors.Shapes;

public partial class ConePropertyPanel : PropertyPanel
{
    public Cone Cone { get; private set; }

    public override void Initialize(Common.BaseObject instance)
    {
        Cone = instance as Cone;
        if (Cone?.Body != null)
        {
            // Cleanup must run to remove this handler; otherwise the body keeps a reference to the
            // panel.
            Cone.Body.PropertyChanged += _Body_PropertyChanged;
        }
        InitializeComponent();
    }

    public override void Cleanup()
    {
        if (Cone?.Body != null)
        {
            Cone.Body.PropertyChanged -= _Body_PropertyChanged;
        }
    }

    public double WorldCenterX
    {
        get => Cone?.Body == null ? 0 : Cone.Body.Position.X;
        set
        {
            if (Cone?.Body == null)
            {
                return;
            }
            var p = Cone.Body.Position;
            // Changes of 0.0001 or less are ignored, so a binding that echoes the same value back
            // neither reassigns the position nor raises another notification.
            if (Math.Abs(p.X - value) > 0.0001)
            {
                p.X = value;
                Cone.Body.Position = p;
                RaisePropertyChanged();
            }
        }
    }

    public double WorldCenterY
    {
        get => Cone?.Body == null ? 0 : Cone.Body.Position.Y;
        set
        {
            if (Cone?.Body == null)
            {
                return;
            }
            var p = Cone.Body.Position;
            if (Math.Abs(p.Y - value) > 0.0001)
            {
                p.Y = value;
                Cone.Body.Position = p;
                RaisePropertyChanged();
            }
        }
    }

    private void _Body_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Any position change refreshes both coordinates, since X and Y come from the same point.
        if (e.PropertyName == nameof(TELVIBEX.Core.Topology.Body.Position))
        {
            RaisePropertyChanged(nameof(WorldCenterX));
            RaisePropertyChanged(nameof(WorldCenterY));
        }
    }
}
