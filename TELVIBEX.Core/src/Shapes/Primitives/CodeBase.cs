/*
 * Defines the shared base for barcode and matrix-code shapes: serialized, undoable properties hold
 * the content, format, size, quiet zones, Data Matrix options and user-defined grid options, and
 * their setters save undo, invalidate and raise change notification. MakeInternal turns the
 * evaluated content into geometry. It gets a flat shape and frame size from
 * MakeFlatShapeWithFrame, centers the shape on the frame middle, applies mirror, scale and skew
 * around the shape's lower-left bound, completes the outline display source, and can project the
 * result onto a 3D backing model. Encoding helpers turn content into rows of module bytes and then
 * into a CodeMatrix with margins; Code 128 A/B/C and POSTNET have their own row builders. Display
 * bounds, GetDimensions and SetDimensions all work from the current code frame dimensions, so they
 * match the centered geometry.
 */
using System.Text;
using System.Reflection;
using TELVIBEX.Occt;
using TELVIBEX.Common;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core.Auxiliary;
using TELVIBEX.Core.Laser;
using System.Runtime.CompilerServices;
using CoelWu.Zint.Net;

namespace TELVIBEX.Core.Shapes.Primitives;

/// <summary>
/// 条形码基类，用于绘制各种一维码和二维码
/// </summary>
[SerializeType]
public abstract partial class CodeBase : Text, IResizableShape, IDisplayPoint2DProvider
{
    /// <summary>
    /// Starting value of DataMatrixRectangleModuleRatio; the property setter keeps later values
    /// within 0.05 to 1.
    /// </summary>
    public const double DefaultDataMatrixRectangleModuleRatio = 0.62;

    protected String _Content = "1314520";

    /// <summary>
    /// Setter pattern used by every property below: assigning the current value does nothing and
    /// records no undo step. A real change saves undo under the property name before the field
    /// changes, then invalidates the built geometry so the next build uses the new value, then
    /// notifies listeners.
    /// </summary>
    [SerializeMember]
    public String Content
    {
        get { return _Content; }
        set
        {
            if (_Content != value)
            {
                SaveUndo(nameof(Content));
                _Content = value;
                Invalidate();
                RaisePropertyChanged(nameof(Content));
            }
        }
    }
    private string _UserDefineMatrixContent = "";
    /// <summary>
    /// 自定义点阵编辑器内容
    /// </summary>
    [SerializeMember]
    public string UserDefineMatrixContent
    {
        get { return _UserDefineMatrixContent; }
        set
        {
            // Null is stored as an empty string, so the getter never returns null and null and ""
            // count as the same value.
            string val = value ?? "";
            if (_UserDefineMatrixContent != val)
            {
                SaveUndo(nameof(UserDefineMatrixContent));
                _UserDefineMatrixContent = val;
                Invalidate();
                RaisePropertyChanged(nameof(UserDefineMatrixContent));
            }
        }
    }
    private bool _Invert;
    /// <summary>
    /// 反色
    /// </summary>
    [SerializeMember]
    public bool Invert
    {
        get { return _Invert; }
        set
        {
            if (_Invert != value)
            {
                SaveUndo(nameof(Invert));
                _Invert = value;
                Invalidate();
                RaisePropertyChanged(nameof(Invert));
            }
        }
    }

    protected BarcodeFormat _Format;

    [SerializeMember]
    public BarcodeFormat Format
    {
        get { return _Format; }
        set
        {
            if (_Format != value)
            {
                SaveUndo(nameof(Format));
                _Format = value;
                Invalidate();
                RaisePropertyChanged(nameof(Format));
            }
        }
    }

    protected double _Width = 10;

    [SerializeMember]
    public double CodeWidth
    {
        get { return _Width; }
        set
        {
            if (_Width != value)
            {
                SaveUndo(nameof(CodeWidth));
                _Width = value;
                Invalidate();
                RaisePropertyChanged(nameof(CodeWidth));
            }
        }
    }

    protected double _Height = 10;

    [SerializeMember]
    public double CodeHeight
    {
        get { return _Height; }
        set
        {
            if (_Height != value)
            {
                SaveUndo(nameof(CodeHeight));
                _Height = value;
                Invalidate();
                RaisePropertyChanged(nameof(CodeHeight));
            }
        }
    }

    private bool _GenerateFaces;

    [SerializeMember]
    public bool GenerateFaces
    {
        get { return _GenerateFaces; }
        set
        {
            if (_GenerateFaces != value)
            {
                SaveUndo(nameof(GenerateFaces));
                _GenerateFaces = value;
                Invalidate();
                RaisePropertyChanged(nameof(GenerateFaces));
            }
        }
    }

