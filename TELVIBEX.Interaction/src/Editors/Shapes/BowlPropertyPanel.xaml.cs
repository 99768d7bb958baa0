/*
 * Exposes a Bowl's body position as two editable world coordinates for a property panel and keeps
 * them in step with the body. Initialize subscribes to the body's change notifications before
 * building the UI, and Cleanup detaches that handler. When the body reports a Position change, the
 * handler re-raises it as changes to WorldCenterX and WorldCenterY.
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
/// Property panel for TELVIBEX.Core.Shapes.Bowl
/// </summary>
public partial class BowlPropertyPanel : PropertyPanel
{
    /// <summary>
    /// Gets the Bowl shape being inspected
    /// </summary>
    public TELVIBEX.Core.Shapes.Bowl Bowl { get; private set; }

    public override void Initialize(BaseObject instance)
    {
        // An instance that is not a Bowl leaves Bowl null, so both getters return 0 and both
        // setters do nothing.
        Bowl = instance as TELVIBEX.Core.Shapes.Bowl;
        if (Bowl?.Body != null)
        {
            Bowl.Body.PropertyChanged += _Body_PropertyChanged;
        }
        InitializeComponent();
    }

    public override void Cleanup()
    {
        if (Bowl?.Body != null)
        {
            Bowl.Body.PropertyChanged -= _Body_PropertyChanged;
        }
    }

    public double WorldCenterX
    {
        get
        {
            if (Bowl?.Body == null) return 0;
            return Bowl.Body.Position.X;
        }
        set
        {
            if (Bowl?.Body == null) return;
            
            var currentPos = Bowl.Body.Position;
            // A value within 0.0001 of the current X is ignored, so an edit at rounding level
            // causes no write and no notification.
            if (Math.Abs(currentPos.X - value) > 0.0001)
            {
                currentPos.X = value;
                Bowl.Body.Position = currentPos;
                // The body handler also raises this name when the body reports Position, so a
                // binding can see two notifications for one edit.
                RaisePropertyChanged(nameof(WorldCenterX));
            }
        }
    }

    public double WorldCenterY
    {
        get
        {
            if (Bowl?.Body == null) return 0;
            return Bowl.Body.Position.Y;
        }
        set
        {
            if (Bowl?.Body == null) return;
            
            var currentPos = Bowl.Body.Position;
            if (Math.Abs(currentPos.Y - value) > 0.0001)
            {
                currentPos.Y = value;
                Bowl.Body.Position = currentPos;
                RaisePropertyChanged(nameof(WorldCenterY));
            }
        }
    }

    private void _Body_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == "Position")
        {
            RaisePropertyChanged(nameof(WorldCenterX));
            RaisePropertyChanged(nameof(WorldCenterY));
        }
    }
}
