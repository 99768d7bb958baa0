/*
 * Presents the world-space center of a Box's base rectangle as two editable coordinates for a
 * property panel. The getters map the local point at half of DimensionX and half of DimensionY
 * through the body's transformation. The setters move the body's Position by the difference
 * between the requested center and the current one. Handlers on the box and on its body re-raise
 * both coordinates when the dimensions, the body, its position or its rotation change. Cleanup
 * detaches these handlers from the body that was actually subscribed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using TELVIBEX.Common;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Interaction.Editors.Shapes;
using TELVIBEX.Interaction.Panels;
using TELVIBEX.Occt;

namespace TELVIBEX.Interaction.Editors.Shapes;

/// <summary>
/// Property panel for TELVIBEX.Core.Shapes.Box
/// </summary>
public partial class BoxPropertyPanel : PropertyPanel
{
    /// <summary>
    /// Gets the Box shape being inspected
    /// </summary>
    public TELVIBEX.Core.Shapes.Box Box { get; private set; }

    /// <summary>
    /// Holds the body the handler was attached to, which can differ from Box.Body once the body is
    /// replaced. Cleanup and the Body-change branch detach from this instance.
    /// </summary>
    private INotifyPropertyChanged _SubscribedBody;

    public override void Initialize(BaseObject instance)
    {
        Box = instance as TELVIBEX.Core.Shapes.Box;
        if (Box != null)
        {
            Box.PropertyChanged += _Box_PropertyChanged;
            if (Box.Body != null)
            {
                Box.Body.PropertyChanged += _Body_PropertyChanged;
                _SubscribedBody = Box.Body;
            }
        }
        InitializeComponent();
    }

    public override void Cleanup()
    {
        if (Box != null)
        {
            Box.PropertyChanged -= _Box_PropertyChanged;
            if (_SubscribedBody != null)
            {
                _SubscribedBody.PropertyChanged -= _Body_PropertyChanged;
                _SubscribedBody = null;
            }
        }
    }

    public double WorldCenterX
    {
        get
        {
            if (Box?.Body == null) return 0;
            // Calculate the world position of the box's center
            Trsf trsf = Box.Body.GetTransformation();
            // For example, DimensionX 10 and DimensionY 4 give the local point (5, 2, 0). A
            // transformation that only translates by (100, 0, 0) then yields X 105. Because
            // rotation is part of the transformation, both coordinates change when the body turns.
            Pnt localCenter = new Pnt(Box.DimensionX / 2.0, Box.DimensionY / 2.0, 0);
            localCenter.Transform(trsf);
            return localCenter.X;
        }
        set
        {
            if (Box?.Body == null) return;
            
            double currentWX = WorldCenterX;
            // For example, a current center X of 105 and a value of 110 give a delta of 5, so
            // Position.X grows by 5. The center is offset from Position, so it is moved by
            // shifting Position rather than by assigning the value to it.
            double delta = value - currentWX;
            
            if (Math.Abs(delta) > 0.0001)
            {
                var pos = Box.Body.Position;
                pos.X += delta;
                Box.Body.Position = pos;
                RaisePropertyChanged(nameof(WorldCenterX));
            }
        }
    }

    public double WorldCenterY
    {
        get
        {
            if (Box?.Body == null) return 0;
            // Calculate the world position of the box's center
            Trsf trsf = Box.Body.GetTransformation();
            Pnt localCenter = new Pnt(Box.DimensionX / 2.0, Box.DimensionY / 2.0, 0);
            localCenter.Transform(trsf);
            return localCenter.Y;
        }
        set
        {
            if (Box?.Body == null) return;
            
            double currentWY = WorldCenterY;
            double delta = value - currentWY;
            
            if (Math.Abs(delta) > 0.0001)
            {
                var pos = Box.Body.Position;
                pos.Y += delta;
                Box.Body.Position = pos;
                RaisePropertyChanged(nameof(WorldCenterY));
            }
        }
    }

    private void _Box_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(TELVIBEX.Core.Shapes.Box.DimensionX) || 
            e.PropertyName == nameof(TELVIBEX.Core.Shapes.Box.DimensionY))
        {
            RaisePropertyChanged(nameof(WorldCenterX));
            RaisePropertyChanged(nameof(WorldCenterY));
        }
        else if (e.PropertyName == nameof(TELVIBEX.Core.Shapes.Shape.Body))
        {
            if (_SubscribedBody != null)
            {
                _SubscribedBody.PropertyChanged -= _Body_PropertyChanged;
            }
            _SubscribedBody = Box.Body;
            if (Box.Body != null)
            {
                // Removing the handler before adding it keeps it attached only once, even if it
                // was already on this body.
                Box.Body.PropertyChanged -= _Body_PropertyChanged;
                Box.Body.PropertyChanged += _Body_PropertyChanged;
            }
            RaisePropertyChanged(nameof(WorldCenterX));
            RaisePropertyChanged(nameof(WorldCenterY));
        }
    }

    private void _Body_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Rotation counts as well as Position because the center is offset from the body's origin
        // and turns with it.
        if (e.PropertyName == "Position" ||
            e.PropertyName == "Rotation")
        {
            RaisePropertyChanged(nameof(WorldCenterX));
            RaisePropertyChanged(nameof(WorldCenterY));
        }
    }
}