    /// <summary>
    /// Backing fields for the Data Matrix, quiet-zone and user-defined grid options; the ranges
    /// each one keeps are enforced in the matching property setters below.
    /// </summary>
    private int _DataMatrixErrorCorrectionLevel = 0;
    private DataMatrixDrawMode _DataMatrixDrawMode = DataMatrixDrawMode.Contour;
    private int _DataMatrixDotMultiplier = 1;
    private double _DataMatrixRectangleModuleRatio = DefaultDataMatrixRectangleModuleRatio;
    private bool _DataMatrixBlackWhiteInvert;
    private DataMatrixSize? _DataMatrixSymbolSize;
    private bool _DataMatrixDeleteCenter;
    private int _DataMatrixDeleteCenterCount = 5;
    private double _QuietZoneTopRatio = 10;
    private double _QuietZoneLeftRatio = 10;
    private double _QuietZoneRightRatio = 10;
    private double _QuietZoneBottomRatio = 10;
    private int _DataMatrixEncoding = 0;
    private int _UserDefineRows = 10;
    private int _UserDefineColumns = 10;
    private int _UserDefineDataMode = 0;
    private DirectCodeGeometry _DirectCodeGeometryCache;
    private long _DirectCodeGeometrySignature = -1;
    private long _QrModuleGeometrySignature;
    private OutlineDisplaySource _OutlineDisplaySource;
    private OutlineDisplaySource _DirectOutlineDisplaySource;

    [SerializeMember]
    public int DataMatrixErrorCorrectionLevel
    {
        get { return _DataMatrixErrorCorrectionLevel; }
        set
        {
            // Values outside 0 to 8 are pulled to the nearest end, e.g. 12 is stored as 8 and -3
            // as 0. Assigning an out-of-range value whose clamped result equals the current level
            // records no undo step.
            int clamped = Math.Max(0, Math.Min(8, value));
            if (_DataMatrixErrorCorrectionLevel != clamped)
            {
                SaveUndo(nameof(DataMatrixErrorCorrectionLevel));
                _DataMatrixErrorCorrectionLevel = clamped;
                Invalidate();
                RaisePropertyChanged(nameof(DataMatrixErrorCorrectionLevel));
            }
        }
    }

    [SerializeMember]
    public DataMatrixDrawMode DataMatrixDrawMode
    {
        get { return _DataMatrixDrawMode; }
        set
        {
            if (_DataMatrixDrawMode != value)
            {
                SaveUndo(nameof(DataMatrixDrawMode));
                _DataMatrixDrawMode = value;
                Invalidate();
                RaisePropertyChanged(nameof(DataMatrixDrawMode));
            }
        }
    }

    [SerializeMember]
    public int DataMatrixDotMultiplier
    {
        get { return _DataMatrixDotMultiplier; }
        set
        {
            // The multiplier stays within 1 to 5; e.g. 0 becomes 1 and 9 becomes 5.
            int clamped = Math.Max(1, Math.Min(5, value));
            if (_DataMatrixDotMultiplier != clamped)
            {
                SaveUndo(nameof(DataMatrixDotMultiplier));
                _DataMatrixDotMultiplier = clamped;
                Invalidate();
                RaisePropertyChanged(nameof(DataMatrixDotMultiplier));
            }
        }
    }

    [SerializeMember]
    public double DataMatrixRectangleModuleRatio
    {
        get { return _DataMatrixRectangleModuleRatio; }
        set
        {
            // The ratio stays within 0.05 to 1. A tolerance of 1e-9 is used instead of exact
            // equality, so tiny floating-point differences neither create undo steps nor trigger a
            // rebuild.
            double clamped = Math.Max(0.05d, Math.Min(1d, value));
            if (Math.Abs(_DataMatrixRectangleModuleRatio - clamped) > 1e-9)
            {
                SaveUndo(nameof(DataMatrixRectangleModuleRatio));
                _DataMatrixRectangleModuleRatio = clamped;
                Invalidate();
                RaisePropertyChanged(nameof(DataMatrixRectangleModuleRatio));
            }
        }
    }

    [SerializeMember]
    public bool DataMatrixBlackWhiteInvert
    {
        get { return _DataMatrixBlackWhiteInvert; }
        set
        {
            if (_DataMatrixBlackWhiteInvert != value)
            {
                SaveUndo(nameof(DataMatrixBlackWhiteInvert));
                _DataMatrixBlackWhiteInvert = value;
                Invalidate();
                RaisePropertyChanged(nameof(DataMatrixBlackWhiteInvert));
            }
        }
    }

    [SerializeMember]
    public DataMatrixSize? DataMatrixSymbolSize
    {
        get { return _DataMatrixSymbolSize; }
        set
        {
            // Nullable comparison: null and a set size differ, and two equal sizes are treated as
            // no change.
            if (_DataMatrixSymbolSize != value)
            {
                SaveUndo(nameof(DataMatrixSymbolSize));
                _DataMatrixSymbolSize = value;
                Invalidate();
                RaisePropertyChanged(nameof(DataMatrixSymbolSize));
            }
        }
    }

    [SerializeMember]
    public bool DataMatrixDeleteCenter
    {
        get { return _DataMatrixDeleteCenter; }
        set
        {
            if (_DataMatrixDeleteCenter != value)
            {
                SaveUndo(nameof(DataMatrixDeleteCenter));
                _DataMatrixDeleteCenter = value;
                Invalidate();
                RaisePropertyChanged(nameof(DataMatrixDeleteCenter));
            }
        }
    }

    [SerializeMember]
    public int DataMatrixDeleteCenterCount
    {
        get { return _DataMatrixDeleteCenterCount; }
        set
        {
            // The count stays within 1 to 99.
            int clamped = Math.Max(1, Math.Min(99, value));
            if (_DataMatrixDeleteCenterCount != clamped)
            {
                SaveUndo(nameof(DataMatrixDeleteCenterCount));
                _DataMatrixDeleteCenterCount = clamped;
                Invalidate();
                RaisePropertyChanged(nameof(DataMatrixDeleteCenterCount));
            }
        }
    }

