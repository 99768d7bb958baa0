/*
 * Shows a sphere body's center X and Y as bindable values and keeps them in step with the body's
 * Position. Initialize picks up the sphere and subscribes to its body's changes before building
 * the UI, and Cleanup removes that handler. Setters write Position back; body Position changes
 * re-raise both values.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Interaction.Panels;
using TELVIBEX.Occt;

namespace TELVIBEX.Interaction.Editors.Shapes;

/// <summary>球体属性面板</summary>
public partial class SpherePropertyPanel : PropertyPanel
{
    public Sphere? Sphere { get; private set; }

    /// <summary>
    /// A non-Sphere instance leaves Sphere null, so the getters return 0 and the setters do
    /// nothing.
    /// </summary>
    public override void Initialize(Common.BaseObject instance)
    {
        Sphere = instance as Sphere;
        if (Sphere?.Body != null)
        {
            Sphere.Body.PropertyChanged += _Body_PropertyChanged;
        }
        InitializeComponent();
    }

    /// <summary>
    /// Undoes only the subscription made in Initialize; Sphere stays assigned.
    /// </summary>
    public override void Cleanup()
    {
        if (Sphere?.Body != null)
        {
            Sphere.Body.PropertyChanged -= _Body_PropertyChanged;
        }
    }

    #region 绑定属性

    /// <summary>圆心X</summary>
    public double WorldCenterX
    {
        get
        {
            if (Sphere?.Body == null) return 0;
            return Sphere.Body.Position.X;
        }
        set
        {
            if (Sphere?.Body == null) return;
            var pos = Sphere.Body.Position;
            // Changes of 0.0001 or less are ignored, e.g. 1.00005 over 1.0 causes no write or
            // notification.
            if (System.Math.Abs(pos.X - value) > 0.0001)
            {
                pos.X = value;
                Sphere.Body.Position = pos;
                RaisePropertyChanged(nameof(WorldCenterX));
            }
        }
    }

    /// <summary>圆心Y</summary>
    public double WorldCenterY
    {
        get
        {
            if (Sphere?.Body == null) return 0;
            return Sphere.Body.Position.Y;
        }
        set
        {
            if (Sphere?.Body == null) return;
            var pos = Sphere.Body.Position;
            if (System.Math.Abs(pos.Y - value) > 0.0001)
            {
                pos.Y = value;
                Sphere.Body.Position = pos;
                RaisePropertyChanged(nameof(WorldCenterY));
            }
        }
    }

    #endregion

    #region 响应 Body 属性变更

    private void _Body_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only a Position change refreshes both coordinates; other body properties are ignored.
        if (e.PropertyName == "Position")
        {
            RaisePropertyChanged(nameof(WorldCenterX));
            RaisePropertyChanged(nameof(WorldCenterY));
        }
    }

    #endregion
}
