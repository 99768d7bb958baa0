/*
 * Turns an image file into a flat engraving shape made of points or scan-line edges, and can
 * project that shape onto a 3D backing model. Most property setters follow one pattern: record
 * undo, change the field, invalidate, then raise change notifications. MakeInternal reads the
 * image with OpenCV and resamples it to PhysicalWidth × PhysicalHeight at Dpi, capped by
 * MaxResolution. It runs ImageProcessor on the result, then either binarizes the pixels or
 * thresholds them against the Bayer table before emitting geometry. The physical size follows the
 * image's pixel count through FixedDpi, but recomputation is skipped during deserialization and
 * undo restore. Clipboard serialization embeds the image bytes, and pasting writes them back out
 * to a temporary file.
 */
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core.Auxiliary;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Shapes;

using OpenCvSharp;
using System.IO;

using System.Buffers;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

/// <summary>
/// 基于图像数据工程化生成的二维形状（支持顶点阵列及线条阵列几何提取，用于采样与激光打标填充）
/// </summary>
[SerializeType]
public partial class ImageGeneratedShape : Shape2D, IEngravable, IResizableShape, ISerializable {
    /// <summary>
    /// Set only on clones made by CreateReadonlySerializationProxy, so asking a proxy for a proxy
    /// returns the same object instead of cloning again.
    /// </summary>
    private bool _ReadonlySerializationProxy;
    /// <summary>
    /// MemberwiseClone is shallow, so the proxy shares every reference field with the original,
    /// including EffectParams, Engraving, the byte arrays and the cached BRep. Only the proxy flag
    /// differs, so changes to shared objects show up in both.
    /// </summary>
    internal ImageGeneratedShape CreateReadonlySerializationProxy() {
        if(_ReadonlySerializationProxy) {
            return this;
        }
        ImageGeneratedShape readonlyCopy = (ImageGeneratedShape)this.MemberwiseClone();
        readonlyCopy._ReadonlySerializationProxy = true;
        return readonlyCopy;
    }

    /// <summary>
    /// Starts as null even though the type is non-nullable, so every reader here tests it with
    /// IsNullOrEmpty or IsNullOrWhiteSpace before touching the file system.
    /// </summary>
    private string _ImagePath = null!;

    /// <summary>
    /// Changing the path is the usual entry point for a new image: it records undo and, outside
    /// loading or undo restore, resizes the shape from the image's pixel count before invalidating
    /// the geometry.
    /// </summary>
    [SerializeMember]
    public string ImagePath {
        get => _ImagePath;
        set {
            // SaveUndo runs while the field still holds the old path, and before the size update,
            // whose own undo entries therefore come after this one.
            if(_ImagePath != value) {
                SaveUndo(nameof(ImagePath));
                _ImagePath = value;
                // During deserialization or undo restore the stored PhysicalWidth and
                // PhysicalHeight must survive unchanged, so the size is not recomputed from the
                // image then.
                if(!_IsDeserializing && !_IsRestoringImageProperties) {
                    _UpdatePhysicalSizeFromImage();
                }
                Invalidate();
                RaisePropertyChanged(nameof(ImagePath));
            }
        }
    }

    /// <summary>
    /// True only when a current context exists, it has an undo handler, and that handler reports it
    /// is restoring. A null context or handler reads as false.
    /// </summary>
    private bool _IsRestoringImageProperties => CoreContext.Current?.UndoHandler?.IsRestoring == true;

    /// <summary>
    /// Derives millimetre dimensions from the image's pixel size. With FixedDpi on, size = pixels ×
    /// 25.4 / dpi, so 600 px at 300 dpi gives 50.8 mm. With it off, pixels are divided by 4.0, so
    /// 800 px gives 200 mm. Both axes are written without invalidating, because ImagePath's setter
    /// invalidates right afterwards.
    /// </summary>
    private void _UpdatePhysicalSizeFromImage() {
        // An unreadable or missing image leaves the current size and the DPI fields as they are.
        if(!_TryGetImagePixelSize(out int widthPx, out int heightPx)) {
            return;
        }

        // Math.Max(1.0, …) keeps the divisor at least 1, so a DPI field of zero cannot produce an
        // infinite width.
        double newWidth = FixedDpi
            ? widthPx * 25.4 / Math.Max(1.0, _FixedDpiX)
            : widthPx / 4.0;
        double newHeight = FixedDpi
            ? heightPx * 25.4 / Math.Max(1.0, _FixedDpiY)
            : heightPx / 4.0;
        _SetPhysicalDimensionsCore(newWidth, newHeight, true, true, false);

        // 非固定 DPI 模式下，仍然把文件里的真实 DPI 写回显示属性，保证撤销/重做和参数面板一致。
        if(!FixedDpi) {
            // The fields are written directly instead of through the FixedDpiX and FixedDpiY
            // setters, so no clamping or size reapplication runs here. Readings below 1 are
            // ignored, and each axis that changes gets its own undo entry and notification.
            try {
                using System.Drawing.Bitmap bitmap = new(ImagePath);
                double dpiX = bitmap.HorizontalResolution;
                double dpiY = bitmap.VerticalResolution;
                if(dpiX >= 1.0 && Math.Abs(_FixedDpiX - dpiX) > 1e-9) {
                    SaveUndo(nameof(FixedDpiX));
                    _FixedDpiX = dpiX;
                    RaisePropertyChanged(nameof(FixedDpiX));
                }
                if(dpiY >= 1.0 && Math.Abs(_FixedDpiY - dpiY) > 1e-9) {
                    SaveUndo(nameof(FixedDpiY));
                    _FixedDpiY = dpiY;
                    RaisePropertyChanged(nameof(FixedDpiY));
                }
            }
            catch {
                // 图片 DPI 元数据异常时不影响矢量几何，保持参数面板仍可手动设置。
            }
        }
    }

    /// <summary>
    /// Decodes the whole image in grayscale only to read its size. It returns false, with both
    /// outputs left at 0, for an empty path, a missing file, an undecodable image, any exception,
    /// or a zero dimension.
    /// </summary>
    private bool _TryGetImagePixelSize(out int width, out int height) {
        width = 0;
        height = 0;
        if(string.IsNullOrEmpty(ImagePath) || !File.Exists(ImagePath)) {
            return false;
        }
        try {
            using Mat source = Cv2.ImRead(ImagePath, ImreadModes.Grayscale);
            if(source.Empty()) {
                return false;
            }
            width = source.Width;
            height = source.Height;
            return width > 0 && height > 0;
        }
        catch {
            return false;
        }
    }

    /// <summary>
    /// Reapplies pixels × 25.4 / dpi to the axes selected by the flags, so a change to FixedDpiX
    /// touches only the width. For example, 1200 px at 600 dpi gives 50.8 mm. Nothing happens while
    /// FixedDpi is off, during loading or undo restore, or when the image cannot be read.
    /// </summary>
    private void _ApplyFixedDpiToPhysicalSize(bool updateWidth, bool updateHeight) {
        if(!FixedDpi || _IsDeserializing || _IsRestoringImageProperties || !_TryGetImagePixelSize(out int widthPx, out int heightPx)) {
            return;
        }
        double newWidth = widthPx * 25.4 / Math.Max(1.0, _FixedDpiX);
        double newHeight = heightPx * 25.4 / Math.Max(1.0, _FixedDpiY);
        _SetPhysicalDimensionsCore(newWidth, newHeight, updateWidth, updateHeight, true);
    }

    /// <summary>
    /// Shared write path for size changes that come from code. A non-finite value, an unselected
    /// axis, or a change within 1e-9 leaves that axis alone. All undo entries are saved before
    /// either field changes, and stored values are floored at 0.001. Invalidation, when requested,
    /// comes before the notifications. The return value says whether anything changed.
    /// </summary>
    private bool _SetPhysicalDimensionsCore(double newWidth, double newHeight, bool updateWidth, bool updateHeight, bool invalidate) {
        bool widthChanged = updateWidth && double.IsFinite(newWidth) && Math.Abs(_PhysicalWidth - newWidth) > 1e-9;
        bool heightChanged = updateHeight && double.IsFinite(newHeight) && Math.Abs(_PhysicalHeight - newHeight) > 1e-9;
        if(!widthChanged && !heightChanged) {
            return false;
        }
        if(widthChanged) {
            SaveUndo(nameof(PhysicalWidth));
        }
        if(heightChanged) {
            SaveUndo(nameof(PhysicalHeight));
        }
        if(widthChanged) {
            _PhysicalWidth = Math.Max(0.001, newWidth);
        }
        if(heightChanged) {
            _PhysicalHeight = Math.Max(0.001, newHeight);
        }
        if(invalidate) {
            Invalidate();
        }
        if(widthChanged) {
            RaisePropertyChanged(nameof(PhysicalWidth));
        }
        if(heightChanged) {
            RaisePropertyChanged(nameof(PhysicalHeight));
        }
        return true;
    }


    /// <summary>
    /// Unlike SetDimensions, this setter stores the value as given, with no finiteness check, sign
    /// removal or floor. GetDimensions and the generators see it raw, although GetDimensions
    /// applies Abs and a 0.001 floor when reading.
    /// </summary>
    [SerializeMember]
    public double PhysicalWidth {
        get => _PhysicalWidth;
        set {
            if(_PhysicalWidth != value) {
                SaveUndo(nameof(PhysicalWidth));
                _PhysicalWidth = value;
                Invalidate();
                RaisePropertyChanged(nameof(PhysicalWidth));
            }
        }
    }

    [SerializeMember]
    public double PhysicalHeight {
        get => _PhysicalHeight;
        set {
            if(_PhysicalHeight != value) {
                SaveUndo(nameof(PhysicalHeight));
                _PhysicalHeight = value;
                Invalidate();
                RaisePropertyChanged(nameof(PhysicalHeight));
            }
        }
    }

    /// <summary>
    /// Default size of 100 × 100 mm, used until an image size or an explicit size is applied.
    /// </summary>
    private double _PhysicalWidth = 100.0;
    private double _PhysicalHeight = 100.0;

    /// <summary>
    /// Both skew angles are fed straight to Math.Tan, so they are in radians. SkewAngle shears X in
    /// proportion to height, and SkewAngleY shears Y in proportion to the X offset.
    /// </summary>
    private double _SkewAngle;
    private double _SkewAngleY;

    [SerializeMember]
    public double SkewAngle {
        get => _SkewAngle;
        set {
            if(_SkewAngle != value) {
                SaveUndo(nameof(SkewAngle));
                _SkewAngle = value;
                Invalidate();
                RaisePropertyChanged(nameof(SkewAngle));
            }
        }
    }

    [SerializeMember]
    public double SkewAngleY {
        get => _SkewAngleY;
        set {
            if(_SkewAngleY != value) {
                SaveUndo(nameof(SkewAngleY));
                _SkewAngleY = value;
                Invalidate();
                RaisePropertyChanged(nameof(SkewAngleY));
            }
        }
    }

    /// <summary>
    /// 最大节点分辨率限制
    /// </summary>
    [SerializeMember]
    public int MaxResolution {
        get => _MaxResolution;
        set {
            if(_MaxResolution != value) {
                SaveUndo(nameof(MaxResolution));
                _MaxResolution = value;
                Invalidate();
                RaisePropertyChanged(nameof(MaxResolution));
            }
        }
    }

    /// <summary>
    /// MakeInternal and _BuildGrayscaleShape use this as a cap on the longer sampled side. A value
    /// of 0 or below disables the cap, because both check MaxResolution &gt; 0.
    /// </summary>
    private int _MaxResolution = 1000;

    /// <summary>
    /// Chooses which generator MakeInternal runs. None means bitmap mode, which yields a
    /// placeholder face unless a surface mapping forces grayscale points.
    /// </summary>
    private ImageFillMode _FillMode;

    [SerializeMember]
    public ImageFillMode FillMode {
        get => _FillMode;
        set {
            if(_FillMode != value) {
                SaveUndo(nameof(FillMode));
                _FillMode = value;
                Invalidate();
                RaisePropertyChanged(nameof(FillMode));
            }
        }
    }

    /// <summary>
    /// The value is clamped to at least 1 before comparison, so setting 0 stores 1. A repeated set
    /// within 1e-9 of the stored value records no undo.
    /// </summary>
    [SerializeMember]
    public double Dpi {
        get => _Dpi;
        set {
            double d = Math.Max(1.0, value);
            if(Math.Abs(_Dpi - d) > 1e-9) {
                SaveUndo(nameof(Dpi));
                _Dpi = d;
                Invalidate();
                RaisePropertyChanged(nameof(Dpi));
            }
        }
    }

    private double _Dpi = 100.0;

    /// <summary>
    /// The stored value is floored at 0.01, so 0 becomes 0.01. The comparison uses the unclamped
    /// input.
    /// </summary>
    [SerializeMember]
    public double LineSpacing {
        get => _LineSpacing;
        set {
            if(_LineSpacing != value) {
                SaveUndo(nameof(LineSpacing));
                _LineSpacing = Math.Max(0.01, value);
                Invalidate();
                RaisePropertyChanged(nameof(LineSpacing));
            }
        }
    }

    private double _LineSpacing = 1.0;

    /// <summary>
    /// These plain auto-properties (Brightness through Exposure) record no undo, raise no
    /// notification and do not invalidate. They reach the geometry only through GetParams, and they
    /// are part of the GetEngravingBRep cache key.
    /// </summary>
    [SerializeMember]
    public double Brightness { get; set; } = 0.0;

    [SerializeMember]
    public double Contrast { get; set; } = 1.0;

    [SerializeMember]
    public double Hue { get; set; } = 0.0;

    [SerializeMember]
    public double Saturation { get; set; } = 1.0;