    [SerializeMember]
    public double QuietZoneTopRatio
    {
        get { return _QuietZoneTopRatio; }
        set
        {
            // Negative ratios are stored as 0, and the comparison uses the clamped value, so
            // assigning -5 when the ratio is already 0 records nothing. The same rule holds for
            // the left, right and bottom ratios.
            value = Math.Max(0d, value);
            if (_QuietZoneTopRatio != value)
            {
                SaveUndo(nameof(QuietZoneTopRatio));
                _QuietZoneTopRatio = Math.Max(0d, value);
                Invalidate();
                RaisePropertyChanged(nameof(QuietZoneTopRatio));
            }
        }
    }

    [SerializeMember]
    public double QuietZoneLeftRatio
    {
        get { return _QuietZoneLeftRatio; }
        set
        {
            value = Math.Max(0d, value);
            if (_QuietZoneLeftRatio != value)
            {
                SaveUndo(nameof(QuietZoneLeftRatio));
                _QuietZoneLeftRatio = Math.Max(0d, value);
                Invalidate();
                RaisePropertyChanged(nameof(QuietZoneLeftRatio));
            }
        }
    }

    [SerializeMember]
    public double QuietZoneRightRatio
    {
        get { return _QuietZoneRightRatio; }
        set
        {
            value = Math.Max(0d, value);
            if (_QuietZoneRightRatio != value)
            {
                SaveUndo(nameof(QuietZoneRightRatio));
                _QuietZoneRightRatio = Math.Max(0d, value);
                Invalidate();
                RaisePropertyChanged(nameof(QuietZoneRightRatio));
            }
        }
    }

    [SerializeMember]
    public double QuietZoneBottomRatio
    {
        get { return _QuietZoneBottomRatio; }
        set
        {
            value = Math.Max(0d, value);
            if (_QuietZoneBottomRatio != value)
            {
                SaveUndo(nameof(QuietZoneBottomRatio));
                _QuietZoneBottomRatio = Math.Max(0d, value);
                Invalidate();
                RaisePropertyChanged(nameof(QuietZoneBottomRatio));
            }
        }
    }

    [SerializeMember]
    public int DataMatrixEncoding
    {
        get { return _DataMatrixEncoding; }
        set
        {
            // The selector stays within 0 to 8, which is exactly the set of cases handled in
            // ConvertContentForEncoding.
            int clamped = Math.Max(0, Math.Min(8, value));
            if (_DataMatrixEncoding != clamped)
            {
                SaveUndo(nameof(DataMatrixEncoding));
                _DataMatrixEncoding = clamped;
                Invalidate();
                RaisePropertyChanged(nameof(DataMatrixEncoding));
            }
        }
    }

    [SerializeMember]
    public int UserDefineRows
    {
        get { return _UserDefineRows; }
        set
        {
            // Rows and columns of the user-defined grid each stay within 1 to 144.
            int clamped = Math.Max(1, Math.Min(144, value));
            if (_UserDefineRows != clamped)
            {
                SaveUndo(nameof(UserDefineRows));
                _UserDefineRows = clamped;
                Invalidate();
                RaisePropertyChanged(nameof(UserDefineRows));
            }
        }
    }

    [SerializeMember]
    public int UserDefineColumns
    {
        get { return _UserDefineColumns; }
        set
        {
            int clamped = Math.Max(1, Math.Min(144, value));
            if (_UserDefineColumns != clamped)
            {
                SaveUndo(nameof(UserDefineColumns));
                _UserDefineColumns = clamped;
                Invalidate();
                RaisePropertyChanged(nameof(UserDefineColumns));
            }
        }
    }

    [SerializeMember]
    public int UserDefineDataMode
    {
        get { return _UserDefineDataMode; }
        set
        {
            // Only 0 and 1 are stored; every other value is pulled to the nearer of the two.
            int clamped = Math.Max(0, Math.Min(1, value));
            if (_UserDefineDataMode != clamped)
            {
                SaveUndo(nameof(UserDefineDataMode));
                _UserDefineDataMode = clamped;
                Invalidate();
                RaisePropertyChanged(nameof(UserDefineDataMode));
            }
        }
    }

