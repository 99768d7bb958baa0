using TELVIBEX.Occt;
using Color = TELVIBEX.Common.Color;
using ColorExtensions = TELVIBEX.Core.ColorExtensions;

namespace TELVIBEX.Interaction.Visual;

/// <summary>
/// A guide circle, or an arc of it, drawn in a HintStyle.
/// </summary>
public partial class HintCircle : Hint
{
    readonly HintStyle _Style;
    AIS_Shape _AisShape;
    gp_Circ _Circle;
    Color _Color = new Color(0.753f, 0.753f, 0.753f);
    bool _HasColor;
    // The visible range in degrees; the full circle until SetRange narrows it.
    double _StartAngle, _EndAngle = 360.0;

    public HintCircle(WorkspaceController workspaceController, HintStyle style)
        : base(workspaceController)
    {
        _Style = style;
        IsSelectable = false;
    }

    public override AIS_InteractiveObject AisObject => _AisShape;

    public Color Color
    {
        get => _Color;
        set
        {
            _Color = value;
            _HasColor = true;
            if (_AisShape != null)
            {
                _AisShape.SetColor(ColorExtensions.ToQuantityColor(value));
                Display(_AisShape);
            }
        }
    }

    public void Set(gp_Circ circle)
    {
        _Circle = circle;
        Update();
    }

    /// <summary>
    /// Limits the circle to the arc between two angles, in degrees from the circle's X direction.
    /// </summary>
    public void SetRange(double startAngle, double endAngle)
    {
        _StartAngle = startAngle;
        _EndAngle = endAngle;
        Update();
    }

    public override void Update()
    {
        if (_Circle == null || _Circle.Radius() < 1e-9 || Math.Abs(_EndAngle - _StartAngle) < 1e-9)
        {
            Remove();
            return;
        }
        var edge = Math.Abs(_EndAngle - _StartAngle) >= 360.0
            ? new BRepBuilderAPI_MakeEdge(_Circle).Edge()
            : new BRepBuilderAPI_MakeEdge(_Circle, _StartAngle * Math.PI / 180.0, _EndAngle * Math.PI / 180.0).Edge();
        if (_AisShape == null)
        {
            _AisShape = new AIS_Shape(edge);
            SetAspects(_AisShape, _Style);
            if (_HasColor)
                _AisShape.SetColor(ColorExtensions.ToQuantityColor(_Color));
            if (_Style.HasFlag(HintStyle.Topmost))
                _AisShape.SetZLayer((int)Graphic3d_ZLayerId.Graphic3d_ZLayerId_Topmost);
            RaiseAisObjectChanged(this);
        }
        else
        {
            _AisShape.Set(edge);
        }
        Display(_AisShape);
    }
}