    [SerializeMember]
    public double Gamma { get; set; } = 1.0;

    [SerializeMember]
    public double Exposure { get; set; } = 1.0;

    private bool _Invert;

    /// <summary>
    /// Invert feeds both the processing parameters and the texture effects cache. That is why it
    /// also notifies EffectiveTexturePath.
    /// </summary>
    [SerializeMember]
    public bool Invert {
        get => _Invert;
        set {
            if(_Invert == value) {
                return;
            }
            SaveUndo(nameof(Invert));
            _Invert = value;
            Invalidate();
            RaisePropertyChanged(nameof(Invert));
            RaisePropertyChanged(nameof(EffectiveTexturePath));
        }
    }

    /// <summary>
    /// Used as the cut-off only when ThreshMethod is neither Otsu nor Adaptive. Pixels below it
    /// turn black and pixels equal to it turn white.
    /// </summary>
    [SerializeMember]
    public int Threshold { get; set; } = 128;

    private string? _TextureOverridePath;

    /// <summary>
    /// 用户选择的临时纹理覆盖；为空或文件不存在时回退到原图。
    /// 仅用于OCCT贴图显示，不改动几何、G-Code或原图引用。
    /// </summary>
    [SerializeMember]
    public string? TextureOverridePath {
        // This setter records no undo entry, unlike most setters in this class. It invalidates and
        // notifies EffectiveTexturePath so the renderer picks up the new texture.
        get => _TextureOverridePath;
        set {
            if(_TextureOverridePath == value) {
                return;
            }
            _TextureOverridePath = value;
            Invalidate();
            RaisePropertyChanged(nameof(TextureOverridePath));
            RaisePropertyChanged(nameof(EffectiveTexturePath));
        }
    }

    /// <summary>
    /// 实际送入OCCT渲染器的纹理。优先级为：
    /// 图案设计临时覆盖 > 灰度/反色等文档级图片效果缓存 > 原始图像。
    /// 缓存文件仅用于渲染显示，不会改变ImagePath或持久化资源引用。
    /// </summary>
    public string? EffectiveTexturePath {
        // Resolution order: an existing override file first. Then the image path as-is when it is
        // empty or missing, which may return null or empty. Then the plain path when no effect
        // flag is set. Otherwise a cached effects PNG, falling back to the plain path if building
        // it fails.
        get {
            if(!string.IsNullOrWhiteSpace(TextureOverridePath) && File.Exists(TextureOverridePath)) {
                return TextureOverridePath;
            }
            if(string.IsNullOrEmpty(ImagePath) || !File.Exists(ImagePath)) {
                return ImagePath;
            }
            if(!Invert && !UseGrayscale && !MirrorX && !MirrorY && !Brighten) {
                return ImagePath;
            }
            return _GetOrBuildEffectsCache(ImagePath, Invert, UseGrayscale, MirrorX, MirrorY, Brighten) ?? ImagePath;
        }
    }