    /// <summary>
    /// Re-encodes content into the byte form chosen by DataMatrixEncoding and returns it as a
    /// string with one char per byte. Null and empty input are returned unchanged.
    /// </summary>
    protected string ConvertContentForEncoding(string content)
    {
        if (string.IsNullOrEmpty(content))
        {
            return content;
        }

        // Selector 8 returns the text untouched, so its chars stay UTF-16 code units and are not
        // split into bytes.
        if (_DataMatrixEncoding == 8) // UTF-8
        {
            return content;
        }

        Encoding? encoding;
        switch (_DataMatrixEncoding)
        {
            // Selector 0 also uses UTF-8 but, unlike 8, goes through the byte split below. For
            // example, "é" becomes the two chars U+00C3 U+00A9.
            case 0: // Auto
                encoding = Encoding.UTF8;
                break;
            case 1: // CP1252
                encoding = Encoding.GetEncoding(1252);
                break;
            case 2: // ISO 8859-1
                encoding = Encoding.GetEncoding("ISO-8859-1");
                break;
            case 3: // Shift-JIS
                encoding = Encoding.GetEncoding(932);
                break;
            case 4: // EUC-KR
                encoding = Encoding.GetEncoding(949);
                break;
            case 5: // GB2312
                encoding = Encoding.GetEncoding(936);
                break;
            case 6: // Big5
                encoding = Encoding.GetEncoding(950);
                break;
            case 7: // GB18030
                encoding = Encoding.GetEncoding("GB18030");
                break;
            default:
                encoding = Encoding.UTF8;
                break;
        }

        // Each byte is widened to a char with the same numeric value 0 to 255. For example, with
        // CP1252 "é" becomes the single byte 0xE9, which comes back as char U+00E9.
        byte[] bytes = encoding.GetBytes(content);
        char[] chars = new char[bytes.Length];
        for (int i = 0; i < bytes.Length; i++)
        {
            chars[i] = (char)bytes[i];
        }

        return new string(chars);
    }

    /// <summary>
    /// Converts a quiet-zone ratio to a whole number of margin modules. Zero or negative ratios
    /// give 0, and halves round away from zero, so 2.5 gives 3, 2.4 gives 2 and 0.4 gives 0.
    /// </summary>
    protected static int RatioToModules(double ratio)
    {
        if (ratio <= 0)
        {
            return 0;
        }

        return (int)Math.Round(ratio, MidpointRounding.AwayFromZero);
    }

    public override ShapeType ShapeType
    {
        get { return ShapeType.Sketch; }
    }

    protected abstract bool MakeFlatShape(out TopoDS_Shape flatShape);

    /// <summary>
    /// Runs the base deserialization hook before the format check below.
    /// </summary>
    public override void OnDeserialized(SerializationContext context)
    {
        base.OnDeserialized(context);
        if (_Format == BarcodeFormat.DATA_MATRIX_ECC_200)
        {
            _Format = BarcodeFormat.DATA_MATRIX_ECC_200;
        }
    }

    /// <summary>
    /// Bounds are centered on the origin, matching the centering step in MakeInternal. For example,
    /// a 20 by 10 frame gives (-10, -5, 10, 5).
    /// </summary>
    public override DisplayBounds2D GetDisplayBounds()
    {
        (double width, double height) = GetCurrentCodeFrameDimensions();
        // A QrCode using a fixed cell size whose frame size is not a positive finite number
        // reports empty bounds instead of falling back to the base text bounds.
        if (this is QrCode qrCode && qrCode.UsesFixedCellSize)
        {
            if (!double.IsFinite(width) || !double.IsFinite(height) || width <= 0 || height <= 0)
            {
                return DisplayBounds2D.Empty;
            }
        }

        // A frame at or below 1e-9 in either direction defers to the base class bounds.
        if (width <= 1e-9 || height <= 1e-9)
        {
            return base.GetDisplayBounds();
        }

        return new DisplayBounds2D(-width / 2, -height / 2, width / 2, height / 2);
    }

    /// <summary>
    /// Resolves the text to encode: the stored Content when auto text is off; otherwise the
    /// evaluated auto-text configuration list when it has entries, or the single AutoText when it
    /// does not.
    /// </summary>
    protected string GetEffectiveCodeContent()
    {
        string content;
        if (!AutoTextEnabled)
        {
            content = _Content;
        }
        else
        {
            IReadOnlyList<AutoTextConfig> configs = GetEffectiveAutoTextConfigs();
            content = configs != null && configs.Count > 0
                ? AutoTextEngine.EvaluateMany(configs)
                : AutoTextEngine.Evaluate(AutoText);
        }

        // Every resolved value, including an empty one, is passed to ProductionLogTextCapture
        // before being returned, so each build and each caller of this method goes through that
        // call.
        ProductionLogTextCapture.Remember(this, content);
        return content;
    }

    /// <summary>
    /// 保留比例
    /// </summary>
    public bool KeepAspectRatio { get { return false; } }

    /// <summary>
    /// 获取条码的宽度和高度
    /// </summary>
    /// <param name="width">返回宽度</param>
    /// <param name="height">返回高度</param>
    public void GetDimensions(out double width, out double height)
    {
        (double frameWidth, double frameHeight) = GetCurrentCodeFrameDimensions();
        // Absolute values are used and each side is at least 0.001, so callers never get a zero or
        // negative size even when the frame reports one.
        width = Math.Max(Math.Abs(frameWidth), 0.001);
        height = Math.Max(Math.Abs(frameHeight), 0.001);
    }

