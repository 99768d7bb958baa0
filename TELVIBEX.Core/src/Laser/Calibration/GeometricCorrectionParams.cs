/*
 * Holds nine geometric correction coefficients as properties that report each change through
 * RaisePropertyChanged, and maps a point through them in Apply. Apply uses a fixed order:
 * rotation, trapezoid, radial bulge, shear, then scale and offset. Each step reads the previous
 * step's output, so reordering steps changes results. With the defaults (scales 1, everything else
 * 0), Apply returns its input unchanged.
 */
using TELVIBEX.Common;

namespace TELVIBEX.Core.Laser.Calibration;

/// <summary>
/// 几何校正参数，包含缩放、偏移、旋转、倾斜和梯形校正等
/// </summary>
public class GeometricCorrectionParams : BaseObject
{
    /// <summary>
    /// X轴方向的缩放比例，默认为1.0
    /// </summary>
    private double _scaleX = 1.0;

    /// <summary>
    /// X轴方向的缩放比例，默认为1.0
    /// </summary>
    public double ScaleX
    {
        get => _scaleX;
        set
        {
            // Each setter stores the value and then notifies with its own property name; no range
            // check is made, so zero or negative scales reach Apply as they are.
            _scaleX = value;
            RaisePropertyChanged(nameof(ScaleX));
        }
    }

    /// <summary>
    /// Y轴方向的缩放比例，默认为1.0
    /// </summary>
    private double _scaleY = 1.0;

    /// <summary>
    /// Y轴方向的缩放比例，默认为1.0
    /// </summary>
    public double ScaleY
    {
        get => _scaleY;
        set
        {
            _scaleY = value;
            RaisePropertyChanged(nameof(ScaleY));
        }
    }

    /// <summary>
    /// X轴方向的偏移量
    /// </summary>
    private double _offsetX;

    /// <summary>
    /// X轴方向的偏移量
    /// </summary>
    public double OffsetX
    {
        get => _offsetX;
        set
        {
            _offsetX = value;
            RaisePropertyChanged(nameof(OffsetX));
        }
    }

    /// <summary>
    /// Y轴方向的偏移量
    /// </summary>
    private double _offsetY;

    /// <summary>
    /// Y轴方向的偏移量
    /// </summary>
    public double OffsetY
    {
        get => _offsetY;
        set
        {
            _offsetY = value;
            RaisePropertyChanged(nameof(OffsetY));
        }
    }

    /// <summary>
    /// 旋转角度（以弧度为单位）
    /// </summary>
    private double _rotation;

    /// <summary>
    /// 旋转角度（以弧度为单位）
    /// </summary>
    public double Rotation
    {
        get { return _rotation; }
        set
        {
            _rotation = value;
            RaisePropertyChanged(nameof(Rotation));
        }
    }

    /// <summary>
    /// X轴的倾斜系数
    /// </summary>
    private double _shearX;

    /// <summary>
    /// X轴的倾斜系数
    /// </summary>
    public double ShearX
    {
        get { return _shearX; }
        set
        {
            _shearX = value;
            RaisePropertyChanged(nameof(ShearX));
        }
    }

    /// <summary>
    /// Y轴的倾斜系数
    /// </summary>
    private double _shearY;

    /// <summary>
    /// Y轴的倾斜系数
    /// </summary>
    public double ShearY
    {
        get { return _shearY; }
        set
        {
            _shearY = value;
            RaisePropertyChanged(nameof(ShearY));
        }
    }

    /// <summary>
    /// X轴的梯形校正系数
    /// </summary>
    private double _trapezoidX;

    /// <summary>
    /// X轴的梯形校正系数
    /// </summary>
    public double TrapezoidX
    {
        get { return _trapezoidX; }
        set
        {
            _trapezoidX = value;
            RaisePropertyChanged(nameof(TrapezoidX));
        }
    }

    /// <summary>
    /// Y轴的梯形校正系数
    /// </summary>
    private double _trapezoidY;

    /// <summary>
    /// Y轴的梯形校正系数
    /// </summary>
    public double TrapezoidY
    {
        get { return _trapezoidY; }
        set
        {
            _trapezoidY = value;
            RaisePropertyChanged(nameof(TrapezoidY));
        }
    }

    /// <summary>
    /// 弯曲因子，用于控制非线性变形
    /// </summary>
    private double _bulgeFactor;

    /// <summary>
    /// 弯曲因子，用于控制非线性变形
    /// </summary>
    public double BulgeFactor
    {
        get { return _bulgeFactor; }
        set
        {
            _bulgeFactor = value;
            RaisePropertyChanged(nameof(BulgeFactor));
        }
    }

    /// <summary>
    /// 对给定坐标(x, y)应用几何变换并返回变换后的坐标
    /// </summary>
    /// <param name="x">原始X坐标</param>
    /// <param name="y">原始Y坐标</param>
    /// <returns>变换后的坐标(x, y)</returns>
    public (double x, double y) Apply(double x, double y)
    {
        // 1. 旋转
        double xr = x * Math.Cos(Rotation) - y * Math.Sin(Rotation);
        // Both rotated values come from the original x and y. With Rotation = π/2, (1, 0) maps to
        // about (0, 1).
        double yr = x * Math.Sin(Rotation) + y * Math.Cos(Rotation);

        // 2. 梯形预补偿
        double xt = xr * (1 - TrapezoidX * yr);
        // Each axis is scaled by the other rotated coordinate: with TrapezoidX = 0.01 and yr = 20,
        // xt = xr × 0.8.
        double yt = yr * (1 - TrapezoidY * xr);

        // 3. 非线性弯曲（鼓形征）
        double r2 = xt * xt + yt * yt;
        // The factor grows with squared distance from the origin in input units: BulgeFactor 0.001
        // at (3, 4) gives r2 = 25 and a factor of 1.025, so the point becomes (3.075, 4.1).
        double bulge = 1 + BulgeFactor * r2;
        double xb = xt * bulge;
        double yb = yt * bulge;

        // 4. 倾斜
        double xs = xb + ShearX * yb;
        // ys uses xb rather than xs, so both shears act on the same bulged point.
        double ys = yb + ShearY * xb;

        // 5. 缩放 + 偏移
        double xFinal = xs * ScaleX + OffsetX;
        // The offset is added after scaling, so it is not multiplied by ScaleX or ScaleY.
        double yFinal = ys * ScaleY + OffsetY;

        return (xFinal, yFinal);
    }
}