    /// <summary>
    /// 为文档级图片效果（反色、灰度、镜像、提亮）构建并缓存渲染资源。
    /// 若构建失败，调用方会安全回退到原始图像。
    /// </summary>
    private static string? _GetOrBuildEffectsCache(string sourcePath, bool invert, bool grayscale,
                                                   bool mirrorX, bool mirrorY, bool brighten) {
        // Each combination of flags gets its own subfolder under local application data. Within
        // that folder, the file name is a hash of the source path, size and write time. Editing
        // the source image therefore produces a new cache file, while older files stay on disk.
        try {
            // Letters join in the fixed order I, G, X, Y, B, so invert plus mirrorY always gives
            // the folder "IY" no matter which flag was set first.
            string modeKey = (invert ? "I" : "") + (grayscale ? "G" : "") +
                             (mirrorX ? "X" : "") + (mirrorY ? "Y" : "") + (brighten ? "B" : "");
            if(modeKey.Length == 0) {
                modeKey = "Original";
            }

            string folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "TELVIBEX", "Bitmaps", modeKey);
            Directory.CreateDirectory(folder);

            FileInfo fi = new FileInfo(sourcePath);
            // Write-time ticks and length are part of the stamp, so replacing the image at the
            // same path gives a different name instead of returning a stale render.
            string stamp = sourcePath + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks;
            // SHA-1 yields 20 bytes, which is 28 Base64 characters with one '=' pad. After '/' and
            // '+' are swapped and '=' is removed, names are 27 characters long and safe to use as
            // file names.
            string fileName = Convert.ToBase64String(
                    System.Security.Cryptography.SHA1.HashData(System.Text.Encoding.UTF8.GetBytes(stamp)))
                .Replace("/", "_").Replace("+", "-").Replace("=", "");
            string outPath = Path.Combine(folder, fileName + ".png");
            // An existing cache file is returned as-is, without checking its contents or decoding
            // the source.
            if(File.Exists(outPath)) {
                return outPath;
            }

            using Mat src = Cv2.ImRead(sourcePath, ImreadModes.Unchanged);
            if(src.Empty()) {
                return null;
            }
            using Mat m = new Mat();
            src.CopyTo(m);

            // In OpenCV, FlipMode.X flips top to bottom around the horizontal axis, FlipMode.Y
            // flips left to right, and XY does both. Each result goes to a temporary matrix and is
            // copied back into m.
            if(mirrorX && mirrorY) {
                using Mat t = new Mat(); Cv2.Flip(m, t, FlipMode.XY); t.CopyTo(m);
            }
            else if(mirrorX) {
                using Mat t = new Mat(); Cv2.Flip(m, t, FlipMode.X); t.CopyTo(m);
            }
            else if(mirrorY) {
                using Mat t = new Mat(); Cv2.Flip(m, t, FlipMode.Y); t.CopyTo(m);
            }

            // The order is mirror, brighten, invert, then gray. ConvertTo computes v × 1.15 + 18
            // with saturation, so on 8-bit data 100 becomes 133 and 220 clips to 255. A brightened
            // and inverted 100 ends as 255 − 133 = 122.
            if(brighten) {
                using Mat t = new Mat(); m.ConvertTo(t, m.Type(), 1.15, 18.0); t.CopyTo(m);
            }
            if(invert) {
                using Mat t = new Mat(); Cv2.BitwiseNot(m, t); t.CopyTo(m);
            }
            // Single-channel images are already gray and are left untouched. A four-channel image
            // drops alpha first, because the BGR-to-gray conversion expects three channels.
            if(grayscale && m.Channels() >= 3) {
                using Mat t = new Mat();
                if(m.Channels() == 4) {
                    using Mat bgr = new Mat();
                    Cv2.CvtColor(m, bgr, ColorConversionCodes.BGRA2BGR);
                    Cv2.CvtColor(bgr, t, ColorConversionCodes.BGR2GRAY);
                }
                else {
                    Cv2.CvtColor(m, t, ColorConversionCodes.BGR2GRAY);
                }
                t.CopyTo(m);
            }

            // The .png extension on outPath makes OpenCV encode the result as PNG, whatever the
            // source format was.
            Cv2.ImWrite(outPath, m);
            return outPath;
        }
        catch {
            return null;
        }
    }

    /// <summary>
    /// Otsu is the default, so without user input the binarization cut-off comes from each sampled
    /// image's own histogram.
    /// </summary>
    private ThresholdMethod _ThreshMethod = ThresholdMethod.Otsu;

    [SerializeMember]
    public ThresholdMethod ThreshMethod {
        get => _ThreshMethod;
        set {
            if(_ThreshMethod == value) {
                return;
            }
            SaveUndo(nameof(ThreshMethod));
            _ThreshMethod = value;
            Invalidate();
            RaisePropertyChanged(nameof(ThreshMethod));
        }
    }

    /// <summary>
    /// Normalized at use: values below 3 become 3 and even values gain one. For example, 24 becomes
    /// 25 and 2 becomes 3.
    /// </summary>
    [SerializeMember]
    public int AdaptiveBlockSize { get; set; } = 25;

    [SerializeMember]
    public int AdaptiveC { get; set; } = 10;

    /// <summary>
    /// Passed to ImageProcessor. _IsIdentityProcessing treats values of 255 or more, or below 2, as
    /// leaving levels unchanged.
    /// </summary>
    [SerializeMember]
    public int ColorLevels { get; set; } = 255;

    private bool _UseDithering = true;

    [SerializeMember]
    public bool UseDithering {
        get => _UseDithering;
        set {
            if(_UseDithering == value) {
                return;
            }
            SaveUndo(nameof(UseDithering));
            _UseDithering = value;
            Invalidate();
            RaisePropertyChanged(nameof(UseDithering));
        }
    }

    private DitheringMode _DitherMode = DitheringMode.FloydSteinberg;

    [SerializeMember]
    public DitheringMode DitherMode {
        get => _DitherMode;
        set {
            if(_DitherMode == value) {
                return;
            }
            SaveUndo(nameof(DitherMode));
            _DitherMode = value;
            Invalidate();
            RaisePropertyChanged(nameof(DitherMode));
        }
    }

    /// <summary>
    /// Only consulted by GenerateVertexGeometry. The line generators and the Bayer grayscale
    /// generator never call _DespeckleBinary.
    /// </summary>
    private bool _EdgeCleanup = true;

    /// <summary>
    /// 二值化/抖动后的孤立点清理（中值去噪），用于去掉边缘杂散黑点。
    /// 仅在无抖动或自适应阈值路径上生效；误差扩散会冲淡孤立点，不做额外处理。
    /// </summary>
    [SerializeMember]
    public bool EdgeCleanup {
        get => _EdgeCleanup;
        set {
            if(_EdgeCleanup == value) {
                return;
            }
            SaveUndo(nameof(EdgeCleanup));
            _EdgeCleanup = value;
            Invalidate();
            RaisePropertyChanged(nameof(EdgeCleanup));
        }
    }

    [SerializeMember]
    public ImageEffectType EffectType { get; set; } = ImageEffectType.None;

    [SerializeMember]
    public double EffectIntensity { get; set; } = 10.0;

    /// <summary>
    /// GetParams and ApplyParams deep-copy this list, so a parameter object handed out or taken in
    /// does not share entries with the shape.
    /// </summary>
    [SerializeMember]
    public List<ImageEffectParam> EffectParams { get; set; } = new();

    /// <summary>
    /// Its Enable3D flag and Model3D type decide whether MakeInternal projects onto a surface, and
    /// which path GetEngravingBRep takes.
    /// </summary>
    [SerializeMember]
    public EngravingConfig Engraving { get; set; } = new();

    /// <summary>
    /// Image shapes report the Sketch shape type.
    /// </summary>
    public override ShapeType ShapeType => ShapeType.Sketch;

    /// <summary>
    /// Set by MakeInternal: true for Grayscale or Points output, false for bitmap placeholders and
    /// line modes. It keeps its last value when generation fails early.
    /// </summary>
    public bool IsPointCloudMode { get; private set; }

    /// <summary>
    /// True only when 3D is enabled and the model is a custom backing, slope or cylinder. Other
    /// model types still trigger projection in MakeInternal but do not count here.
    /// </summary>
    private bool HasSurfaceMapping =>
        Engraving?.Enable3D == true
        && Engraving.Model3D is CustomBackingModel or SlopeModel or CylinderModel;

    /// <summary>
    /// Bitmap mode requires FillMode None and no surface mapping. With a mapping, MakeInternal
    /// switches to grayscale points.
    /// </summary>
    public bool IsBitmapMode => FillMode == ImageFillMode.None && !HasSurfaceMapping;

    /// <summary>
    /// Holds bytes only between OnBeginSerializing and OnSerialized during a clipboard copy, or
    /// from a pasted payload until OnDeserialized clears it. At all other times it is empty.
    /// </summary>
    [SerializeMember]
    public byte[] ClipboardImageData { get; private set; } = [];

    [SerializeMember]
    public string ClipboardImageExtension { get; private set; } = "";

    /// <summary>
    /// The flags and values below, from DynamicReadFile down to RowIncrement, record undo and
    /// notify. Apart from FixedDpi and its two DPI fields, they do not invalidate geometry, because
    /// MakeInternal does not read them.
    /// </summary>
    private bool _DynamicReadFile;
    private bool _FixedDpi;
    /// <summary>
    /// Both default to 300 dpi. They are used by the FixedDpi size formula and are overwritten from
    /// the file's metadata when FixedDpi is off.
    /// </summary>
    private double _FixedDpiX = 300.0;
    private double _FixedDpiY = 300.0;
    private bool _FixWidth;
    private bool _FixHeight;
    private bool _FixPosition;
    private VectorShape.AnchorPosition _Anchor = VectorShape.AnchorPosition.BottomLeft;
    private bool _UseGrayscale;
    private bool _MirrorX;
    private bool _MirrorY;
    private bool _Brighten;
    private bool _BiDirectionalScan;
    private bool _DotMode = true;
    private double _DotDuration = 0.5;
    private bool _AdjustPower;
    private bool _YDirectionScan;
    private int _RowIncrement = 1;

    [SerializeMember]
    public bool DynamicReadFile {
        get => _DynamicReadFile;
        set {
            if(_DynamicReadFile == value) {
                return;
            }
            SaveUndo(nameof(DynamicReadFile));
            _DynamicReadFile = value;
            RaisePropertyChanged(nameof(DynamicReadFile));
        }
    }

    /// <summary>
    /// Turning this on immediately resizes both axes from the pixel count and the fixed DPI.
    /// Turning it off leaves the current size as it is.
    /// </summary>
    [SerializeMember]
    public bool FixedDpi {
        get => _FixedDpi;
        set {
            if(_FixedDpi == value) {
                return;
            }
            SaveUndo(nameof(FixedDpi));
            _FixedDpi = value;
            RaisePropertyChanged(nameof(FixedDpi));
            if(_FixedDpi) {
                _ApplyFixedDpiToPhysicalSize(true, true);
            }
        }
    }

    /// <summary>
    /// Non-finite input becomes 1 and smaller values are floored at 1. During undo restore an exact
    /// comparison is used, so a restored value that differs by less than 1e-9 is still written
    /// back. Only the width is reapplied; for example, 600 dpi on a 1200-px-wide image gives 50.8
    /// mm.
    /// </summary>
    [SerializeMember]
    public double FixedDpiX {
        get => _FixedDpiX;
        set {
            double clamped = double.IsFinite(value) ? Math.Max(1.0, value) : 1.0;
            bool sameValue = _IsRestoringImageProperties
                ? _FixedDpiX == clamped
                : Math.Abs(_FixedDpiX - clamped) < 1e-9;
            if(sameValue) {
                return;
            }
            SaveUndo(nameof(FixedDpiX));
            _FixedDpiX = clamped;
            RaisePropertyChanged(nameof(FixedDpiX));
            _ApplyFixedDpiToPhysicalSize(true, false);
        }
    }

    /// <summary>
    /// Mirrors FixedDpiX for the vertical axis and reapplies only the height.
    /// </summary>
    [SerializeMember]
    public double FixedDpiY {
        get => _FixedDpiY;
        set {
            double clamped = double.IsFinite(value) ? Math.Max(1.0, value) : 1.0;
            bool sameValue = _IsRestoringImageProperties
                ? _FixedDpiY == clamped
                : Math.Abs(_FixedDpiY - clamped) < 1e-9;
            if(sameValue) {
                return;
            }
            SaveUndo(nameof(FixedDpiY));
            _FixedDpiY = clamped;
            RaisePropertyChanged(nameof(FixedDpiY));
            _ApplyFixedDpiToPhysicalSize(false, true);
        }
    }

    /// <summary>
    /// FixWidth, FixHeight, FixPosition and Anchor only record undo and notify. Geometry generation
    /// here does not read them.
    /// </summary>
    [SerializeMember]
    public bool FixWidth {
        get => _FixWidth;
        set {
            if(_FixWidth == value) {
                return;
            }
            SaveUndo(nameof(FixWidth));
            _FixWidth = value;
            RaisePropertyChanged(nameof(FixWidth));
        }
    }

    [SerializeMember]
    public bool FixHeight {
        get => _FixHeight;
        set {
            if(_FixHeight == value) {
                return;
            }
            SaveUndo(nameof(FixHeight));
            _FixHeight = value;
            RaisePropertyChanged(nameof(FixHeight));
        }
    }

    [SerializeMember]
    public bool FixPosition {
        get => _FixPosition;
        set {
            if(_FixPosition == value) {
                return;
            }
            SaveUndo(nameof(FixPosition));
            _FixPosition = value;
            RaisePropertyChanged(nameof(FixPosition));
        }
    }

    [SerializeMember]
    public VectorShape.AnchorPosition Anchor {
        get => _Anchor;
        set {
            if(_Anchor == value) {
                return;
            }
            SaveUndo(nameof(Anchor));
            _Anchor = value;
            RaisePropertyChanged(nameof(Anchor));
        }
    }

    /// <summary>
    /// UseGrayscale, MirrorX, MirrorY and Brighten select the texture effects cache. Each one
    /// invalidates and notifies EffectiveTexturePath so the display refreshes.
    /// </summary>
    [SerializeMember]
    public bool UseGrayscale {
        get => _UseGrayscale;
        set {
            if(_UseGrayscale == value) {
                return;
            }
            SaveUndo(nameof(UseGrayscale));
            _UseGrayscale = value;
            Invalidate();
            RaisePropertyChanged(nameof(UseGrayscale));
            RaisePropertyChanged(nameof(EffectiveTexturePath));
        }
    }

    [SerializeMember]
    public bool MirrorX {
        get => _MirrorX;
        set {
            if(_MirrorX == value) {
                return;
            }
            SaveUndo(nameof(MirrorX));
            _MirrorX = value;
            Invalidate();
            RaisePropertyChanged(nameof(MirrorX));
            RaisePropertyChanged(nameof(EffectiveTexturePath));
        }
    }

    [SerializeMember]
    public bool MirrorY {
        get => _MirrorY;
        set {
            if(_MirrorY == value) {
                return;
            }
            SaveUndo(nameof(MirrorY));
            _MirrorY = value;
            Invalidate();
            RaisePropertyChanged(nameof(MirrorY));
            RaisePropertyChanged(nameof(EffectiveTexturePath));
        }
    }

    [SerializeMember]
    public bool Brighten {
        get => _Brighten;
        set {
            if(_Brighten == value) {
                return;
            }
            SaveUndo(nameof(Brighten));
            _Brighten = value;
            Invalidate();
            RaisePropertyChanged(nameof(Brighten));
            RaisePropertyChanged(nameof(EffectiveTexturePath));
        }
    }

    /// <summary>
    /// The scan and output settings from here to RowIncrement are stored for other consumers.
    /// Changing them does not invalidate the shape.
    /// </summary>
    [SerializeMember]
    public bool BiDirectionalScan {
        get => _BiDirectionalScan;
        set {
            if(_BiDirectionalScan == value) {
                return;
            }
            SaveUndo(nameof(BiDirectionalScan));
            _BiDirectionalScan = value;
            RaisePropertyChanged(nameof(BiDirectionalScan));
        }
    }

    [SerializeMember]
    public bool DotMode {
        get => _DotMode;
        set {
            if(_DotMode == value) {
                return;
            }
            SaveUndo(nameof(DotMode));
            _DotMode = value;
            RaisePropertyChanged(nameof(DotMode));
        }
    }

    /// <summary>
    /// Negative durations are stored as 0. A change within 1e-9 records no undo.
    /// </summary>
    [SerializeMember]
    public double DotDuration {
        get => _DotDuration;
        set {
            double clamped = Math.Max(0, value);
            if(Math.Abs(_DotDuration - clamped) < 1e-9) {
                return;
            }
            SaveUndo(nameof(DotDuration));
            _DotDuration = clamped;
            RaisePropertyChanged(nameof(DotDuration));
        }
    }

    [SerializeMember]
    public bool AdjustPower {
        get => _AdjustPower;
        set {
            if(_AdjustPower == value) {
                return;
            }
            SaveUndo(nameof(AdjustPower));
            _AdjustPower = value;
            RaisePropertyChanged(nameof(AdjustPower));
        }
    }

    [SerializeMember]
    public bool YDirectionScan {
        get => _YDirectionScan;
        set {
            if(_YDirectionScan == value) {
                return;
            }
            SaveUndo(nameof(YDirectionScan));
            _YDirectionScan = value;
            RaisePropertyChanged(nameof(YDirectionScan));
        }
    }

    /// <summary>
    /// Clamped to the range 1..100 before comparison, so 0 stores 1 and 250 stores 100.
    /// </summary>
    [SerializeMember]
    public int RowIncrement {
        get => _RowIncrement;
        set {
            int clamped = Math.Max(1, Math.Min(100, value));
            if(_RowIncrement == clamped) {
                return;
            }
            SaveUndo(nameof(RowIncrement));
            _RowIncrement = clamped;
            RaisePropertyChanged(nameof(RowIncrement));
        }
    }

    // ==================== gray-mapping legacy parameters ====================

    private bool _SkipLowGray;
    /// <summary>
    /// Defaults to 1 and is kept within 0..255 by its setter.
    /// </summary>
    private int _LowGrayThreshold = 1;
    private bool _DotInterleaved;
    private bool _OptimizeMode;
    private double _AccelDistance;
    private double _DecelDistance;
    private double _OverallOffset;
    private double _BidirectionalOffset;
    /// <summary>
    /// The three gray-to-power arrays start empty rather than null. Their setters turn null back
    /// into an empty array.
    /// </summary>
    private byte[] _GrayscalePowerTable = Array.Empty<byte>();
    private byte[] _GrayscalePowerNodeGrays = Array.Empty<byte>();
    private byte[] _GrayscalePowerNodePowers = Array.Empty<byte>();

    [SerializeMember]
    public bool SkipLowGray {
        get => _SkipLowGray;
        set {
            if(_SkipLowGray == value) {
                return;
            }
            SaveUndo(nameof(SkipLowGray));
            _SkipLowGray = value;
            RaisePropertyChanged(nameof(SkipLowGray));
        }
    }

    /// <summary>
    /// Clamped to 0..255, so −5 stores 0 and 300 stores 255.
    /// </summary>
    [SerializeMember]
    public int LowGrayThreshold {
        get => _LowGrayThreshold;
        set {
            int clamped = Math.Max(0, Math.Min(255, value));
            if(_LowGrayThreshold == clamped) {
                return;
            }
            SaveUndo(nameof(LowGrayThreshold));
            _LowGrayThreshold = clamped;
            RaisePropertyChanged(nameof(LowGrayThreshold));
        }
    }

    [SerializeMember]
    public bool DotInterleaved {
        get => _DotInterleaved;
        set {
            if(_DotInterleaved == value) {
                return;
            }
            SaveUndo(nameof(DotInterleaved));
            _DotInterleaved = value;
            RaisePropertyChanged(nameof(DotInterleaved));
        }
    }

    [SerializeMember]
    public bool OptimizeMode {
        get => _OptimizeMode;
        set {
            if(_OptimizeMode == value) {
                return;
            }
            SaveUndo(nameof(OptimizeMode));
            _OptimizeMode = value;
            RaisePropertyChanged(nameof(OptimizeMode));
        }
    }

    [SerializeMember]
    public double AccelDistance {
        get => _AccelDistance;
        set {
            double clamped = Math.Max(0, value);
            if(Math.Abs(_AccelDistance - clamped) < 1e-9) {
                return;
            }
            SaveUndo(nameof(AccelDistance));
            _AccelDistance = clamped;
            RaisePropertyChanged(nameof(AccelDistance));
        }
    }

    [SerializeMember]
    public double DecelDistance {
        get => _DecelDistance;
        set {
            double clamped = Math.Max(0, value);
            if(Math.Abs(_DecelDistance - clamped) < 1e-9) {
                return;
            }
            SaveUndo(nameof(DecelDistance));
            _DecelDistance = clamped;
            RaisePropertyChanged(nameof(DecelDistance));
        }
    }

    [SerializeMember]
    public double OverallOffset {
        get => _OverallOffset;
        set {
            if(Math.Abs(_OverallOffset - value) < 1e-9) {
                return;
            }
            SaveUndo(nameof(OverallOffset));
            _OverallOffset = value;
            RaisePropertyChanged(nameof(OverallOffset));
        }
    }

    [SerializeMember]
    public double BidirectionalOffset {
        get => _BidirectionalOffset;
        set {
            if(Math.Abs(_BidirectionalOffset - value) < 1e-9) {
                return;
            }
            SaveUndo(nameof(BidirectionalOffset));
            _BidirectionalOffset = value;
            RaisePropertyChanged(nameof(BidirectionalOffset));
        }
    }

    /// <summary>
    /// Stores the array reference itself, with null turned into an empty array. It records no undo
    /// and notifies even when the same array is set again.
    /// </summary>
    [SerializeMember]
    public byte[] GrayscalePowerTable {
        get => _GrayscalePowerTable;
        set {
            _GrayscalePowerTable = value ?? Array.Empty<byte>();
            RaisePropertyChanged(nameof(GrayscalePowerTable));
        }
    }

    /// <summary>
    /// Create the linear 0..100% default gray-to-power table.
    /// </summary>
    public static byte[] CreateDefaultGrayscalePowerTable() {
        // Linear mapping from gray to a value of 0..100. For example, gray 128 maps to 50, gray
        // 255 to 100, gray 3 to 1 and gray 1 to 0.
        byte[] table = new byte[256];
        for(int gray = 0; gray < 256; gray++) {
            table[gray] = (byte)Math.Round(gray * 100.0 / 255.0);
        }
        return table;
    }

    [SerializeMember]
    public byte[] GrayscalePowerNodeGrays {
        get => _GrayscalePowerNodeGrays;
        set {
            _GrayscalePowerNodeGrays = value ?? Array.Empty<byte>();
            RaisePropertyChanged(nameof(GrayscalePowerNodeGrays));
        }
    }

    [SerializeMember]
    public byte[] GrayscalePowerNodePowers {
        get => _GrayscalePowerNodePowers;
        set {
            _GrayscalePowerNodePowers = value ?? Array.Empty<byte>();
            RaisePropertyChanged(nameof(GrayscalePowerNodePowers));
        }
    }

    /// <summary>
    /// Snapshot of the processing inputs for ImageProcessor. The effect list is cloned, so the
    /// processor cannot change the shape's list.
    /// </summary>
    public ImageProcessParams GetParams() {
        ImageProcessParams p = new ImageProcessParams {
            Brightness = Brightness,
            Contrast = Contrast,
            Hue = Hue,
            Saturation = Saturation,
            Gamma = Gamma,
            Exposure = Exposure,
            Invert = Invert,
            Threshold = Threshold,
            ColorLevels = ColorLevels,
            UseDithering = UseDithering,
            EffectType = EffectType,
            EffectIntensity = EffectIntensity,
            EffectParams = _CloneEffectParams(EffectParams)
        };
        
        // Compatibility with old single-effect files
        if((p.EffectParams == null || p.EffectParams.Count == 0) && p.EffectType != ImageEffectType.None) {
            // An older single-effect setup, with an empty list but EffectType set, becomes a
            // one-entry enabled list. Processing then sees effects in list form either way.
            p.EffectParams = new List<ImageEffectParam> {
                new ImageEffectParam { EffectType = p.EffectType, Intensity = p.EffectIntensity, IsEnabled = true }
            };
        }
        
        return p;
    }

    /// <summary>
    /// One undo entry is recorded under the name ApplyParams. Setters with their own undo, such as
    /// Invert and UseDithering, add further entries when their values change. The notification also
    /// uses the name ApplyParams, not the individual properties.
    /// </summary>
    public void ApplyParams(ImageProcessParams p) {
        SaveUndo(nameof(ApplyParams));
        Brightness = p.Brightness;
        Contrast = p.Contrast;
        Hue = p.Hue;
        Saturation = p.Saturation;
        Gamma = p.Gamma;
        Exposure = p.Exposure;
        Invert = p.Invert;
        Threshold = p.Threshold;
        ColorLevels = p.ColorLevels;
        UseDithering = p.UseDithering;
        EffectType = p.EffectType;
        EffectIntensity = p.EffectIntensity;
        // A null list in p gives a null EffectParams here. The following null check keeps
        // EffectType from being recomputed in that case.
        EffectParams = _CloneEffectParams(p.EffectParams!);
        
        // EffectType and EffectIntensity follow the first enabled, non-None entry. If the first
        // entry is disabled and the second enabled, the second one wins. A non-empty list with
        // nothing enabled resets EffectType to None, and an empty list keeps p.EffectType.
        if(EffectParams!=null && EffectParams.Count > 0) {
            var firstEnabled = _FindFirstEnabledEffect(EffectParams);
            if(firstEnabled != null) {
                EffectType = firstEnabled.EffectType;
                EffectIntensity = firstEnabled.Intensity;
            }
            else {
                EffectType = ImageEffectType.None;
            }
        }

        Invalidate();
        RaisePropertyChanged(nameof(ApplyParams));
    }

    /// <summary>Deep-copy a list of ImageEffectParam, treating null as null.</summary>
    private static List<ImageEffectParam> _CloneEffectParams(List<ImageEffectParam> source) {
        // Null in gives null out. Null entries stay null in the copy, because e?.Clone() yields
        // null for them.
        if(source == null) {
            return null!;
        }

        List<ImageEffectParam> result = new List<ImageEffectParam>(source.Count);
        foreach(ImageEffectParam? e in source) {
            result.Add(e?.Clone()!);
        }

        return result;
    }

    /// <summary>Find first effect in the list that is enabled and not None.</summary>
    private static ImageEffectParam _FindFirstEnabledEffect(List<ImageEffectParam> list) {
        // Null entries, disabled entries and None entries are skipped. The result is null when
        // nothing qualifies.
        foreach(ImageEffectParam? e in list) {
            if(e != null && e.IsEnabled && e.EffectType != ImageEffectType.None) {
                return e;
            }
        }
        return null!;
    }

    /// <summary>
    /// Returns the raw stored values, which may be negative or zero when the PhysicalWidth or
    /// PhysicalHeight setters were used directly.
    /// </summary>
    public (double Width, double Height) GetEffectiveSize()
        => (PhysicalWidth, PhysicalHeight);

    /// <summary>
    /// Declared with new, so only callers whose static type is ImageGeneratedShape get this
    /// version. The absolute value is floored at 0.001.
    /// </summary>
    public new void GetDimensions(out double width, out double height) {
        width = Math.Max(Math.Abs(PhysicalWidth), 0.001);
        height = Math.Max(Math.Abs(PhysicalHeight), 0.001);
    }

    /// <summary>
    /// Non-finite input is ignored entirely. Signs are dropped and both sides are floored at 0.001,
    /// so (−20, 0) becomes (20, 0.001) and is applied with invalidation.
    /// </summary>
    public new void SetDimensions(double newWidth, double newHeight) {
        if(!double.IsFinite(newWidth) || !double.IsFinite(newHeight)) {
            return;
        }
        double w = Math.Max(Math.Abs(newWidth), 0.001);
        double h = Math.Max(Math.Abs(newHeight), 0.001);
        if(Math.Abs(_PhysicalWidth - w) <= 1e-9 && Math.Abs(_PhysicalHeight - h) <= 1e-9) {
            return;
        }
        _SetPhysicalDimensionsCore(w, h, true, true, true);
    }

    /// <summary>
    /// Hides the base member: through this type, resizing never preserves the aspect ratio.
    /// </summary>
    public new bool KeepAspectRatio => false;

    /// <summary>
    /// 计算倾斜后包围盒相对原点的最小角：
    /// X 向倾斜使上边缘偏移 Height * tan(SkewAngle)，
    /// Y 向倾斜使右边缘偏移 Width * tan(SkewAngleY)。
    /// </summary>
    public new void GetBoundingBoxMin(out double minX, out double minY) {
        // 原点固定为UI拖拽点；原始左下角B相对原点的坐标恒为 (0, 0)。
        double w = Math.Max(Math.Abs(PhysicalWidth), 0.001);
        double h = Math.Max(Math.Abs(PhysicalHeight), 0.001);
        double tx = Math.Tan(SkewAngle);
        double ty = Math.Tan(SkewAngleY);
        // Only a negative shear moves the minimum below the origin. With h = 10 and SkewAngle =
        // −0.1 rad, tan ≈ −0.1003, so minX ≈ −1.003. A positive angle leaves minX at 0.
        minX = Math.Min(0.0, h * tx);
        minY = Math.Min(0.0, w * ty);
    }

    /// <summary>
    /// Rebuilds BRep from the image. Bitmap mode gets a flat placeholder face. Other modes
    /// resample, process and generate points or edges, then optionally project them onto a 3D
    /// surface. It returns true only when geometry was produced, and every failure path clears
    /// BRep.
    /// </summary>
    protected override bool MakeInternal(MakeFlags flags) {
        if(string.IsNullOrEmpty(ImagePath) || !File.Exists(ImagePath)) {
            BRep = null;
            return false;
        }

        // 位图模式在启用曲面映射时改用灰度打点几何。
        ImageFillMode effectiveFillMode = FillMode == ImageFillMode.None && HasSurfaceMapping
            ? ImageFillMode.Grayscale
            : FillMode;

        // Bitmap mode does no pixel work. IsPointCloudMode is cleared and the result depends only
        // on whether the placeholder face could be built.
        if(effectiveFillMode == ImageFillMode.None) {
            IsPointCloudMode = false;
            BRep = _MakeBitmapPlaceholderFace();
            return BRep is not null;
        }

        try {
            // 使用灰度模式加载时直接忽略彩色通道信息，从而在矩阵处理阶段彻底杜绝HSV彩色转换的冗余算力运算
            ImageProcessParams p = GetParams();
            // Color input is requested only when hue, saturation or a color-dependent effect needs
            // it. Otherwise OpenCV decodes straight to one channel.
            bool needColor = _NeedsColorInput(p);
            using Mat src = Cv2.ImRead(ImagePath, needColor ? ImreadModes.Color : ImreadModes.Grayscale);
            // An empty decode returns false without clearing BRep, so the previous geometry stays
            // in place.
            if(src.Empty()) {
                return false;
            }

            Mat smallSrc = new Mat();
            try {
                // Resizing to the source's own size makes smallSrc a same-sized copy. The outer
                // finally disposes it.
                Cv2.Resize(src, smallSrc, new Size(src.Width, src.Height),
                    interpolation: InterpolationFlags.Area);

                // The sample grid is physical size divided by the pixel pitch 25.4 / dpi. For
                // example, 50.8 mm at 100 dpi gives a pitch of 0.254 mm and 200 samples.
                double dpi = Math.Max(1.0, Dpi);
                double pixelToMm = 25.4 / dpi;
                double targetW = PhysicalWidth;
                double targetH = PhysicalHeight;

                int w = Math.Max(1, (int)Math.Round(targetW / pixelToMm));
                int h = Math.Max(1, (int)Math.Round(targetH / pixelToMm));

                // 用MaxResolution作为采样上限，保留原图物理尺寸
                if(MaxResolution > 0 && (w > MaxResolution || h > MaxResolution)) {
                    // The longer side is scaled down to MaxResolution and the other side by the
                    // same factor. For example, 3000 × 1500 with a cap of 1000 gives sc = 1/3, so
                    // the grid becomes 1000 × 500.
                    double sc = (double)MaxResolution / Math.Max(w, h);
                    w = Math.Max(1, (int)Math.Round(w * sc));
                    h = Math.Max(1, (int)Math.Round(h * sc));
                }

                Mat? resized = null;
                Mat workMat = smallSrc;
                Mat? output = null;
                bool ownsOutput = false;
                try {
                    // Area interpolation is used when either side shrinks, and Linear only when
                    // both sides grow or stay the same.
                    if(smallSrc.Width != w || smallSrc.Height != h) {
                        resized = new Mat();
                        InterpolationFlags interp = (w < smallSrc.Width || h < smallSrc.Height)
                            ? InterpolationFlags.Area : InterpolationFlags.Linear;
                        Cv2.Resize(smallSrc, resized, new Size(w, h),
                            interpolation: interp);
                        workMat = resized;
                    }

                    // When processing would change nothing and the data is already single-channel,
                    // output aliases workMat. ownsOutput stays false, so the finally does not
                    // dispose a matrix that resized or smallSrc already owns.
                    if(_IsIdentityProcessing(p) && workMat.Channels() == 1) {
                        output = workMat;
                    }
                    else {
                        output = ImageProcessor.Execute(workMat, p);
                        ownsOutput = true;
                    }

                    // The generators copy output.Data as width × height bytes, one per pixel in
                    // row order with no padding. Output must therefore be single-channel 8-bit and
                    // continuous, with these dimensions.
                    int actualW = output.Width;
                    int actualH = output.Height;

                    // 严禁单个Shape做绝大型3D返回计算（XBRepMesh libdl合并导致x86移位+TLB错误）
                    if(HasSurfaceMapping && Engraving?.Model3D is CustomBackingModel { Mapping: not null } custom
                        && (long)actualW * (long)actualH > 300_000) {
                        // The limit is on the processed pixel count: 600 × 500 = 300,000 passes,
                        // while 600 × 501 throws. The exception lands in the catch below, is
                        // reported, and clears BRep.
                        throw new System.InvalidOperationException("曲面图片超过 x86 单对象 300000 像素限制，请降低分辨率。");
                    }

                    // Points mode counts as point-cloud mode, yet it goes to the binarized
                    // generator through the default arm, not the Bayer one.
                    IsPointCloudMode = effectiveFillMode == ImageFillMode.Grayscale
                        || effectiveFillMode == ImageFillMode.Points;

                    // Each generator returns null when no pixel qualifies. The code then drops out
                    // of the try blocks and reaches the failure return at the end.
                    TopoDS_Shape compound = effectiveFillMode switch {
                        ImageFillMode.Grayscale => GenerateGrayscaleVertexGeometry(output, actualW, actualH),
                        ImageFillMode.VerticalLines => GenerateVerticalLineGeometry(output, actualW, actualH),
                        ImageFillMode.HorizontalLines => GenerateHorizontalLineGeometry(output, actualW, actualH),
                        ImageFillMode.CrossLines => GenerateCrossLineGeometry(output, actualW, actualH),
                        _ => GenerateVertexGeometry(output, actualW, actualH) // Default fallback
                    };

                if(compound != null) {
                        // Projection runs only when 3D is enabled with a model that is neither a
                        // slope nor a cylinder. Those two keep the flat BRep here, and
                        // GetEngravingBRep hands them to the base implementation.
                        BRep = compound;
                        // ------------------ 3D 投影处理 ------------------
                        if(Engraving != null && Engraving.Enable3D && Engraving.Model3D != null && Engraving.Model3D is not SlopeModel && Engraving.Model3D is not CylinderModel) {
                            // 投影样式：计算图像整体大小，创建巨大表面并投影
                            Bnd_Box box = new Bnd_Box();
                            // The box of the flat generated geometry, with skew included, sets the
                            // size and centre of the surface requested from the model.
                            BRepBndLib.Add(BRep, box);
                            if(!box.IsVoid()) {
                                double xmin = 0.0, ymin = 0.0, zmin = 0.0, xmax = 0.0, ymax = 0.0, zmax = 0.0;
                                box.Get(ref xmin, ref ymin, ref zmin, ref xmax, ref ymax, ref zmax);
                                double imageWidth = xmax - xmin;
                                double imageHeight = ymax - ymin;
                                double shapeBaseZ = 0.0;

                                // The surface extends 2 mm past the image on every side, so a 50 ×
                                // 30 mm image asks for a 54 × 34 mm surface.
                                double yPadding = 2.0; // mm
                                double projLength = imageWidth + yPadding * 2; // 增加宽度保证完全覆盖图像
                                double projWidth = imageHeight + yPadding * 2;

                                // 中心点（全局坐标系）
                                double cx = (xmin + xmax) / 2.0;
                                // The centre is taken in the shape's own coordinates at Z = 0. The
                                // body transform is passed separately to the model and the
                                // projection helper.
                                double cy = (ymin + ymax) / 2.0;
                                Pnt center = new Pnt(cx, cy, shapeBaseZ);

                                Trsf bodyTransform = Body?.GetTransformation() ?? Trsf.Identity;
                                TopoDS_Shape projSurface = Engraving.Model3D.MakeShape(projLength, projWidth, center, bodyTransform);

                                if(projSurface != null) {
                                    TopoDS_Shape? mapped = null;
                                    // Point modes use ProjectForEngraving on non-solid surfaces
                                    // and on custom backing solids, and ProjectPointsOnSurface on
                                    // any other solid. Line modes always use ProjectForEngraving.
                                    if(effectiveFillMode == ImageFillMode.Grayscale || effectiveFillMode == ImageFillMode.Points) {
                                        if(projSurface.ShapeType() != TopAbs_ShapeEnum.TopAbs_SOLID) {
                                            mapped = ProjectionHelper.ProjectForEngraving(
                                                projSurface, BRep, Engraving, Body?.GetTransformation() ?? Trsf.Identity);
                                        }
                                        else if(Engraving.Model3D is CustomBackingModel) {
                                            mapped = ProjectionHelper.ProjectForEngraving(
                                                projSurface, BRep, Engraving, Body?.GetTransformation() ?? Trsf.Identity);
                                        }
                                        else {
                                            mapped = ProjectionHelper.ProjectPointsOnSurface(BRep, projSurface);
                                        }
                                    }
                                    else {
                                        mapped = ProjectionHelper.ProjectForEngraving(
                                            projSurface, BRep, Engraving, Body?.GetTransformation() ?? Trsf.Identity);
                                    }

                                    if(mapped != null) {
                                        // 把投影背景面和投影图组合起来
                                        BRep_Builder builder = new BRep_Builder();
                                        // The final compound holds the projected geometry and,
                                        // when the model asks for it, the surface itself. If
                                        // projection returns null, the flat BRep stays.
                                        TopoDS_Compound finalComp = new TopoDS_Compound();
                                        builder.MakeCompound(finalComp);
                                        if(Engraving.Model3D.ShouldRender) {
                                            builder.Add(finalComp, projSurface);
                                        }
                                        builder.Add(finalComp, mapped);
                                        BRep = finalComp;
                                    }
                                }
                            }
                        }
                        return true;
                    }
                }
                finally {
                    if(ownsOutput) {
                        output?.Dispose();
                    }
                    resized?.Dispose();
                }
            } finally {
                smallSrc.Dispose();
            }
        }
        catch(Exception ex) {
            // The message is localized and includes the exception text. Control then falls through
            // to clear BRep and return false.
            Messages.Error(string.Format(Resources.Localization.Tr.T("Core_ImageGenerationFailed"), ex.Message));
        }

        BRep = null;
        return false;
    }

    /// <summary>
    /// 将处理后的 Mat 转换成顶点阵列。
    /// 如果是彩色图，灰度化转换后取欧几里得/平均灰度值反相，打包成顶点的附属属性提取。
    /// </summary>
    private TopoDS_Shape GenerateVertexGeometry(Mat smallSrc, int w, int h) {
        // Pixel (x, y) maps to X = x·px and Y = (h − y)·py, then shears to X + Y·tan(SkewAngle)
        // and Y + X·tan(SkewAngleY). With height 25 mm and h = 100, row 0 sits at 25 mm and row 99
        // at 0.25 mm.
        double pixelToMmX = PhysicalWidth / w;
        double pixelToMmY = PhysicalHeight / h;

        // 缓存防止冗余正切计算
        double tanSkewX = Math.Tan(SkewAngle);
        // The tangents are computed once, because every emitted point uses the same two shear
        // factors.
        double tanSkewY = Math.Tan(SkewAngleY);

        // checked makes an oversized grid throw OverflowException instead of renting a
        // wrapped-around length.
        int totalPixels = checked(w * h);
        // Rented arrays can be longer than requested, so every loop here stops at totalPixels or
        // w. All rentals are returned in the finally blocks.
        byte[] pixels = ArrayPool<byte>.Shared.Rent(totalPixels);
        double[]? xSkew = null;
        double[]? ySkew = null;
        try {
            xSkew = ArrayPool<double>.Shared.Rent(w);
            ySkew = ArrayPool<double>.Shared.Rent(w);
            // 提前缓存每一列的偏移量，避免循环内重复浮点乘法
            for(int xInit = 0; xInit < w; xInit++) {
                double tmp = xInit * pixelToMmX;
                xSkew[xInit] = tmp;
                ySkew[xInit] = tmp * tanSkewY;
            }

            // Only the first w × h bytes of the matrix are read, which assumes the continuous
            // single-channel layout described in MakeInternal.
            Marshal.Copy(smallSrc.Data, pixels, 0, totalPixels);
            // The gray values from before binarization are kept, so each emitted point can record
            // the gray it had, not just 0.
            byte[] grays = ArrayPool<byte>.Shared.Rent(totalPixels);
            System.Buffer.BlockCopy(pixels, 0, grays, 0, totalPixels);

            try {
                // Binarization runs in place, so pixels afterwards hold only 0 or 255.
                ApplyDitheringAndBinarize(pixels, w, h);

                // 去噪：在阈值/抖动之后、出点之前对二值图做孤立点清理。
                // 仅对"非扩散"二值化生效（无抖动/自适应）；误差扩散会冲淡稀疏的
                // 孤立像素，反而不需要。清理统一针对"黑色打点"（雕刻前景），
                // 因此对白底黑图与黑底白图同样有效。
                bool noDither = _ThreshMethod == ThresholdMethod.Adaptive
                                || !UseDithering
                                || DitherMode == DitheringMode.None;
                // The adaptive threshold counts as non-diffusing even when dithering is on. A
                // fixed or Otsu threshold with Stucki dithering gets no cleanup.
                if(EdgeCleanup && noDither) {
                    _DespeckleBinary(pixels, w, h);
                }

                TopoDS_Compound compound = new TopoDS_Compound();
                BRep_Builder builder = new BRep_Builder();
                builder.MakeCompound(compound);

                // A counting pass sizes generatedGrayscales exactly before any vertex is built.
                int totalPoints = 0;
                for(int i = 0; i < totalPixels; i++) {
                    if(pixels[i] == 0) {
                        totalPoints++;
                    }
                }
                // An all-white result clears the recorded grays and returns null, which
                // MakeInternal treats as failure.
                if(totalPoints == 0) {
                    _LastGeneratedGrayscales = Array.Empty<byte>();
                    return null;
                }

                byte[] generatedGrayscales = new byte[totalPoints];
                int pointIndex = 0;

                // Emission runs row by row from the top, left to right. Index i in
                // generatedGrayscales belongs to the i-th vertex added to the compound.
                for(int y = 0; y < h; y++) {
                    double baseY = (h - y) * pixelToMmY;
                    int rowOffset = y * w;
                    for(int x = 0; x < w; x++) {
                        int index = rowOffset + x;
                        byte gray = pixels[index];
                        if(gray == 0) { // 黑色点输出（未反色的灰度，0黑）
                            double xVal = xSkew[x] + baseY * tanSkewX;
                            double yVal = baseY + ySkew[x];

                            TopoDS_Vertex vertex = new TopoDS_Vertex();
                            // Each point becomes a standalone vertex with tolerance 0.01, added
                            // directly to the compound.
                            builder.MakeVertex(vertex, new Pnt(xVal, yVal, 0), 0.01);
                            builder.Add(compound, vertex);
                            generatedGrayscales[pointIndex++] = grays[index];
                        }
                    }
                }
                _LastGeneratedGrayscales = generatedGrayscales;

                return compound;
            } finally {
                ArrayPool<byte>.Shared.Return(grays, clearArray: false);
            }
        } finally {
            if(xSkew is not null) {
                ArrayPool<double>.Shared.Return(xSkew, clearArray: false);
            }
            if(ySkew is not null) {
                ArrayPool<double>.Shared.Return(ySkew, clearArray: false);
            }
            ArrayPool<byte>.Shared.Return(pixels, clearArray: false);
        }
    }

    /// <summary>
    /// No binarization happens here. A pixel becomes a point when its processed gray is at or below
    /// 4e + 2, where e is the Bayer entry at ((y &amp; 7) &lt;&lt; 3) | (x &amp; 7). The table
    /// therefore tiles the image every 8 pixels, and darker pixels pass at more positions.
    /// </summary>
    private TopoDS_Shape GenerateGrayscaleVertexGeometry(Mat smallSrc, int w, int h) {
        double pixelToMmX = PhysicalWidth / w;
        double pixelToMmY = PhysicalHeight / h;
        double tanSkewX = Math.Tan(SkewAngle);
        double tanSkewY = Math.Tan(SkewAngleY);

        int totalPixels = checked(w * h);
        byte[] pixels = ArrayPool<byte>.Shared.Rent(totalPixels);
        double[]? xSkew = null;
        double[]? ySkew = null;
        try {
            xSkew = ArrayPool<double>.Shared.Rent(w);
            ySkew = ArrayPool<double>.Shared.Rent(w);
            for(int xInit = 0; xInit < w; xInit++) {
                double tmp = xInit * pixelToMmX;
                xSkew[xInit] = tmp;
                ySkew[xInit] = tmp * tanSkewY;
            }

            Marshal.Copy(smallSrc.Data, pixels, 0, totalPixels);

            TopoDS_Compound compound = new TopoDS_Compound();
            BRep_Builder builder = new BRep_Builder();
            builder.MakeCompound(compound);

            // ---- First pass: count emitted vertices (no allocation) ----
            int outCount = 0;
            // The first pass repeats the same test only to count points, so the gray array can be
            // allocated at its exact size.
            for(int y = 0; y < h; y++) {
                int rowOffset = y * w;
                for(int x = 0; x < w; x++) {
                    // The index packs the row within the tile into the high three bits and the
                    // column into the low three. For x = 10 and y = 3 that gives 24 | 2 = 26.
                    int bx = ((y & 7) << 3) | (x & 7);
                    int bt = (Bayer8x8[bx] << 2) + 2;
                    if(pixels[rowOffset + x] <= bt) {
                        outCount++;
                    }
                }
            }
            // No qualifying pixel clears the recorded grays and returns null.
            if(outCount == 0) {
                _LastGeneratedGrayscales = Array.Empty<byte>();
                return null;
            }

            // ---- Second pass: build vertex geometry inline (no list alloc) ----
            byte[] generatedGrayscales = new byte[outCount];
            // Coordinates and shear match GenerateVertexGeometry. The recorded gray is the
            // processed value that was tested, not the value before processing.
            int pointIndex = 0;
            for(int y = 0; y < h; y++) {
                double baseY = (h - y) * pixelToMmY;
                int rowOffset = y * w;
                for(int x = 0; x < w; x++) {
                    int tileIndex = rowOffset + x;
                    byte gray = pixels[tileIndex];
                    int bx = ((y & 7) << 3) | (x & 7);
                    int bayerThreshold = (Bayer8x8[bx] << 2) + 2;

                    if(gray <= bayerThreshold) {
                        double xVal = xSkew[x] + baseY * tanSkewX;
                        double yVal = baseY + ySkew[x];

                        TopoDS_Vertex vertex = new TopoDS_Vertex();
                        builder.MakeVertex(vertex, new Pnt(xVal, yVal, 0), 0.01);
                        builder.Add(compound, vertex);
                        generatedGrayscales[pointIndex++] = gray;
                    }
                }
            }
            _LastGeneratedGrayscales = generatedGrayscales;

            return compound;
        } finally {
            if(xSkew is not null) {
                ArrayPool<double>.Shared.Return(xSkew, clearArray: false);
            }
            if(ySkew is not null) {
                ArrayPool<double>.Shared.Return(ySkew, clearArray: false);
            }
            ArrayPool<byte>.Shared.Return(pixels, clearArray: false);
        }
    }

    /// <summary>
    /// 将值限制在 [0, 255] 范围内，返回 byte。
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static byte ClampPixel(int val)
        => (byte)(val < 0 ? 0 : val > 255 ? 255 : val);

    /// <summary>
    /// Builds the edge directly from a Geom_Line with a unit direction. The parameter range 0..len
    /// then equals the distance from p1, and reversing the second vertex marks it as the end.
    /// Points closer than 1e-12 give null, and all tolerances are 1e-7.
    /// </summary>
    private static TopoDS_Edge? MakeLineEdgeFast(Pnt p1, Pnt p2) {
        // 快速直接构造Geom_Line和TopoDS_Edge
        // 这比BRepBuilderAPI_MakeEdge(p1, p2)产生的构建历史节点更轻量
        double dx = p2.X - p1.X, dy = p2.Y - p1.Y, dz = p2.Z - p1.Z;
        double len = Math.Sqrt(dx * dx + dy * dy + dz * dz);
        if(len < 1e-12) {
            return null;
        }
        var dir = new Dir(dx / len, dy / len, dz / len);
        var line = new Geom_Line(p1, dir);
        var builder = new BRep_Builder();
        TopoDS_Vertex vp1 = new TopoDS_Vertex();
        builder.MakeVertex(vp1, p1, 1e-7);
        TopoDS_Vertex vp2 = new TopoDS_Vertex();
        builder.MakeVertex(vp2, p2, 1e-7);
        var edge = new TopoDS_Edge();
        builder.MakeEdge(edge, line, 1e-7);
        builder.Add(edge, vp1);
        vp2.Orientation(TopAbs_Orientation.TopAbs_REVERSED);
        builder.Add(edge, vp2);
        builder.Range(edge, 0, len);
        return edge;
    }

    /// <summary>
    /// 将处理后的 Mat 转换成纵向连续线条阵列
    /// </summary>
    private TopoDS_Shape GenerateVerticalLineGeometry(Mat smallSrc, int w, int h) {
        // Each column is scanned for vertical runs of black pixels, and each run becomes one edge.
        // Coordinates follow the same mapping and shear as the point generators.
        double pixelToMmX = PhysicalWidth / w;
        double pixelToMmY = PhysicalHeight / h;
        double tanSkewX = Math.Tan(SkewAngle);
        double tanSkewY = Math.Tan(SkewAngleY);

        int totalPixels = checked(w * h);
        byte[] pixels = ArrayPool<byte>.Shared.Rent(totalPixels);
        try {
            // 已提前得到灰度矩阵（BW/BBG 模式下灰度或二值化后的单通道），
            // 灰度化/去色逻辑已上移到图像加载之后、与 pipeline 统一入口。
            Marshal.Copy(smallSrc.Data, pixels, 0, totalPixels);

            // The pixels are binarized with the same rules as the point path, without the edge
            // cleanup.
            ApplyDitheringAndBinarize(pixels, w, h);

            // 多线程收集，用ConcurrentBag避免锁竞争
            var edges = new System.Collections.Concurrent.ConcurrentBag<TopoDS_Edge>();

            // Columns run in parallel. The lambda only reads pixels, and edges go into a
            // ConcurrentBag, whose enumeration order is unspecified, so the order of edges in the
            // compound can differ between runs.
            System.Threading.Tasks.Parallel.For(0, w, x => {
                double xBase = x * pixelToMmX;
                int? startY = null;
                // Looping to y == h treats the row past the bottom as white, which closes a run
                // that reaches the last row. A run over rows 3..6 closes at y = 7, spanning (h −
                // 3)·py down to (h − 7)·py, which is four pixels.
                for(int y = 0; y <= h; y++) {
                    bool isBlack = false;
                    if(y < h) {
                        int idx = y * w + x;
                        isBlack = pixels[idx] == 0; // 0: 黑色点输出（未反色的灰度，0黑）
                    }

                    if(isBlack && startY == null) {
                        startY = y;
                    }
                    else if(!isBlack && startY != null) {
                        double baseYTop = (h - startY.Value) * pixelToMmY;
                        double baseYBottom = (h - y) * pixelToMmY;

                        var p1 = new Pnt(xBase + baseYTop * tanSkewX, baseYTop + xBase * tanSkewY, 0);
                        var p2 = new Pnt(xBase + baseYBottom * tanSkewX, baseYBottom + xBase * tanSkewY, 0);

                        // Runs shorter than 0.01 mm are dropped. At a pitch below 0.01 mm, a
                        // single isolated pixel produces no edge.
                        if(p1.Distance(p2) > 0.01) {
                            TopoDS_Edge edge = MakeLineEdgeFast(p1, p2);
                            if(edge != null) {
                                edges.Add(edge);
                            }
                        }
                        startY = null;
                    }
                }
            });

            // No edges returns null, the same failure signal the point generators use.
            if(edges.IsEmpty) {
                return null;
            }

            TopoDS_Compound compound = new TopoDS_Compound();
            BRep_Builder builder = new BRep_Builder();
            builder.MakeCompound(compound);
            foreach(var edge in edges) {
                builder.Add(compound, edge);
            }

            return compound;
        } finally {
            ArrayPool<byte>.Shared.Return(pixels, clearArray: false);
        }
    }

    /// <summary>
    /// 归一化为横向连续线条阵列
    /// </summary>
    private TopoDS_Shape GenerateHorizontalLineGeometry(Mat smallSrc, int w, int h) {
        // Same run extraction as the vertical version, but along rows. Looping to x == w closes
        // runs at the right border, and a run from startX to x spans x − startX pixels.
        double pixelToMmX = PhysicalWidth / w;
        double pixelToMmY = PhysicalHeight / h;
        double tanSkewX = Math.Tan(SkewAngle);
        double tanSkewY = Math.Tan(SkewAngleY);

        int totalPixels = checked(w * h);
        byte[] pixels = ArrayPool<byte>.Shared.Rent(totalPixels);
        try {
            // 已提前得到灰度矩阵（BW/BBG 模式下灰度或二值化后的单通道），
            // 灰度化/去色逻辑已上移到图像加载之后、与 pipeline 统一入口。
            Marshal.Copy(smallSrc.Data, pixels, 0, totalPixels);

            ApplyDitheringAndBinarize(pixels, w, h);

            var edges = new System.Collections.Concurrent.ConcurrentBag<TopoDS_Edge>();

            System.Threading.Tasks.Parallel.For(0, h, y => {
                double yMm = (h - y) * pixelToMmY;
                int? startX = null;
                for(int x = 0; x <= w; x++) {
                    bool isBlack = false;
                    if(x < w) {
                        int idx = y * w + x;
                        isBlack = pixels[idx] == 0; // 0: 黑色点输出（未反色的灰度，0黑）
                    }

                    if(isBlack && startX == null) {
                        startX = x;
                    }
                    else if(!isBlack && startX != null) {
                        double xMmLeft = startX.Value * pixelToMmX;
                        double xMmRight = x * pixelToMmX;

                        var p1 = new Pnt(xMmLeft + yMm * tanSkewX, yMm + xMmLeft * tanSkewY, 0);
                        var p2 = new Pnt(xMmRight + yMm * tanSkewX, yMm + xMmRight * tanSkewY, 0);

                        if(p1.Distance(p2) > 0.01) {
                            TopoDS_Edge edge = MakeLineEdgeFast(p1, p2);
                            if(edge != null) {
                                edges.Add(edge);
                            }
                        }
                        startX = null;
                    }
                }
            });

            if(edges.IsEmpty) {
                return null;
            }

            TopoDS_Compound compound = new TopoDS_Compound();
            BRep_Builder builder = new BRep_Builder();
            builder.MakeCompound(compound);
            foreach(var edge in edges) {
                builder.Add(compound, edge);
            }

            return compound;
        } finally {
            ArrayPool<byte>.Shared.Return(pixels, clearArray: false);
        }
    }

    /// <summary>
    /// 归一化为十字填充线条阵列
    /// </summary>
    private TopoDS_Shape GenerateCrossLineGeometry(Mat smallSrc, int w, int h) {
        // Vertical and horizontal runs go into one bag, so every black pixel belongs to up to two
        // edges in the final compound.
        double pixelToMmX = PhysicalWidth / w;
        double pixelToMmY = PhysicalHeight / h;
        double tanSkewX = Math.Tan(SkewAngle);
        double tanSkewY = Math.Tan(SkewAngleY);

        int totalPixels = checked(w * h);
        byte[] pixels = ArrayPool<byte>.Shared.Rent(totalPixels);
        try {
            // 已提前得到灰度矩阵（BW/BBG 模式下灰度或二值化后的单通道），
            // 灰度化/去色逻辑已上移到图像加载之后、与 pipeline 统一入口。
            Marshal.Copy(smallSrc.Data, pixels, 0, totalPixels);

            // 预处理阈值和抖动
            ApplyDitheringAndBinarize(pixels, w, h);

            // Both parallel loops only read the binarized pixels and add to the same bag, so they
            // can run one after the other without copying.
            var edges = new System.Collections.Concurrent.ConcurrentBag<TopoDS_Edge>();

            // 纵向扫描线
            System.Threading.Tasks.Parallel.For(0, w, x => {
                double xBase = x * pixelToMmX;
                int? startY = null;
                for(int y = 0; y <= h; y++) {
                    bool isBlack = false;
                    if(y < h) {
                        int idx = y * w + x;
                        isBlack = pixels[idx] == 0; // 0: 黑色点输出（未反色的灰度，0黑）
                    }

                    if(isBlack && startY == null) {
                        startY = y;
                    }
                    else if(!isBlack && startY != null) {
                        double baseYTop = (h - startY.Value) * pixelToMmY;
                        double baseYBottom = (h - y) * pixelToMmY;

                        var p1 = new Pnt(xBase + baseYTop * tanSkewX, baseYTop + xBase * tanSkewY, 0);
                        var p2 = new Pnt(xBase + baseYBottom * tanSkewX, baseYBottom + xBase * tanSkewY, 0);

                        if(p1.Distance(p2) > 0.01) {
                            TopoDS_Edge edge = MakeLineEdgeFast(p1, p2);
                            if(edge != null) {
                                edges.Add(edge);
                            }
                        }
                        startY = null;
                    }
                }
            });

            // 横向扫描线
            System.Threading.Tasks.Parallel.For(0, h, y => {
                double yMm = (h - y) * pixelToMmY;
                int? startX = null;
                for(int x = 0; x <= w; x++) {
                    bool isBlack = false;
                    if(x < w) {
                        int idx = y * w + x;
                        isBlack = pixels[idx] == 0; // 0: 黑色点输出（未反色的灰度，0黑）
                    }

                    if(isBlack && startX == null) {
                        startX = x;
                    }
                    else if(!isBlack && startX != null) {
                        double xMmLeft = startX.Value * pixelToMmX;
                        double xMmRight = x * pixelToMmX;

                        var p1 = new Pnt(xMmLeft + yMm * tanSkewX, yMm + xMmLeft * tanSkewY, 0);
                        var p2 = new Pnt(xMmRight + yMm * tanSkewX, yMm + xMmRight * tanSkewY, 0);

                        if(p1.Distance(p2) > 0.01) {
                            TopoDS_Edge edge = MakeLineEdgeFast(p1, p2);
                            if(edge != null) {
                                edges.Add(edge);
                            }
                        }
                        startX = null;
                    }
                }
            });

            if(edges.IsEmpty) {
                return null;
            }

            TopoDS_Compound compound = new TopoDS_Compound();
            BRep_Builder builder = new BRep_Builder();
            builder.MakeCompound(compound);
            foreach(var edge in edges) {
                builder.Add(compound, edge);
            }

            return compound;
        } finally {
            ArrayPool<byte>.Shared.Return(pixels, clearArray: false);
        }
    }

    /// <summary>
    /// 统一的阈值与抖动处理。
    /// 根据 ThresholdMethod 与 UseDithering/DitherMode 三条正交轴分派：
    ///   - ThreshMethod 决定基础二值判定（Fixed / Otsu / Adaptive）
    ///   - UseDithering 控制是否施加抖动（执行时是否使用DitherMode算法）
    ///   - DitherMode 选择具体的抖动算法
    /// Adaptive 路径已自带局部灰度归一化，一律不再叠加误差扩散。
    /// </summary>
    private void ApplyDitheringAndBinarize(byte[] pixels, int w, int h) {
        // Sets every pixel to 0 (black) or 255 (white) in place. The adaptive threshold replaces
        // the global cut-off and never adds dithering.
        int totalPixels = checked(w * h);

        // 自适应阈值：局部邻域均值（积分图加速）天然适应不均匀亮度，
        // 已内置局部归一化，不叠加误差扩散。
        if(_ThreshMethod == ThresholdMethod.Adaptive) {
            // The adaptive branch ignores Threshold, UseDithering and DitherMode.
            _ApplyAdaptiveThreshold(pixels, w, h);
            return;
        }

        int threshold = _ThreshMethod == ThresholdMethod.Otsu
            ? _ComputeOtsuThreshold(pixels, totalPixels)
            : Threshold;

        if(!UseDithering) {
            // 未启用抖动算法：简单阈值判定
            for(int i = 0; i < totalPixels; i++) {
                // The test is strict, so with a cut-off of 128, 127 turns black and 128 turns
                // white.
                pixels[i] = (byte)(pixels[i] < threshold ? 0 : 255);
            }
            return;
        }

        // 抖动算法统一下拉框选择
        switch(DitherMode) {
            // A dither mode of None behaves the same as turning dithering off.
            case DitheringMode.None:
                for(int i = 0; i < totalPixels; i++) {
                    pixels[i] = (byte)(pixels[i] < threshold ? 0 : 255);
                }
                break;
            case DitheringMode.OrderedBayer8x8:
                _ApplyOrderedBayer8x8(pixels, w, h, threshold);
                break;
            case DitheringMode.JarvisJudiceNinke:
                // The weights map in order: w1 and w2 go to x+1 and x+2 on the same row; w3..w7 go
                // to x−2..x+2 on the next row; w8..w12 go to x−2..x+2 two rows down. The divisor
                // is 48 here.
                _ApplyErrorDiffusion(pixels, w, h, threshold, 48,
                    7, 5, 3, 5, 7, 5, 3, 1, 3, 5, 3, 1);
                break;
            case DitheringMode.Stucki:
                _ApplyErrorDiffusion(pixels, w, h, threshold, 42,
                    8, 4, 2, 4, 8, 4, 2, 1, 2, 4, 2, 1);
                break;
            case DitheringMode.Burkes:
                // The second-row weights are all zero here, so error spreads over two rows only.
                _ApplyErrorDiffusion(pixels, w, h, threshold, 32,
                    8, 4, 2, 4, 8, 4, 2, 0, 0, 0, 0, 0);
                break;
            case DitheringMode.Sierra:
                _ApplyErrorDiffusion(pixels, w, h, threshold, 32,
                    5, 3, 2, 4, 5, 4, 2, 0, 2, 3, 2, 0);
                break;
            case DitheringMode.Atkinson:
                _ApplyAtkinson(pixels, w, h, threshold);
                break;
            case DitheringMode.FloydSteinberg:
            // Any mode not listed falls back to Floyd–Steinberg.
            default:
                _ApplyFloydSteinberg(pixels, w, h, threshold);
                break;
        }
    }

    /// <summary>
    /// Otsu 直方图阈值（256 桶直方图灰度）。
    /// </summary>
    private static int _ComputeOtsuThreshold(byte[] pixels, int n) {
        // Returns t + 1, where t maximizes the between-class variance and the background class
        // holds values up to t. Since callers test pixel < threshold, every value up to t turns
        // black. For half 0 and half 255 the maximum is first reached at t = 0, so the result is
        // 1. An empty input returns 128.
        if(n <= 0) {
            return 128;
        }
        // A 256-bucket histogram on the stack avoids any heap allocation for each call.
        Span<int> hist = stackalloc int[256];
        for(int i = 0; i < n; i++) {
            hist[pixels[i]]++;
        }
        long total = 0;
        for(int t = 0; t < 256; t++) {
            total += (long)t * hist[t];
        }

        long wB = 0, sumB = 0;
        double maxVar = -1;
        int best = 128;
        for(int t = 0; t < 256; t++) {
            wB += hist[t];
            if(wB == 0) {
                continue;
            }
            // Once every pixel is in the background class, no split remains, so the scan stops.
            long wF = n - wB;
            if(wF == 0) {
                break;
            }
            sumB += (long)t * hist[t];
            double mB = (double)sumB / wB;
            double mF = (double)(total - sumB) / wF;
            double diff = mB - mF;
            double varBetween = (double)wB * wF * diff * diff;
            if(varBetween > maxVar) {
                maxVar = varBetween;
                best = t + 1;
            }
        }
        return best;
    }

    /// <summary>
    /// 自适应阈值：利用积分图（累积和）计算局部均值，
    /// 将每个像素与 localMean - AdaptiveC 比较。
    /// </summary>
    private void _ApplyAdaptiveThreshold(byte[] pixels, int w, int h) {
        // The unused checked product throws OverflowException for grids too large to index, before
        // any buffer is rented.
        checked {
            _ = w * h;
        }

        if(w < 1 || h < 1) {
            return;
        }

        // The block size is forced odd and at least 3, so the window stays centred on the pixel:
        // 24 becomes 25.
        int blockSize = AdaptiveBlockSize;
        if(blockSize < 3) {
            blockSize = 3;
        }
        if((blockSize & 1) == 0) {
            blockSize++;
        }
        int half = blockSize / 2;
        int cNode = AdaptiveC;

        // 分配积分图，结构为(w+1) * (h+1) 的累积和矩阵
        int stride = w + 1;
        // integral[r·stride + c] holds the sum of all pixels in rows below r and columns below c.
        // Row 0 and column 0 are zero, which keeps the box-sum formula free of edge checks.
        long[] integral = ArrayPool<long>.Shared.Rent(stride * (h + 1));
        try {
            // 初始化积分图边界
            for(int c = 0; c <= w; c++) {
                integral[c] = 0;
            }
            for(int r = 1; r <= h; r++) {
                long rowSum = 0;
                int rowBase = (r - 1) * w;
                int integralBase = r * stride;
                int integralAbove = (r - 1) * stride;
                integral[integralBase] = 0;
                for(int c = 1; c <= w; c++) {
                    // rowSum accumulates the current image row, and adding the entry from the row
                    // above turns it into a 2D prefix sum.
                    rowSum += pixels[rowBase + (c - 1)];
                    integral[integralBase + c] = integral[integralAbove + c] + rowSum;
                }
            }

            // 统一为显示类型（未反色的灰度）；pixels < thr 判黑(0黑)，反色路径已由上游保证
            for(int r = 0; r < h; r++) {
                // Windows are clipped at the borders, so edge pixels use smaller areas. With block
                // 25 (half 12), pixel (0,0) averages a 13 × 13 = 169-pixel box.
                int y0 = r - half;
                if(y0 < 0) {
                    y0 = 0;
                }
                int y1 = r + half;
                if(y1 > h - 1) {
                    y1 = h - 1;
                }
                int rowBase = r * w;
                for(int c = 0; c < w; c++) {
                    int x0 = c - half;
                    if(x0 < 0) {
                        x0 = 0;
                    }
                    int x1 = c + half;
                    if(x1 > w - 1) {
                        x1 = w - 1;
                    }

                    long area = (long)(x1 - x0 + 1) * (y1 - y0 + 1);
                    // Four-term inclusion–exclusion on the integral image gives the box sum in
                    // constant time.
                    long sum = integral[(y1 + 1) * stride + (x1 + 1)]
                              - integral[y0 * stride + (x1 + 1)]
                              - integral[(y1 + 1) * stride + x0]
                              + integral[y0 * stride + x0];
                    double localMean = (double)sum / area;

                    // A pixel turns black when it is below localMean − AdaptiveC; with mean 120
                    // and C = 10, anything under 110. In-place writes are harmless, because the
                    // integral was built before this loop.
                    pixels[rowBase + c] = (byte)(pixels[rowBase + c] < localMean - cNode ? 0 : 255);
                }
            }
        } finally {
            ArrayPool<long>.Shared.Return(integral, clearArray: false);
        }
    }

    /// <summary>
    /// 二值化后的孤立点清理：基于 3×3 邻域黑色像素计数的局部投票。
    /// 黑色邻居不超过 1 个的孤立黑点置白；黑色邻居不少于 7 个的白点置黑。
    /// 图像边缘一圈像素不处理。
    /// </summary>
    private static void _DespeckleBinary(byte[] pixels, int w, int h) {
        // Grids narrower or shorter than 3 are skipped, because the 3 × 3 window needs an interior
        // pixel.
        if(w < 3 || h < 3) {
            return;
        }

        int totalPixels = checked(w * h);
        byte[] src = ArrayPool<byte>.Shared.Rent(totalPixels);
        try {
            // Votes are counted on a copy of the image, so a pixel flipped earlier does not affect
            // its neighbours' counts.
            System.Buffer.BlockCopy(pixels, 0, src, 0, totalPixels);
            // 基于原始副本计数，避免已修改像素影响后续判定。
            for(int y = 1; y < h - 1; y++) {
                int row = y * w;
                for(int x = 1; x < w - 1; x++) {
                    int p = row + x;
                    int up = p - w;
                    int down = p + w;
                    // Counts black pixels among the eight neighbours. A black pixel with at most
                    // one black neighbour turns white, and a white pixel with seven or eight turns
                    // black.
                    int blackCnt =
                        (src[up - 1] == 0 ? 1 : 0) + (src[up] == 0 ? 1 : 0) + (src[up + 1] == 0 ? 1 : 0) +
                        (src[p - 1] == 0 ? 1 : 0) + (src[p + 1] == 0 ? 1 : 0) +
                        (src[down - 1] == 0 ? 1 : 0) + (src[down] == 0 ? 1 : 0) + (src[down + 1] == 0 ? 1 : 0);
                    if(src[p] == 0) {
                        if(blackCnt <= 1) {
                            pixels[p] = 255;
                        }
                    }
                    else {
                        if(blackCnt >= 7) {
                            pixels[p] = 0;
                        }
                    }
                }
            }
        } finally {
            ArrayPool<byte>.Shared.Return(src, clearArray: false);
        }
    }

    // ==================== Dithering 算法实现 ====================

    private void _ApplyFloydSteinberg(byte[] pixels, int w, int h, int threshold) {
        // Error goes 7/16 right, 3/16 down-left, 5/16 down and 1/16 down-right, with integer
        // division truncating toward zero. An error of 100 spreads as 43, 18, 31 and 6, which
        // totals 98. Neighbours are updated in place, so later pixels are thresholded on their
        // adjusted values.
        for(int y = 0; y < h; y++) {
            int row = y * w;
            for(int x = 0; x < w; x++) {
                int idx = row + x;
                byte oldVal = pixels[idx];
                // 二值输出：pixels>=threshold 为白色(255)，pixels<threshold 为黑色(0)
                byte newVal = oldVal < threshold ? (byte)0 : (byte)255;
                // The thresholded pixel is written before the error spreads. Error = old − new
                // lies in −255..254, and ClampPixel keeps each neighbour within 0..255.
                pixels[idx] = newVal;
                int error = oldVal - newVal;

                if(x + 1 < w) {
                    pixels[idx + 1] = ClampPixel(pixels[idx + 1] + (error * 7 / 16));
                }
                if(y + 1 < h) {
                    int nRow = idx + w;
                    if(x > 0) {
                        pixels[nRow - 1] = ClampPixel(pixels[nRow - 1] + (error * 3 / 16));
                    }
                    pixels[nRow] = ClampPixel(pixels[nRow] + (error * 5 / 16));
                    if(x + 1 < w) {
                        pixels[nRow + 1] = ClampPixel(pixels[nRow + 1] + (error * 1 / 16));
                    }
                }
            }
        }
    }

    /// <summary>
    /// Generic kernel over a 5-wide window and up to two rows below, with each share computed as
    /// error × weight / divisor. Pixels whose error is zero are skipped. Next-row and second-row
    /// weights of zero are skipped, so a kernel can leave positions out.
    /// </summary>
    private void _ApplyErrorDiffusion(
        byte[] pixels, int w, int h, int threshold, int divisor,
        int w1, int w2, int w3, int w4, int w5, int w6, int w7, int w8 = 0, int w9 = 0, int w10 = 0, int w11 = 0, int w12 = 0) {
        for(int y = 0; y < h; y++) {
            int row = y * w;
            for(int x = 0; x < w; x++) {
                int idx = row + x;
                byte oldVal = pixels[idx];
                byte newVal = oldVal < threshold ? (byte)0 : (byte)255;
                pixels[idx] = newVal;
                int error = oldVal - newVal;
                if(error == 0) {
                    continue;
                }

                // 当前行右侧
                if(x + 1 < w) {
                    // Each share is truncated on its own, so the shares can add up to slightly
                    // less than the full error.
                    pixels[idx + 1] = ClampPixel(pixels[idx + 1] + (error * w1 / divisor));
                }
                if(x + 2 < w) {
                    pixels[idx + 2] = ClampPixel(pixels[idx + 2] + (error * w2 / divisor));
                }

                // 第一行偏移
                if(y + 1 < h) {
                    int nRow1 = idx + w;
                    if(x - 2 >= 0 && w3 != 0) {
                        pixels[nRow1 - 2] = ClampPixel(pixels[nRow1 - 2] + (error * w3 / divisor));
                    }
                    if(x - 1 >= 0 && w4 != 0) {
                        pixels[nRow1 - 1] = ClampPixel(pixels[nRow1 - 1] + (error * w4 / divisor));
                    }
                    if(w5 != 0) {
                        pixels[nRow1] = ClampPixel(pixels[nRow1] + (error * w5 / divisor));
                    }
                    if(x + 1 < w && w6 != 0) {
                        pixels[nRow1 + 1] = ClampPixel(pixels[nRow1 + 1] + (error * w6 / divisor));
                    }
                    if(x + 2 < w && w7 != 0) {
                        pixels[nRow1 + 2] = ClampPixel(pixels[nRow1 + 2] + (error * w7 / divisor));
                    }
                }

                // 第二行偏移 (非所有算法都有)
                if(y + 2 < h) {
                    int nRow2 = idx + (w * 2);
                    if(x - 2 >= 0 && w8 != 0) {
                        pixels[nRow2 - 2] = ClampPixel(pixels[nRow2 - 2] + (error * w8 / divisor));
                    }
                    if(x - 1 >= 0 && w9 != 0) {
                        pixels[nRow2 - 1] = ClampPixel(pixels[nRow2 - 1] + (error * w9 / divisor));
                    }
                    if(w10 != 0) {
                        pixels[nRow2] = ClampPixel(pixels[nRow2] + (error * w10 / divisor));
                    }
                    if(x + 1 < w && w11 != 0) {
                        pixels[nRow2 + 1] = ClampPixel(pixels[nRow2 + 1] + (error * w11 / divisor));
                    }
                    if(x + 2 < w && w12 != 0) {
                        pixels[nRow2 + 2] = ClampPixel(pixels[nRow2 + 2] + (error * w12 / divisor));
                    }
                }
            }
        }
    }

    /// <summary>
    /// Each of six neighbours gets error / 8, so only 6/8 of the error spreads. An error of 100
    /// gives 12 to each. Errors between −7 and 7 truncate to zero and spread nothing.
    /// </summary>
    private void _ApplyAtkinson(byte[] pixels, int w, int h, int threshold) {
        for(int y = 0; y < h; y++) {
            int row = y * w;
            for(int x = 0; x < w; x++) {
                int idx = row + x;
                byte oldVal = pixels[idx];
                byte newVal = oldVal < threshold ? (byte)0 : (byte)255;
                pixels[idx] = newVal;
                int error = oldVal - newVal;

                if(error == 0) {
                    continue;
                }

                int e8 = error / 8;
                if(e8 == 0) {
                    continue;
                }

                if(x + 1 < w) {
                    pixels[idx + 1] = ClampPixel(pixels[idx + 1] + e8);
                }
                if(x + 2 < w) {
                    pixels[idx + 2] = ClampPixel(pixels[idx + 2] + e8);
                }

                if(y + 1 < h) {
                    int nRow1 = idx + w;
                    if(x - 1 >= 0) {
                        pixels[nRow1 - 1] = ClampPixel(pixels[nRow1 - 1] + e8);
                    }
                    pixels[nRow1] = ClampPixel(pixels[nRow1] + e8);
                    if(x + 1 < w) {
                        pixels[nRow1 + 1] = ClampPixel(pixels[nRow1 + 1] + e8);
                    }
                }

                if(y + 2 < h) {
                    int nRow2 = idx + (w * 2);
                    pixels[nRow2] = ClampPixel(pixels[nRow2] + e8);
                }
            }
        }
    }

    /// <summary>
    /// 判断处理参数是否需要以彩色方式读取原图（色相/饱和度调整或依赖颜色的效果）。
    /// </summary>
    private static bool _NeedsColorInput(ImageProcessParams p) {
        // Color decoding is needed when Hue differs from 0 by more than 0.1, Saturation differs
        // from 1 by more than 0.01, the effect enum value is one of the listed numbers, or the
        // effect is Art_OilPaint.
        if(System.Math.Abs(p.Hue) > 0.1 || System.Math.Abs(p.Saturation - 1.0) > 0.01) {
            return true;
        }
        int effect = (int)p.EffectType;
        return effect is 4 or 5 or 14 or 15 || p.EffectType == ImageEffectType.Art_OilPaint;
    }

    /// <summary>
    /// 判断给定图像处理参数是否为"原样输出"（身份变换）。
    /// 为身份变换时调用方跳过 ImageProcessor.Execute，直接使用缩放后的矩阵，
    /// 避免对原图做完整复制。
    /// 涵盖：无效果、不反色、曝光=1、对比度=1、亮度=0、
    /// Gamma≤0.01 或 =1、ColorLevels≥255 或 &lt;2、Hue=0 且 Saturation=1。
    /// </summary>
    private static bool _IsIdentityProcessing(ImageProcessParams p) {
        // Only p.EffectType is checked, not the EffectParams list. GetParams fills the list from
        // EffectType, and ApplyParams keeps EffectType in step with the first enabled entry.
        if(p.EffectType != ImageEffectType.None) {
            return false;
        }
        if(p.Invert) {
            return false;
        }
        if(System.Math.Abs(p.Exposure - 1.0) > 0.01) {
            return false;
        }
        if(System.Math.Abs(p.Contrast - 1.0) > 0.01
            || System.Math.Abs(p.Brightness) > 0.01) {
            return false;
        }
        // Gamma at or below 0.01 counts as unchanged, just like gamma 1.
        if(p.Gamma > 0.01 && System.Math.Abs(p.Gamma - 1.0) > 0.01) {
            return false;
        }
        // ColorLevels of 1 or 300 count as no change, while 16 forces processing.
        if(p.ColorLevels < 255 && p.ColorLevels >= 2) {
            return false;
        }
        if(System.Math.Abs(p.Hue) > 0.1 || System.Math.Abs(p.Saturation - 1.0) > 0.01) {
            return false;
        }
        return true;
    }

    /// <summary>
    /// 缓存上一次生成打点对应的原始灰度值。
    /// </summary>
    public IReadOnlyList<byte> LastGeneratedGrayscales => _LastGeneratedGrayscales;
    /// <summary>
    /// Replaced by both point generators and used by index alongside the emitted vertices. The line
    /// generators leave it unchanged.
    /// </summary>
    private byte[] _LastGeneratedGrayscales = [];

    // ==================== IEngravable ====================

    // Cached engraving geometry keyed by image parameters
    private TopoDS_Shape? _CachedEngravingBRep = null;
    /// <summary>
    /// The cached shape and its key are updated together, and only when a build succeeds.
    /// </summary>
    private string? _CachedEngravingKey = null;

    /// <summary>
    /// 位图模式下返回按灰度生成的打点几何，用于生成扫描路径；
    /// 其他模式直接返回当前 BRep。
    /// </summary>
    public override TopoDS_Shape? GetEngravingBRep() {
        // 当启用 3D 投影或圆柱体深度雕刻时，BRep 已被修改为投影后的 3D 形状复合曲面（包含 Face），
        // 必须直接返回 BRep，以保证扫描路径生成器（BodyScanPathGenerator）能洞察到 3D 表面采样或三维轮廓分割策略。
        EngravingConfig? cfg = Engraving;
        // Slope and cylinder models go to the base implementation, unaffected by FillMode or the
        // cache.
        if(cfg != null && cfg.Enable3D && cfg.Model3D is SlopeModel or CylinderModel) {
            return base.GetEngravingBRep();
        }

        // Modes other than bitmap, and any surface mapping, already have their engraving geometry
        // in BRep from MakeInternal.
        if(FillMode != ImageFillMode.None || HasSurfaceMapping) {
            return GetBRep();
        }

        if(string.IsNullOrEmpty(ImagePath) || !File.Exists(ImagePath)) {
            return GetBRep();
        }

        // 缓存：同一图片参数不变时复用上一次生成的打点几何
        string cacheKey = ImagePath + "|" +
            PhysicalWidth.ToString("F4") + "|" + PhysicalHeight.ToString("F4") + "|" +
            Dpi.ToString("F2") + "|" + MaxResolution + "|" +
            SkewAngle.ToString("F4") + "|" + SkewAngleY.ToString("F4") + "|" +
            File.GetLastWriteTimeUtc(ImagePath).Ticks + "|" + new FileInfo(ImagePath).Length + "|" +
            Invert + "|" + Brightness.ToString("R") + "|" + Contrast.ToString("R") + "|" +
            Hue.ToString("R") + "|" + Saturation.ToString("R") + "|" + Gamma.ToString("R") + "|" +
            Exposure.ToString("R") + "|" + Threshold + "|" + ColorLevels + "|" + UseDithering + "|" +
            EffectType + "|" + EffectIntensity.ToString("R") + "|" +
            (EffectParams == null ? "" : string.Join(";", EffectParams.Select(e => e == null ? "" : e.EffectType + ":" + e.Intensity + ":" + e.IsEnabled)));
        // The key joins the path, size, DPI, cap, skew, file time and length, and the processing
        // values. Sizes and skew are formatted to four decimals, so differences below 0.00005
        // share a cached shape. The "R" format keeps processing values exact.
        if(_CachedEngravingBRep != null && _CachedEngravingKey == cacheKey) {
            return _CachedEngravingBRep;
        }

        // A failed build neither updates the cache nor falls back to it. It returns the current
        // BRep, which in bitmap mode is the placeholder face.
        TopoDS_Shape? engShape = _BuildGrayscaleShape();
        if(engShape != null) {
            _CachedEngravingBRep = engShape;
            _CachedEngravingKey = cacheKey;
            return engShape;
        }

        return GetBRep();
    }

    /// <summary>
    /// 用灰度模式生成打点形状，不依赖当前 FillMode 是否为灰度模式。
    /// </summary>
    private TopoDS_Shape? _BuildGrayscaleShape() {
        // Samples the image exactly as MakeInternal does, then runs only the Bayer grayscale
        // generator, with no edge cleanup and no projection. It updates LastGeneratedGrayscales as
        // a side effect, and any exception is swallowed as null without a message.
        try {
            // 灰度模式只需要灰度输入，跳过彩色转换以节省算力
            ImageProcessParams p = GetParams();
            bool needColor = _NeedsColorInput(p);
            using Mat src = Cv2.ImRead(ImagePath, needColor ? ImreadModes.Color : ImreadModes.Grayscale);
            if(src.Empty()) {
                return null;
            }

            Mat smallSrc = new Mat();
            try {
                Cv2.Resize(src, smallSrc, new Size(src.Width, src.Height),
                interpolation: InterpolationFlags.Area);

                double dpi = Math.Max(1.0, Dpi);
                double pixelToMm = 25.4 / dpi;
                double targetW = PhysicalWidth;
                double targetH = PhysicalHeight;

                int w = Math.Max(1, (int)Math.Round(targetW / pixelToMm));
                int h = Math.Max(1, (int)Math.Round(targetH / pixelToMm));

                if(MaxResolution > 0 && (w > MaxResolution || h > MaxResolution)) {
                    double sc = (double)MaxResolution / Math.Max(w, h);
                    w = Math.Max(1, (int)Math.Round(w * sc));
                    h = Math.Max(1, (int)Math.Round(h * sc));
                }

                Mat? resized = null;
                Mat workMat = smallSrc;
                Mat? output = null;
                bool ownsOutput = false;
                try {
                    if(smallSrc.Width != w || smallSrc.Height != h) {
                        resized = new Mat();
                        InterpolationFlags interp = (w < smallSrc.Width || h < smallSrc.Height)
                            ? InterpolationFlags.Area : InterpolationFlags.Linear;
                        Cv2.Resize(smallSrc, resized, new Size(w, h),
                            interpolation: interp);
                        workMat = resized;
                    }

                    if(_IsIdentityProcessing(p) && workMat.Channels() == 1) {
                        output = workMat;
                    }
                    else {
                        output = ImageProcessor.Execute(workMat, p);
                        ownsOutput = true;
                    }

                    return GenerateGrayscaleVertexGeometry(output, output.Width, output.Height);
                }
                finally {
                    resized?.Dispose();
                    if(ownsOutput) {
                        output?.Dispose();
                    }
                }
            }
            finally {
                smallSrc.Dispose();
            }
        }
        catch {
            return null;
        }
    }

    /// <summary>位图模式下生成与图片物理尺寸一致的平面占位面；失败时返回 null。</summary>
    private TopoDS_Shape _MakeBitmapPlaceholderFace() {
        // The face lies on the plane through the origin with normal +Z. Its parameter bounds are
        // 0..w and 0..h, with each side floored at 0.01. Any construction error gives null, which
        // MakeInternal reports as false.
        try {
            double w = Math.Max(0.01, PhysicalWidth);
            double h = Math.Max(0.01, PhysicalHeight);
            Pnt p1 = new Pnt(0, 0, 0);
            Dir p1normal = new Dir(0, 0, 1);
            return new BRepBuilderAPI_MakeFace(new Pln(new Ax3(p1, p1normal)), 0, w, 0, h).Face();
        }
        catch {
            return null;
        }
    }
    // 拷贝粘贴

    public override void OnBeginSerializing(SerializationContext? context) {
        // The clipboard fields are cleared first, so scopes other than the clipboard serialize
        // empty arrays. Problems are reported through context.AddErrors and never thrown.
        base.OnBeginSerializing(context);
        ClipboardImageData = [];
        ClipboardImageExtension = "";
        if(context?.Scope != SerializationScope.Clipboard) {
            return;
        }
        try {
            if(string.IsNullOrWhiteSpace(_ImagePath) || !File.Exists(_ImagePath)) {
                context.AddErrors("The source image is unavailable and cannot be copied.");
                return;
            }
            FileInfo fileInfo = new(_ImagePath);
            // Empty files and files over 16,777,216 bytes are rejected before reading, so the
            // whole image never has to be loaded to find that out.
            if(fileInfo.Length <= 0 || fileInfo.Length > MaxClipboardImageBytes) {
                context.AddErrors($"The source image exceeds the {MaxClipboardImageBytes}-byte copy limit.");
                return;
            }
            ClipboardImageData = File.ReadAllBytes(_ImagePath);
            ClipboardImageExtension = Path.GetExtension(_ImagePath) ?? "";
        }
        catch(Exception exception) {
            context.AddErrors($"The source image cannot be embedded: {exception.Message}");
        }
    }

    /// <summary>
    /// The embedded bytes are released right after writing, so the shape does not keep a copy of
    /// the image.
    /// </summary>
    public override void OnSerialized(SerializationContext? context) {
        ClipboardImageData = [];
        ClipboardImageExtension = "";
        base.OnSerialized(context);
    }

    // Deserializing
    private const int MaxClipboardImageBytes = 16 * 1024 * 1024;
    /// <summary>
    /// Set from OnBeginDeserializing to the end of OnDeserialized. ImagePath and the DPI size logic
    /// check it, so loaded values are not recomputed.
    /// </summary>
    private bool _IsDeserializing = false;

    public override void OnBeginDeserializing(SerializationContext? context) {
        // The flag is raised before the base call, so any setters run during loading already see
        // it.
        _IsDeserializing = true;
        base.OnBeginDeserializing(context);
    }

    public override void OnDeserialized(SerializationContext? context) {
        // On paste, the bytes are written to the temp folder under their SHA-256 hex (64
        // characters) plus a normalized extension. Identical images reuse one file, and an
        // existing file is not rewritten. The path field is set directly, so no undo, resize or
        // invalidate happens here.
        if(context?.Scope == SerializationScope.Clipboard && ClipboardImageData?.Length > 0) {
            // The size check runs again on incoming data, because a pasted payload may not come
            // from this class's own copy path.
            if(ClipboardImageData.Length > MaxClipboardImageBytes) {
                throw new InvalidDataException("Embedded clipboard image exceeds the allowed size.");
            }
            string extension = NormalizeClipboardImageExtension(ClipboardImageExtension);
            string hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(ClipboardImageData));
            string directory = Path.Combine(Path.GetTempPath(), "TELVIBEX", "ClipboardResources");
            Directory.CreateDirectory(directory);
            string materializedPath = Path.Combine(directory, hash + extension);
            if(!File.Exists(materializedPath)) {
                File.WriteAllBytes(materializedPath, ClipboardImageData);
            }
            _ImagePath = materializedPath;
        }
        ClipboardImageData = [];
        ClipboardImageExtension = "";
        // The flag is lowered before the base call, so whatever the base does after loading sees
        // normal setter behaviour.
        _IsDeserializing = false;
        base.OnDeserialized(context);
    }

    /// <summary>
    /// Lowercases and checks against a fixed list: ".PNG" gives ".png", while ".svg" or a null
    /// extension gives ".img".
    /// </summary>
    private static string NormalizeClipboardImageExtension(string extension) {
        extension = (extension ?? "").ToLowerInvariant();
        return extension is ".png" or ".jpg" or ".bmp" or ".tif" or ".gif" or ".jpeg" or ".tiff" or ".webp"
            ? extension
            : ".img";
    }

    /// <summary>
    /// 64 entries read as an 8 × 8 tile indexed by ((y &amp; 7) &lt;&lt; 3) | (x &amp; 7).
    /// GenerateGrayscaleVertexGeometry turns entry e into the threshold 4e + 2.
    /// </summary>
    private static readonly byte[] Bayer8x8 = [
        0, 48, 12, 60, 3, 51, 15, 63,  32, 16, 44, 28, 35, 19, 47, 31,
        8, 56, 4, 52, 11, 59, 7, 55,   40, 24, 36, 20, 43, 27, 39, 23,
        2, 50, 14, 62, 1, 49, 13, 61,  34, 18, 46, 30, 33, 17, 45, 29,
        10, 58, 6, 54, 9, 57, 5, 53,   42, 26, 38, 22, 41, 25, 37, 21
    ];
}