    /// <summary>
    /// 设置条码的宽度和高度
    /// </summary>
    /// <param name="newWidth">新的宽度</param>
    /// <param name="newHeight">新的高度</param>
    public void SetDimensions(double newWidth, double newHeight)
    {
        // Negative sizes are taken as their magnitudes and each side is raised to at least 0.001,
        // so a request of (-4, 0) becomes (4, 0.001).
        newWidth = Math.Abs(newWidth);
        newHeight = Math.Abs(newHeight);

        // 确保最小尺寸
        if (newWidth < 0.001)
        {
            newWidth = 0.001;
        }
        if (newHeight < 0.001)
        {
            newHeight = 0.001;
        }

        // When ResizeCodeFrame reports that it handled the resize, CodeWidth and CodeHeight are
        // left alone and no undo step is recorded here.
        if (ResizeCodeFrame(newWidth, newHeight))
        {
            return;
        }

        // Changes below 1e-6 on both sides are ignored, so repeated resizes to the same size add
        // no undo entries.
        if (Math.Abs(_Width - newWidth) < 1e-6 && Math.Abs(_Height - newHeight) < 1e-6)
        {
            return;
        }

        // A single undo entry covers both dimensions, so one undo restores width and height
        // together.
        SaveUndo("SetDimensions", null);
        _Width = newWidth;
        _Height = newHeight;
        Invalidate();
        RaisePropertyChanged(nameof(CodeWidth));
        RaisePropertyChanged(nameof(CodeHeight));
    }

    /// <summary>
    /// Reports the minimum X and Y of the built geometry, building it first if needed. Both outputs
    /// stay 0 when no shape can be built or its box is void. The result includes any mirror, skew
    /// or 3D backing added by MakeInternal, because it is measured on the final BRep.
    /// </summary>
    public void GetBoundingBoxMin(out double minX, out double minY)
    {
        minX = 0;
        minY = 0;
        if (GetBRep() == null)
        {
            Make(Shape.MakeFlags.None);
        }

        TopoDS_Shape shape = GetBRep();
        if (shape == null)
        {
            return;
        }

        var box = new Bnd_Box();
        try
        {
            // If bounding-box computation throws, the TopoDSShapeExtensions box is used instead.
            BRepBndLib.Add(shape, box, true);
        }
        catch
        {
            box = TopoDSShapeExtensions.BoundingBox(shape);
        }

        if (box.IsVoid())
        {
            return;
        }

        double minZ = 0;
        double maxX = 0;
        double maxY = 0;
        double maxZ = 0;
        // Only the minimum corner is returned; the other coordinates are filled because
        // Bnd_Box.Get needs all six.
        box.Get(ref minX, ref minY, ref minZ, ref maxX, ref maxY, ref maxZ);
    }

