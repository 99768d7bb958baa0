/*
 * Bowl models a solid spherical shell set by outer radius, thickness, a latitude band in degrees
 * and a sweep angle about the axis. Each property setter runs the same sequence: skip if the value
 * is unchanged, record undo under the property name before the field changes, store a floored or
 * clamped value, call Invalidate, then raise change notification. CreateSphereShape turns a radius
 * and radian angles into an OCCT sphere solid, with or without a sector cut.
 */
using TELVIBEX.Common;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Shapes;

/// <summary>
/// 半球体，提供球冠（上部）或球底（下部）功能
/// </summary>
[SerializeType]
public sealed partial class Bowl : Shape
{
    /// <summary>
    /// Backing fields; the setters keep Radius and Thickness above zero, SegmentAngle in 0–360 and
    /// both latitudes in -90–90.
    /// </summary>
    private double _Radius;
    private double _Thickness;
    private double _MaxLatitude;
    private double _MinLatitude;
    private double _SegmentAngle;

    /// <summary>
    /// 获取或设置半球体的外径
    /// </summary>
    [SerializeMember]
    public double Radius
    {
        get => _Radius;
        set
        {
            if (_Radius != value)
            {
                SaveUndo(nameof(Radius));
                // Any non-positive input is stored as 0.001, so -5 or 0 both become 0.001.
                _Radius = value > 0 ? value : 0.001;
                Invalidate();
                RaisePropertyChanged(nameof(Radius));
            }
        }
    }

    /// <summary>
    /// 获取或设置半球体的厚度
    /// </summary>
    [SerializeMember]
    public double Thickness
    {
        get => _Thickness;
        set
        {
            if (_Thickness != value)
            {
                SaveUndo(nameof(Thickness));
                _Thickness = value > 0 ? value : 0.001;
                Invalidate();
                RaisePropertyChanged(nameof(Thickness));
            }
        }
    }

    /// <summary>
    /// 获取或设置半球体的圆弧角度（0-360°）
    /// </summary>
    [SerializeMember]
    public double SegmentAngle
    {
        get => _SegmentAngle;
        set
        {
            if (_SegmentAngle != value)
            {
                SaveUndo(nameof(SegmentAngle));
                // Out-of-range sweeps are clamped, so 400 is stored as 360 and -10 as 0.
                _SegmentAngle = value.Clamp(0, 360);
                Invalidate();
                RaisePropertyChanged(nameof(SegmentAngle));
            }
        }
    }

    /// <summary>
    /// 获取或设置半球体上部的角度
    /// </summary>
    [SerializeMember]
    public double MaxLatitude
    {
        get => _MaxLatitude;
        set
        {
            if (_MaxLatitude != value)
            {
                SaveUndo(nameof(MaxLatitude));
                // Latitudes are clamped to -90–90 degrees, e.g. 120 becomes 90.
                _MaxLatitude = value.Clamp(-90, 90);
                Invalidate();
                RaisePropertyChanged(nameof(MaxLatitude));
            }
        }
    }

    /// <summary>
    /// 获取或设置半球体下部的角度
    /// </summary>
    [SerializeMember]
    public double MinLatitude
    {
        get => _MinLatitude;
        set
        {
            if (_MinLatitude != value)
            {
                SaveUndo(nameof(MinLatitude));
                _MinLatitude = value.Clamp(-90, 90);
                Invalidate();
                RaisePropertyChanged(nameof(MinLatitude));
            }
        }
    }

    public override ShapeType ShapeType => ShapeType.Solid;

    /// <summary>
    /// 创建半球体的静态方法
    /// </summary>
    /// <param name="radius">外径</param>
    /// <param name="thickness">厚度</param>
    public static Bowl Create(double radius, double thickness)
    {
        // The initializer writes the fields directly after the constructor runs, so no undo,
        // flooring or notification happens and the other fields keep their defaults of a 360°
        // sweep from -90 to 0.
        return new Bowl
        {
            _Radius = radius,
            _Thickness = thickness
        };
    }

    /// <summary>
    /// 无参构造函数，初始化半球体参数
    /// </summary>
    public Bowl()
    {
        // Defaults describe a full lower hemisphere shell of radius 1 and thickness 0.1.
        _Radius = 1;
        _Thickness = 0.1;
        _SegmentAngle = 360;
        _MaxLatitude = 0;
        _MinLatitude = -90;
    }

    /// <summary>
    /// 创建单个球冠/球底的形状辅助方法
    /// </summary>
    /// <param name="currentRadius">球体半径</param>
    /// <param name="bottomAngleRad">底部角度（弧度）</param>
    /// <param name="topAngleRad">顶部角度（弧度）</param>
    /// <param name="segAngleRad">扇形角度（弧度，可选，null表示无扇形截取）</param>
    /// <returns>生成的球体实体形状</returns>
    private TopoDS_Shape CreateSphereShape(double currentRadius, double bottomAngleRad, double topAngleRad, double? segAngleRad)
    {
        // A null segment selects the overload with no sector argument; otherwise the sphere is cut
        // to the given sweep.
        return segAngleRad.HasValue
            ? new BRepPrimAPI_MakeSphere(currentRadius, bottomAngleRad, topAngleRad, segAngleRad.Value).Solid()
            : new BRepPrimAPI_MakeSphere(currentRadius, bottomAngleRad, topAngleRad).Solid();
    }
}