    /// <summary>
    /// 内部创建方法
    /// </summary>
    /// <param name="flags">创建选项</param>
    /// <returns>是否创建成功</returns>
    protected override bool MakeInternal(Shape.MakeFlags flags)
    {
        // Cleared first so a build that fails at any step below leaves no outline from the
        // previous content.
        ClearOutlineDisplaySource();
        // Empty effective content, from either Content or evaluated auto text, produces no
        // geometry and the build reports failure.
        if (string.IsNullOrEmpty(GetEffectiveCodeContent()))
        {
            return false;
        }

        try
        {
            if (!MakeFlatShapeWithFrame(out TopoDS_Shape flatShape, out double frameWidth, out double frameHeight))
            {
                return false;
            }
            if (flatShape == null)
            {
                return false;
            }

            // 以条码框中心为原点
            Trsf centering = default;
            // Moves the frame's lower-left corner to (-w/2, -h/2), so a 30 by 20 frame spans
            // -15..15 and -10..10, matching GetDisplayBounds.
            centering.SetTranslation(new Vec(-frameWidth / 2, -frameHeight / 2, 0));
            BRep = flatShape.Moved(new TopLoc_Location(centering));
            // The same translation is kept as a 2D affine transform so the outline display source
            // follows the BRep.
            Affine2D outlineTransform = Affine2D.Translate(-frameWidth / 2, -frameHeight / 2);

            // The deformation runs only when mirror, flip, a skew above 1e-5 degrees, or a scale
            // differing from 1 by more than 1e-12 is present; otherwise the centered shape is used
            // as is.
            if (IsMirrored || IsFlippedY
                || Math.Abs(SkewAngle) > 1e-5 || Math.Abs(SkewAngleY) > 1e-5
                || Math.Abs(ScaleX - 1) > 1e-12 || Math.Abs(ScaleY - 1) > 1e-12)
            {
                // The pivot is the minimum corner of the centered shape's tight bounds, so that
                // corner stays fixed. When the bounds are void the pivot is the origin.
                double originX = 0;
                double originY = 0;
                var bounds = new Bnd_Box();
                BRepBndLib.AddOptimal(BRep, bounds, true, false);
                if (!bounds.IsVoid())
                {
                    Pnt cornerMin = bounds.CornerMin();
                    originX = cornerMin.X;
                    originY = cornerMin.Y;
                }

                // Mirroring and flipping are folded into the scale signs. For example, ScaleX 2
                // with IsMirrored gives -2.
                double scaleX = ScaleX * (IsMirrored ? -1 : 1);
                double scaleY = ScaleY * (IsFlippedY ? -1 : 1);

                // 缩放、镜像与倾斜
                var deform = new gp_GTrsf();
                // Linear part: x' = scaleX*x + tan(SkewAngle)*y and y' = tan(SkewAngleY)*x +
                // scaleY*y, with Z unchanged. A 45 degree SkewAngle shifts each point right by its
                // height above the pivot.
                deform.SetValue(1, 1, scaleX);
                deform.SetValue(1, 2, Math.Tan(SkewAngle.ToRad()));
                deform.SetValue(1, 3, 0);
                deform.SetValue(1, 4, 0);
                deform.SetValue(2, 1, Math.Tan(SkewAngleY.ToRad()));
                deform.SetValue(2, 2, scaleY);
                deform.SetValue(2, 3, 0);
                deform.SetValue(2, 4, 0);
                deform.SetValue(3, 1, 0);
                deform.SetValue(3, 2, 0);
                deform.SetValue(3, 3, 1);
                deform.SetValue(3, 4, 0);

                Trsf toOrigin = default;
                toOrigin.SetTranslation(new Vec(-originX, -originY, 0));
                Trsf fromOrigin = default;
                fromOrigin.SetTranslation(new Vec(originX, originY, 0));

                // Composed as fromOrigin * deform * toOrigin, so a point is moved to the pivot,
                // deformed, then moved back. With pivot (-5, -5) and ScaleX 2, the point (5, -5)
                // maps to (15, -5).
                var transform = new gp_GTrsf(fromOrigin);
                transform.Multiply(deform);
                transform.Multiply(new gp_GTrsf(toOrigin));

                // The general transform is applied with copying. If it does not finish, BRep and
                // outlineTransform both keep the undeformed centered result.
                var transformer = new BRepBuilderAPI_GTransform(BRep, transform, true);
                if (transformer.IsDone())
                {
                    BRep = transformer.Shape();
                    // The 2D part of the composed transform, rows 1 and 2 with translation column
                    // 4, is combined with the centering transform so outlines get the same mapping
                    // as the shape.
                    var affine = new Affine2D
                    {
                        M11 = transform.Value(1, 1),
                        M12 = transform.Value(1, 2),
                        Tx = transform.Value(1, 4),
                        M21 = transform.Value(2, 1),
                        M22 = transform.Value(2, 2),
                        Ty = transform.Value(2, 4)
                    };
                    outlineTransform = affine.Multiply(outlineTransform);
                }
            }

            // Runs before any 3D projection, so the outline uses the flat deformed mapping rather
            // than the projected geometry.
            CompleteOutlineDisplaySource(outlineTransform);

            // 3D 雕刻：投影到背景模型表面
            if (Engraving != null && Engraving.Enable3D)
            {
                BackingModel model = Engraving.Model3D;
                // Slope and cylinder backing models are skipped here, so for them the flat shape
                // is kept.
                if (model != null && model is not SlopeModel && model is not CylinderModel)
                {
                    var box = new Bnd_Box();
                    BRepBndLib.Add(BRep, box);
                    if (!box.IsVoid())
                    {
                        double xMin = 0;
                        double yMin = 0;
                        double zMin = 0;
                        double xMax = 0;
                        double yMax = 0;
                        double zMax = 0;
                        box.Get(ref xMin, ref yMin, ref zMin, ref xMax, ref yMax, ref zMax);

                        // The backing is sized to the code's bounds plus 2 on every side. For
                        // example, a 20 by 10 code gets a 24 by 14 backing centered on the code's
                        // box center at Z 0.
                        double margin = 2;
                        double backingWidth = (xMax - xMin) + margin * 2;
                        double backingHeight = (yMax - yMin) + margin * 2;
                        var center = new Pnt((xMin + xMax) / 2, (yMin + yMax) / 2, 0);
                        Trsf bodyTransform = Body?.GetTransformation() ?? Trsf.Identity;
                        TopoDS_Shape backing = Engraving.Model3D.MakeShape(backingWidth, backingHeight, center, bodyTransform);
                        if (backing != null)
                        {
                            // A shape with no edges is projected point by point when the backing
                            // is a solid and not a custom model; every other case uses the
                            // engraving projection with the body transform.
                            bool hasNoEdges = !new TopExp_Explorer(BRep, TopAbs_ShapeEnum.TopAbs_EDGE, TopAbs_ShapeEnum.TopAbs_SHAPE).More();

                            TopoDS_Shape projected;
                            if (hasNoEdges
                                && backing.ShapeType() == TopAbs_ShapeEnum.TopAbs_SOLID
                                && Engraving.Model3D is not CustomBackingModel)
                            {
                                projected = ProjectionHelper.ProjectPointsOnSurface(BRep, backing);
                            }
                            else
                            {
                                projected = ProjectionHelper.ProjectForEngraving(backing, BRep, Engraving, Body?.GetTransformation() ?? Trsf.Identity);
                            }

                            // A null projection leaves BRep as the flat shape. Otherwise the
                            // result replaces it, with the backing included only when the model
                            // asks to be rendered.
                            if (projected != null)
                            {
                                var builder = new BRep_Builder();
                                var compound = new TopoDS_Compound();
                                builder.MakeCompound(compound);
                                if (Engraving.Model3D.ShouldRender)
                                {
                                    builder.Add(compound, backing);
                                }
                                builder.Add(compound, projected);
                                BRep = compound;
                            }
                        }
                    }
                }
            }

            return true;
        }
        catch (Exception)
        {
            // Any exception in the build clears the partly set outline and reports failure instead
            // of propagating.
            ClearOutlineDisplaySource();
            return false;
        }
    }

    /// <summary>
    /// 将内容编码为二维码等二维矩阵，并加上边距模块。
    /// </summary>
    protected CodeMatrix EncodeToMatrix(string content, BarcodeFormat format, int marginModules)
    {
        // Encodes the content into module rows and wraps them with the same margin on all four
        // sides.
        var rows = EncodeToRows(format, content);
        return CodeMatrix.FromRows(rows, marginModules);
    }

    /// <summary>
    /// Same as above, but each side takes its own margin in modules, given in top, right, bottom,
    /// left order.
    /// </summary>
    protected CodeMatrix EncodeToMatrix(string content, BarcodeFormat format, int topMarginModules, int rightMarginModules, int bottomMarginModules, int leftMarginModules)
    {
        var rows = EncodeToRows(format, content);
        return CodeMatrix.FromRows(rows, topMarginModules, rightMarginModules, bottomMarginModules, leftMarginModules);
    }

    protected CodeMatrix EncodeDataMatrixToMatrix(string content, BarcodeFormat format, DataMatrixSize symbolSize, int marginModules)
    {
        // Data Matrix variant: the symbol size is passed to the row encoder, and the margin is the
        // same on all sides.
        var rows = EncodeDataMatrixToRows(format, content, symbolSize);
        return CodeMatrix.FromRows(rows, marginModules);
    }

    /// <summary>
    /// A given errorCorrectionLevel replaces DataMatrixErrorCorrectionLevel for this encoding
    /// only; null uses the property.
    /// </summary>
    protected CodeMatrix EncodeDataMatrixWithErrorLevelToMatrix(string content, BarcodeFormat format, int marginModules = 0,
        int? errorCorrectionLevel = null)
    {
        // The symbol size for the chosen error level is resolved first, then encoded as a
        // fixed-size Data Matrix.
        return EncodeDataMatrixToMatrix(content, format, GetDataMatrixSizeForErrorLevel(content, format, errorCorrectionLevel), marginModules);
    }

    protected CodeMatrix EncodeDataMatrixToMatrix(string content, BarcodeFormat format, DataMatrixSize symbolSize, int topMarginModules, int rightMarginModules, int bottomMarginModules, int leftMarginModules)
    {
        var rows = EncodeDataMatrixToRows(format, content, symbolSize);
        return CodeMatrix.FromRows(rows, topMarginModules, rightMarginModules, bottomMarginModules, leftMarginModules);
    }

    /// <summary>
    /// Reports whether the content fits the chosen Code 128 set without building the bars.
    /// </summary>
    public static bool CanEncodeCode128Subset(string content, BarcodeFormat format)
    {
        return TryGetCode128SubsetValues(content, format, out _);
    }

    /// <summary>
    /// Converts content into Code 128 symbol values, starting with the start code (103 for set A,
    /// 104 for B, 105 for C). Returns false for null or empty content, for any other format, and
    /// for any character the set cannot hold.
    /// </summary>
    private static bool TryGetCode128SubsetValues(string content, BarcodeFormat format, out List<int> values)
    {
        values = null;
        if (string.IsNullOrEmpty(content) ||
            (format != BarcodeFormat.CODE_128_A && format != BarcodeFormat.CODE_128_B && format != BarcodeFormat.CODE_128_C))
        {
            return false;
        }

        var symbolValues = new List<int>();
        if (format == BarcodeFormat.CODE_128_C)
        {
            // Set C packs two digits per symbol, so odd lengths fail. For example, "1234" gives
            // 105, 12, 34, while "123" is rejected.
            if ((content.Length & 1) != 0)
            {
                return false;
            }

            symbolValues.Add(105);
            for (int index = 0; index < content.Length; index += 2)
            {
                char first = content[index];
                char second = content[index + 1];
                if (first is < '0' or > '9' || second is < '0' or > '9')
                {
                    return false;
                }

                symbolValues.Add((first - '0') * 10 + second - '0');
            }
        }
        else
        {
            bool alphaSet = format == BarcodeFormat.CODE_128_A;
            symbolValues.Add(alphaSet ? 103 : 104);
            // Sets A and B work on the UTF-8 bytes, using only the low 7 bits to pick the symbol.
            // Set A rejects values above 95, such as lowercase letters, and set B rejects control
            // values below 32.
            foreach (byte source in Encoding.UTF8.GetBytes(content))
            {
                int irSource = source & 0x7F;
                if (alphaSet ? irSource > 95 : irSource < 32)
                {
                    return false;
                }

                // Bytes of 128 and above get the extended-character prefix first: 101 in set A and
                // 100 in set B.
                if (source >= 128)
                {
                    symbolValues.Add(alphaSet ? 101 : 100);
                }

                // Set A maps control values 0 to 31 to symbols 64 to 95 (carriage return 13
                // becomes 77); all other values drop by 32. For example, "AB" in set B gives 104,
                // 33, 34.
                symbolValues.Add(alphaSet && irSource < 32 ? irSource + 64 : irSource - 32);
            }
        }

        values = symbolValues;
        return true;
    }

    private static IReadOnlyList<byte[]> EncodeCode128Subset(string content, BarcodeFormat format)
    {
        // Content that the set rejects raises FormatException, so callers that need to avoid it
        // should check CanEncodeCode128Subset first.
        if (!TryGetCode128SubsetValues(content, format, out List<int>? symbolValues))
        {
            throw new FormatException("The content cannot be represented in the selected Code 128 set.");
        }

        // Weighted mod-103 checksum: the start value has weight 1 and each later symbol has its
        // position as weight. For 105, 12, 34 this gives (105 + 12 + 68) % 103 = 82. The long
        // product keeps the multiply from overflowing.
        int checksum = symbolValues[0];
        for (int index = 1; index < symbolValues.Count; index++)
        {
            checksum = (int)((checksum + (long)index * symbolValues[index]) % 103);
        }

        // After the checksum, the stop symbol 106 ends the value list.
        symbolValues.Add(checksum);
        symbolValues.Add(106);

        // Each pattern string lists run widths in modules, indexed by symbol value.
        string[] patterns = Code128SubsetPatterns.Value;
        // Every symbol is 11 modules wide except the final stop, which is 13. For "1234" in set C
        // there are 5 symbols, so 4*11 + 13 = 57 modules.
        int widthBuffer = checked((symbolValues.Count - 1) * 11 + 13);
        byte[] row = new byte[widthBuffer];
        int x = 0;
        foreach (int symbolValue in symbolValues)
        {
            string pattern = patterns[symbolValue];
            // Runs alternate dark and light starting with dark in each symbol, and 1 marks a dark
            // module.
            bool dark = true;
            foreach (char widthCharacter in pattern)
            {
                int width = widthCharacter - '0';
                for (int repeat = 0; repeat < width; repeat++)
                {
                    row[x++] = dark ? (byte)1 : (byte)0;
                }
                dark = !dark;
            }
        }

        // The filled length must equal the computed width, so a pattern table with wrong totals
        // fails instead of returning a short row.
        if (x != widthBuffer)
        {
            throw new InvalidDataException("Code 128 symbol width differs from its pattern table.");
        }

        // A one-dimensional code is returned as a single row.
        return new[] { row };
    }

    /// <summary>
    /// Reads the Code 128 run-width table from a non-public static field of the Zint library's
    /// encoder via reflection, and validates it before use. A missing type throws from GetType; a
    /// missing field, a wrong type or a length other than 107 throws InvalidDataException.
    /// </summary>
    private static string[] ReadCode128Patterns()
    {
        Type? type = typeof(ZintNetLib).Assembly.GetType(
            "CoelWu.Zint.Net.Encoders.Code128Encoder",
            throwOnError: true);
        FieldInfo? field = type!.GetField(
            "Code128Table",
            BindingFlags.NonPublic | BindingFlags.Static);
        if (field?.GetValue(null) is not string[] source || source.Length != 107)
        {
            throw new InvalidDataException("The installed Code 128 pattern table is unavailable.");
        }

        // The table is cloned, so the returned array is a separate copy and checks or later
        // changes do not touch the library's own array.
        var patterns = (string[])source.Clone();
        for (int index = 0; index < patterns.Length; index++)
        {
            string pattern = patterns[index];
            // Entries 0 to 105 must have 6 runs totalling 11 modules; entry 106 (stop) must have 7
            // runs totalling 13, each run 1 to 4 wide. These totals are what EncodeCode128Subset
            // relies on when sizing its row.
            int expectedRuns = index == 106 ? 7 : 6;
            if (pattern == null || pattern.Length != expectedRuns)
            {
                throw new InvalidDataException("The installed Code 128 pattern has an invalid run count.");
            }

            int total = 0;
            foreach (char widthCharacter in pattern)
            {
                if (widthCharacter < '1' || widthCharacter > '4')
                {
                    throw new InvalidDataException("The installed Code 128 pattern has an invalid run width.");
                }
                total += widthCharacter - '0';
            }

            if (total != (index == 106 ? 13 : 11))
            {
                throw new InvalidDataException("The installed Code 128 pattern has an invalid symbol width.");
            }
        }

        return patterns;
    }

    public static bool CanEncodePostNet(string content)
    {
        // Only 5, 9 or 11 ASCII digits are accepted; null and empty fail the length check.
        if (content == null || (content.Length != 5 && content.Length != 9 && content.Length != 11))
        {
            return false;
        }

        foreach (char character in content)
        {
            if (character is < '0' or > '9')
            {
                return false;
            }
        }

        return true;
    }

    private static IReadOnlyList<byte[]> EncodePostNet(string content)
    {
        if (!CanEncodePostNet(content))
        {
            throw new FormatException("POSTNET requires 5, 9 or 11 decimal digits.");
        }

        // Rows come from the library's postal encoder, called through EncodeInternal with the
        // POSTNET symbology and the content.
        var rows = EncodeInternal(typeof(ZintNetLib).Assembly, "CoelWu.Zint.Net.Encoders.PostalEncoder",
            new object[] { Symbology.POSTNET, content });
        // Exactly two non-empty rows of equal length are required; anything else is rejected
        // before the rows are stacked.
        if (rows.Count != 2 || rows[0].Length == 0 || rows[0].Length != rows[1].Length)
        {
            throw new InvalidDataException("The POSTNET encoder returned an invalid bar matrix.");
        }

        // The first row fills the top three rows and the second row the bottom two, giving a
        // five-row matrix with a 3:2 height split between the two encoder rows.
        return new[] { rows[0], rows[0], rows[0], rows[1], rows[1] };
    }
}
