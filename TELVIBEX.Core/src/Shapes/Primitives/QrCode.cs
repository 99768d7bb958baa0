/*
 * Builds flat OCCT geometry for a 1D or 2D code from its encoded module matrix, optionally with
 * human-readable text placed below it. MakeFlatShapeWithFrame encodes the effective content, sizes
 * the frame, draws the modules in the chosen style and adds a quiet-zone boundary when Invert is
 * set on a 2D format. It then hands the result to _AddTextToQrCode, which lays out, optionally
 * rescales and hatches the text formatted by _ApplyCustomDisplay. Property setters record undo,
 * invalidate geometry and raise change notifications. ReadPreparedQrData and InstallPreparedQrData
 * reach the backing fields directly, without any of that.
 */
using System;
using System.Linq;
using System.Numerics;
using System.Text;
using CoelWu.Zint.Net;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Shapes.Primitives
{
    /// <summary>
    /// QrCode 是一种矩阵式二维条码（又称二维码）。<br/>
    /// 二维条码/二维码（2-dimensional bar code）是用某种特定的几何图形按一定规律在平面（二维方向上）分布的黑白相间的图形记录数据符号信息的；<br/>
    /// 它非常巧妙地利用构成计算机内部逻辑基础的“0”、“1”比特流的概念，使用若干个与二进制相对应的几何形体来表示文字数值信息，通过图像输入设备或光电扫描设备自动识读以实现信息自动处理；<br/>
    /// 它具有条码技术的一些共性：每种码制有其特定的字符集；每个字符占有一定的宽度；具有一定的校验功能等。<br/>
    /// 同时还具有对不同行的信息自动识别功能、以及处理图形旋转变化点。<br/>
    /// 二维码可以直接显示英文、数字、汉字等文字，以及一些图形，我们可以称之为二维文字码。
    /// </summary>
    [SerializeType]
    public partial class QrCode : CodeBase
    {
        #region ShowText
        private bool _ShowText = false;
        /// <summary>
        /// 显示下方文字
        /// </summary>
        [SerializeMember]
        public bool ShowText
        {
            get => _ShowText;
            set
            {
                if (_ShowText != value)
                {
                    SaveUndo();
                    _ShowText = value;
                    Invalidate();
                    RaisePropertyChanged();
                }
            }
        }
        #endregion

        /// <summary>
        /// True only when text is enabled and the templated text has a non-whitespace character; a
        /// template that yields only whitespace counts as no text.
        /// </summary>
        internal bool HasHumanReadableMarkingText =>
            ShowText && !string.IsNullOrWhiteSpace(_ApplyCustomDisplay(GetEffectiveCodeContent()));

        #region FontSize
        /// <summary>
        /// Passed as the glyph size to GenerateRawTextCompound, both for whole strings and for
        /// single characters.
        /// </summary>
        private double _FontSize = 2;
        /// <summary>
        /// 文字大小
        /// </summary>
        [SerializeMember]
        public double FontSize
        {
            get => _FontSize;
            set
            {
                // Uses !=, so assigning NaN over NaN still counts as a change, unlike the Equals
                // check on CellWidth.
                if (_FontSize != value)
                {
                    SaveUndo();
                    _FontSize = value;
                    Invalidate();
                    RaisePropertyChanged();
                }
            }
        }
        #endregion

        #region TextMargin
        private double _TextMargin = 1;
        /// <summary>
        /// 文字边距
        /// </summary>
        [SerializeMember]
        public double TextMargin
        {
            get => _TextMargin;
            set
            {
                if (_TextMargin != value)
                {
                    SaveUndo();
                    _TextMargin = value;
                    Invalidate();
                    RaisePropertyChanged();
                }
            }
        }

        #endregion

        #region TextScaleX
        /// <summary>
        /// Passed as the horizontal scale to every text-generation call.
        /// </summary>
        private double _TextScaleX = 1;
        /// <summary>
        /// 文字缩放比例（用于压缩文字宽度）
        /// </summary>
        [SerializeMember]
        public double TextScaleX
        {
            get => _TextScaleX;
            set
            {
                if (_TextScaleX != value)
                {
                    SaveUndo();
                    _TextScaleX = value;
                    Invalidate();
                    RaisePropertyChanged();
                }
            }
        }
        #endregion

        #region TextOffset 文字偏移微调
        private double _TextOffsetX = 0;
        /// <summary>
        /// 文字 X 方向偏移量（mm），正值向右，负值向左
        /// </summary>
        [SerializeMember]
        public double TextOffsetX
        {
            get => _TextOffsetX;
            set
            {
                if (_TextOffsetX != value)
                {
                    SaveUndo();
                    _TextOffsetX = value;
                    Invalidate();
                    RaisePropertyChanged();
                }
            }
        }

        private double _TextOffsetY = 0;
        /// <summary>
        /// 文字 Y 方向偏移量（mm），正值向上，负值向下
        /// </summary>
        [SerializeMember]
        public double TextOffsetY
        {
            get => _TextOffsetY;
            set
            {
                if (_TextOffsetY != value)
                {
                    SaveUndo();
                    _TextOffsetY = value;
                    Invalidate();
                    RaisePropertyChanged();
                }
            }
        }

        private double _TextCharSpacing = 0;
        /// <summary>
        /// 字符间距（mm），在相邻字符之间插入额外间距，0 表示默认
        /// </summary>
        [SerializeMember]
        public double TextCharSpacing
        {
            get => _TextCharSpacing;
            set
            {
                if (_TextCharSpacing != value)
                {
                    SaveUndo();
                    _TextCharSpacing = value;
                    Invalidate();
                    RaisePropertyChanged();
                }
            }
        }
        #endregion

        #region TextFixedSize 文字固定尺寸
        /// <summary>
        /// When set, _AddTextToQrCode stretches the text to TextFixedWidth × TextFixedHeight,
        /// independent of FontSize.
        /// </summary>
        private bool _TextFixedSizeEnabled = false;
        /// <summary>
        /// 是否启用固定文字尺寸（文字缩放到指定宽高）
        /// </summary>
        [SerializeMember]
        public bool TextFixedSizeEnabled
        {
            get => _TextFixedSizeEnabled;
            set
            {
                if (_TextFixedSizeEnabled != value)
                {
                    SaveUndo();
                    _TextFixedSizeEnabled = value;
                    Invalidate();
                    RaisePropertyChanged();
                }
            }
        }

        private double _TextFixedWidth = 10;
        /// <summary>
        /// 固定文字宽度（mm）
        /// </summary>
        [SerializeMember]
        public double TextFixedWidth
        {
            get => _TextFixedWidth;
            set
            {
                if (_TextFixedWidth != value)
                {
                    SaveUndo();
                    _TextFixedWidth = value;
                    Invalidate();
                    RaisePropertyChanged();
                }
            }
        }

        private double _TextFixedHeight = 10;
        /// <summary>
        /// 固定文字高度（mm）
        /// </summary>
        [SerializeMember]
        public double TextFixedHeight
        {
            get => _TextFixedHeight;
            set
            {
                if (_TextFixedHeight != value)
                {
                    SaveUndo();
                    _TextFixedHeight = value;
                    Invalidate();
                    RaisePropertyChanged();
                }
            }
        }
        #endregion

        #region CustomDisplay 自定义条码文字显示格式
        private bool _CustomDisplayEnabled = false;
        /// <summary>
        /// 是否启用自定义条码文字显示格式
        /// </summary>
        [SerializeMember]
        public bool CustomDisplayEnabled
        {
            get => _CustomDisplayEnabled;
            set
            {
                if (_CustomDisplayEnabled != value)
                {
                    SaveUndo();
                    _CustomDisplayEnabled = value;
                    Invalidate();
                    RaisePropertyChanged();
                }
            }
        }

        private string _CustomDisplayTemplate = "";
        /// <summary>
        /// 显示格式模板，# 或 % 按序替换条码字符，? 忽略条码字符，其他原样显示。
        /// 例如条码 "AA001122" 模板 "##/####/##" 显示 "AA/0011/22"
        /// </summary>
        [SerializeMember]
        public string CustomDisplayTemplate
        {
            // The getter maps a null field to an empty string, but the setter compares the raw
            // field, so assigning an empty string over null still records undo.
            get => _CustomDisplayTemplate ?? "";
            set
            {
                if (_CustomDisplayTemplate != value)
                {
                    SaveUndo();
                    _CustomDisplayTemplate = value;
                    Invalidate();
                    RaisePropertyChanged();
                }
            }
        }
        #endregion

        #region TextPenIndex 文字笔组索引
        /// <summary>
        /// Given to CaptureOutlineDisplayText together with the positioned text.
        /// </summary>
        private int _TextPenIndex = 0;
        /// <summary>
        /// 文字激光笔组索引，用于分层编码输出时区分文字与码型。
        /// </summary>
        [SerializeMember]
        public int TextPenIndex
        {
            get => _TextPenIndex;
            set
            {
                if (_TextPenIndex != value)
                {
                    SaveUndo();
                    _TextPenIndex = value;
                    Invalidate();
                    RaisePropertyChanged();
                }
            }
        }
        #endregion

        public QrCode()
        {
            _Format = BarcodeFormat.QR_CODE;
            // Resolved once at construction; stays empty when none of the candidate fonts exist on
            // the machine.
            _FontPath = GetDefaultSystemFontPath();
        }

        private static string GetDefaultSystemFontPath()
        {
            // Checked in order; the first file present wins.
            string[] candidates = {
                @"C:\Windows\Fonts\msyh.ttc",
                @"C:\Windows\Fonts\arial.ttf",
                @"C:\Windows\Fonts\simsun.ttc",
                @"C:\Windows\Fonts\segoeui.ttf"
            };
            foreach (string path in candidates)
            {
                if (System.IO.File.Exists(path))
                {
                    return path;
                }
            }
            return "";
        }

        /// <summary>
        /// Writes backing fields directly, so the initial values cause no undo entry, invalidation
        /// or change notification.
        /// </summary>
        public static QrCode Create(string content, double width, double height)
        {
            var v = new QrCode
            {
                _Content = content,
                _Width = width,
                _Height = height,
            };

            return v;
        }

        protected override bool SupportsDirectCodeOptions
        {
            // Direct options are unavailable whenever text is shown, on top of the marking-level
            // conditions.
            get => !ShowText && SupportsDirectMarkingCodeOptions;
        }

        protected override bool SupportsDirectMarkingCodeOptions
        {
            // 2D formats always qualify. 1D formats qualify only when the engraving style is
            // PointCloud, with a null Engraving treated as PointCloud.
            get => Is2DFormat(Format)
                || (Engraving?.EngravingStyle ?? QREngravingStyle.PointCloud) == QREngravingStyle.PointCloud;
        }

        protected override bool SupportsManagedBooleanCodeOptions
        {
            // Requires no text, no QR module engraving, a 2D format and any draw mode other than
            // Point.
            get =>
                !ShowText
                && !UsesQrModuleEngraving
                && Is2DFormat(Format)
                && DataMatrixDrawMode != DataMatrixDrawMode.Point;
        }

        private CodeMatrix _CreateDocumentMatrix(string content)
        {
            // DataMatrix formats always encode with error correction level 0.
            if (IsDataMatrixFormat(Format))
            {
                return EncodeDataMatrixWithErrorLevelToMatrix(
                    content,
                    Format,
                    errorCorrectionLevel: 0);
            }

            // Other 2D formats pass 0; 1D formats pass 1 when Invert is set and 0 otherwise.
            int eccLevel = Is2DFormat(Format) ? 0 : (Invert ? 1 : 0);
            return EncodeToMatrix(content, Format, eccLevel);
        }

        /// <summary>
        /// Any exception during encoding is swallowed and reported as false with a default info.
        /// </summary>
        protected override bool TryCreateDirectMatrix(out DirectCodeMatrixInfo info)
        {
            info = default;
            try
            {
                string content = GetEffectiveCodeContent();
                CodeMatrix matrix = _CreateDocumentMatrix(content);
                if (matrix.Width <= 0 || matrix.Height <= 0)
                {
                    return false;
                }

                bool twoDimensional = CodeBase.Is2DFormat(Format);
                // The invert flag combines Invert and DataMatrixBlackWhiteInvert; the last flag is
                // set only for 1D formats.
                info = new DirectCodeMatrixInfo(
                    matrix,
                    twoDimensional,
                    Invert || DataMatrixBlackWhiteInvert,
                    !twoDimensional);
                return true;
            }
            catch
            {
                return false;
            }
        }

        protected override bool MakeFlatShape(out TopoDS_Shape flatShape)
        {
            return MakeFlatShapeWithFrame(out flatShape, out _, out _);
        }

        /// <summary>
        /// The frame outputs are written before the finite and non-zero check, so a caller can see
        /// the computed size even when false is returned.
        /// </summary>
        protected override bool MakeFlatShapeWithFrame(
            out TopoDS_Shape flatShape,
            out double frameWidth,
            out double frameHeight)
        {
            flatShape = null;
            frameWidth = frameHeight = 0;

            string content;
            CodeMatrix matrix;
            // An encoding failure of any kind ends the build with false and no shape.
            try
            {
                content = GetEffectiveCodeContent();
                matrix = _CreateDocumentMatrix(content);
            }
            catch
            {
                return false;
            }

            // A matrix with no columns or rows produces no shape.
            if (matrix.Width == 0 || matrix.Height == 0)
            {
                return false;
            }

            // In FixedCell mode this is modules times cell size; otherwise the base class decides.
            var (width, height) = GetCodeFrameDimensions(matrix);

            frameWidth = width;
            frameHeight = height;

            if (!double.IsFinite(width) || !double.IsFinite(height) ||
                width == 0 || height == 0)
            {
                return false;
            }

            // Registered before any geometry is built; the text step may later add text for the
            // same build through CaptureOutlineDisplayText.
            BeginOutlineDisplaySource(new DirectCodeMatrixInfo(
                matrix,
                Is2DFormat(Format),
                Invert || DataMatrixBlackWhiteInvert,
                !Is2DFormat(Format)));

            if (Is2DFormat(Format))
            {
                bool invert = Invert || DataMatrixBlackWhiteInvert;
                // QR module engraving takes precedence over DataMatrixDrawMode.
                if (UsesQrModuleEngraving)
                {
                    flatShape = BuildQrModuleShape(matrix, invert);
                }
                else
                {
                    switch (DataMatrixDrawMode)
                    {
                        case DataMatrixDrawMode.Circle:
                            flatShape = BuildDataMatrixCircleModules(matrix, invert, DataMatrixDotMultiplier);
                            break;
                        case DataMatrixDrawMode.Rectangle:
                            flatShape = BuildDataMatrixRectangleModules(
                                matrix,
                                invert,
                                DataMatrixDotMultiplier);
                            break;
                        case DataMatrixDrawMode.Point:
                            flatShape = BuildDataMatrixPointModules(matrix, invert, DataMatrixDotMultiplier);
                            break;
                        // Any other draw mode merges rectangular modules and ignores
                        // DataMatrixDotMultiplier.
                        default:
                            flatShape = BuildMergedDataMatrixRectangleModules(
                                matrix,
                                invert);
                            break;
                    }
                }

                // Only Invert, not DataMatrixBlackWhiteInvert, adds the quiet-zone boundary.
                // Module size is the frame size over the module count, and each quiet margin is a
                // ratio of it, with negative ratios clamped to 0. A 2.1-wide frame of 21 modules
                // gives 0.1, and a left ratio of 4 then gives a 0.4 margin.
                if (Invert && flatShape is not null && matrix.Width > 0 && matrix.Height > 0)
                {
                    double moduleWidth = Math.Abs(width) / matrix.Width;
                    double moduleHeight = Math.Abs(height) / matrix.Height;
                    double quietTop =
                        moduleHeight * Math.Max(0, QuietZoneTopRatio);
                    double quietBottom =
                        moduleHeight * Math.Max(0, QuietZoneBottomRatio);
                    double quietLeft =
                        moduleWidth * Math.Max(0, QuietZoneLeftRatio);
                    double quietRight =
                        moduleWidth * Math.Max(0, QuietZoneRightRatio);

                    var builder = new BRep_Builder();
                    var quietZone = new TopoDS_Compound();
                    builder.MakeCompound(quietZone);
                    // The modules are kept inside this compound, which replaces flatShape at the
                    // end.
                    builder.Add(quietZone, flatShape);

                    // Point-style output draws the boundary as a dotted rectangle; every other
                    // style gets a closed polygon wire.
                    if (UsesQrModuleEngraving
                        ? Engraving.EngravingStyle == QREngravingStyle.PointCloud
                        : DataMatrixDrawMode == DataMatrixDrawMode.Point)
                    {
                        // Dot spacing is 30% of the smaller module side, for example 0.03 for 0.1
                        // modules.
                        double dotStep = Math.Min(moduleWidth, moduleHeight) * 0.3;
                        // The bottom and top rows run from the left boundary to about the right
                        // boundary. The half-step allowance lets the last dot land even when
                        // accumulated floating-point steps overshoot slightly.
                        for (double x = -quietLeft; x <= width + quietRight + dotStep * 0.5;
                             x += dotStep)
                        {
                            var bottomDot = new TopoDS_Vertex();
                            builder.MakeVertex(bottomDot, new Pnt(x, -quietBottom, 0), 1e-7);
                            builder.Add(quietZone, bottomDot);

                            var topDot = new TopoDS_Vertex();
                            builder.MakeVertex(topDot, new Pnt(x, height + quietTop, 0), 1e-7);
                            builder.Add(quietZone, topDot);
                        }

                        // Side columns start one step above the bottom row and stop before the top
                        // row's height, since those rows were placed by the loop above.
                        for (double y = -quietBottom + dotStep;
                             y < height + quietTop;
                             y += dotStep)
                        {
                            var leftDot = new TopoDS_Vertex();
                            builder.MakeVertex(leftDot, new Pnt(-quietLeft, y, 0), 1e-7);
                            builder.Add(quietZone, leftDot);

                            var rightDot = new TopoDS_Vertex();
                            builder.MakeVertex(rightDot, new Pnt(width + quietRight, y, 0), 1e-7);
                            builder.Add(quietZone, rightDot);
                        }
                    }
                    else
                    {
                        var polygon = new BRepBuilderAPI_MakePolygon();
                        polygon.Add(new Pnt(-quietLeft, -quietBottom, 0));
                        polygon.Add(new Pnt(width + quietRight, -quietBottom, 0));
                        polygon.Add(new Pnt(width + quietRight, height + quietTop, 0));
                        polygon.Add(new Pnt(-quietLeft, height + quietTop, 0));
                        polygon.Close();

                        // If the polygon fails, the compound holds only the modules.
                        if (polygon.IsDone())
                        {
                            builder.Add(quietZone, polygon.Wire());
                        }
                    }

                    flatShape = quietZone;
                }
            }
            else
            {
                // 1D barcodes get their quiet zone from BuildBarcodeShape and never take the
                // boundary branch above.
                flatShape = BuildBarcodeShape(matrix, includeQuietZone: true);
            }

            // 添加下方文字
            if (ShowText && flatShape is not null)
            {
                // Text is positioned against the frame size, not against the matrix or the quiet
                // zone.
                var result = _AddTextToQrCode(
                    flatShape,
                    content,
                    frameWidth,
                    frameHeight);

                flatShape = result;
            }

            return flatShape is not null;
        }

        /// <summary>
        /// Returns the code shape unchanged when there is no display text or the text cannot be
        /// built, so a text failure never loses the code geometry. Otherwise the result compound
        /// holds the text part first, then the code.
        /// </summary>
        private TopoDS_Shape _AddTextToQrCode(
            TopoDS_Shape qrShape,
            string content,
            double _Width,
            double _Height)
        {
            if (qrShape is null)
            {
                return null;
            }

            var displayText = _ApplyCustomDisplay(content);
            // Text that is empty after templating, such as from a template of only ? placeholders,
            // means no text is added.
            if (string.IsNullOrEmpty(displayText))
            {
                return qrShape;
            }

            TopoDS_Shape textShape = null;
            try
            {
                // Spacing at or below 0.0001 counts as none, and a single character needs no
                // spacing, so both cases use one text call.
                if (TextCharSpacing > 0.0001 && displayText.Length > 1)
                {
                    textShape = _BuildSpacedTextCompound(displayText, TextScaleX, TextCharSpacing);
                }
                else
                {
                    textShape = GenerateRawTextCompound(FontSize, TextScaleX, displayText);
                }
            }
            catch (Exception)
            {
                // Any exception from text generation leaves textShape null, which returns the code
                // alone below.
                textShape = null;
            }

            if (textShape is null)
            {
                return qrShape;
            }

            // 组合 QR 码和文字为复合体
            var builder = new BRep_Builder();
            var result = new TopoDS_Compound();
            builder.MakeCompound(result);

            // The parameters named _Width and _Height hide the inherited fields here, so the code
            // spans x from 0 to the frame width, with its bottom edge at y 0.
            double qrLeft = 0;
            double qrRight = _Width;
            double qrBottom = 0;

            double qrCenterX = (qrLeft + qrRight) / 2;
            double qrCenterY = qrBottom;

            // 将文字水平居中并放置在码下方；文字与码之间不额外缩放间距。
            var textBox = new Bnd_Box();
            // Bounds are taken from the generated text, so centring uses the actual glyph extents
            // rather than FontSize.
            BRepBndLib.Add(textShape, textBox);

            double txtMinX = 0, txtMinY = 0, txtMinZ = 0;
            double txtMaxX = 0, txtMaxY = 0, txtMaxZ = 0;
            textBox.Get(ref txtMinX, ref txtMinY, ref txtMinZ,
                        ref txtMaxX, ref txtMaxY, ref txtMaxZ);

            double txtWidth = txtMaxX - txtMinX;
            double txtHeight = txtMaxY - txtMinY;

            // 先将文字各自统一缩放到指定宽高，且不会改变码的尺寸。
            if (TextFixedSizeEnabled && TextFixedWidth > 0.0001 && TextFixedHeight > 0.0001 &&
                txtWidth > 0.0001 && txtHeight > 0.0001)
            {
                double sx = TextFixedWidth / txtWidth;
                double sy = TextFixedHeight / txtHeight;

                // Diagonal scale with no translation. Scaling about the origin moves the box, so
                // the bounds are recomputed afterwards.
                var gt = new gp_GTrsf();
                gt.SetValue(1, 1, sx); gt.SetValue(1, 2, 0); gt.SetValue(1, 3, 0); gt.SetValue(1, 4, 0);
                gt.SetValue(2, 1, 0); gt.SetValue(2, 2, sy); gt.SetValue(2, 3, 0); gt.SetValue(2, 4, 0);
                gt.SetValue(3, 1, 0); gt.SetValue(3, 2, 0); gt.SetValue(3, 3, 1); gt.SetValue(3, 4, 0);

                var scaleGT = new BRepBuilderAPI_GTransform(textShape, gt, true);
                if (scaleGT.IsDone())
                {
                    textShape = scaleGT.Shape();

                    // 重新计算包围盒
                    textBox = new Bnd_Box();
                    BRepBndLib.Add(textShape, textBox);
                    textBox.Get(ref txtMinX, ref txtMinY, ref txtMinZ, ref txtMaxX, ref txtMaxY, ref txtMaxZ);
                    txtWidth = txtMaxX - txtMinX;
                    txtHeight = txtMaxY - txtMinY;
                }
            }

            // Centres the text on the frame and puts its top TextMargin below the code, then
            // applies the user offsets. With frame width 2.1, text minX 0.2 and width 1.0, x moves
            // by 1.05 − 0.7 = 0.35. With maxY 1.5 and margin 1, y moves by −2.5, leaving the top
            // at −1.
            double translateX = qrCenterX - (txtMinX + txtWidth / 2) + TextOffsetX;
            double txtWorldMaxY = qrCenterY - TextMargin - txtMaxY + TextOffsetY;

            var trans = new Trsf();
            trans.SetTranslation(new Vec(translateX, txtWorldMaxY, 0));

            var movedText = new BRepBuilderAPI_Transform(textShape, trans, true).Shape();
            // The outline text is captured with its pen index before any hatching replaces it.
            CaptureOutlineDisplayText(movedText, TextPenIndex);

            // Create a compound to hold text and its hatching lines
            var textCompound = new TopoDS_Compound();
            builder.MakeCompound(textCompound);

            // A null Engraving counts as fill enabled, so the text is hatched unless fill is
            // explicitly off.
            if (!(Engraving?.IsFillEnabled ?? true))
            {
                builder.Add(textCompound, movedText);
            }
            else
            {
                try
                {
                    // One bow-style pass at 0°; when hatching succeeds, the text contributes only
                    // these line edges, without glyph outlines.
                    var config = new EngravingConfig
                    {
                        Style = HatchStyle.Bow,
                        StartAngle = 0,
                        HatchCount = 1,
                        IncrementAngle = 0,
                        OutlineMargin = 0,
                    };

                    var vectors = PreciseHatchAlgorithm.GenerateLinear(movedText, config);
                    foreach (var (s, e) in vectors)
                    {
                        var edgeMaker = new BRepBuilderAPI_MakeEdge(s, e);
                        // Segments that cannot form an edge are skipped.
                        if (edgeMaker.IsDone())
                        {
                            builder.Add(textCompound, edgeMaker.Edge());
                        }
                    }
                }
                catch (Exception)
                {
                    // Fallback to outline if hatching fails
                    builder.Add(textCompound, movedText);
                }
            }

            builder.Add(result, textCompound);

            builder.Add(result, qrShape);

            return result;
        }

        /// <summary>
        /// Walks the template once: # or % copies the next content character, ? skips one, and
        /// anything else is copied literally. Content left over after the template ends is dropped,
        /// and placeholders beyond the content yield nothing while literals still appear. For
        /// "AA001122" with "??-###" the result is "-001". Null or empty content is returned as is.
        /// </summary>
        private string _ApplyCustomDisplay(string content)
        {
            if (string.IsNullOrEmpty(content)) return content;
            if (!CustomDisplayEnabled || string.IsNullOrEmpty(CustomDisplayTemplate))
            {
                return content;
            }

            var sb = new System.Text.StringBuilder();
            int contentIdx = 0;
            foreach (char c in CustomDisplayTemplate)
            {
                if (c == '#' || c == '%')
                {
                    if (contentIdx < content.Length)
                    {
                        sb.Append(content[contentIdx]);
                        contentIdx++;
                    }
                }
                else if (c == '?')
                {
                    if (contentIdx < content.Length)
                    {
                        contentIdx++;
                    }
                }
                else
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Lays glyphs out left to right: each glyph's left bound is moved to currentX, which then
        /// advances by the glyph's bounding width plus the spacing. Y is untouched, so glyphs keep
        /// their vertical position. A character that throws is skipped without advancing.
        /// </summary>
        private TopoDS_Shape _BuildSpacedTextCompound(string text, double scaleX, double charSpacing)
        {
            if (string.IsNullOrEmpty(text)) return null;

            var builder = new BRep_Builder();
            var compound = new TopoDS_Compound();
            builder.MakeCompound(compound);

            double currentX = 0;
            foreach (char ch in text)
            {
                TopoDS_Shape charShape = null;
                try
                {
                    charShape = GenerateRawTextCompound(FontSize, scaleX, ch.ToString());
                }
                catch
                {
                    continue;
                }

                if (charShape is not null)
                {
                    var box = new Bnd_Box();
                    BRepBndLib.Add(charShape, box);
                    double minX = 0, minY = 0, minZ = 0;
                    double maxX = 0, maxY = 0, maxZ = 0;
                    box.Get(ref minX, ref minY, ref minZ,
                            ref maxX, ref maxY, ref maxZ);

                    // 将字符放到当前 X 位置
                    var trans = new Trsf();
                    trans.SetTranslation(new Vec(currentX - minX, 0, 0));
                    var moved = new BRepBuilderAPI_Transform(charShape, trans, true).Shape();
                    builder.Add(compound, moved);

                    double charWidth = (maxX - minX);
                    // The spacing is also added after the last glyph, but the caller measures the
                    // compound's bounding box, which ignores that trailing gap.
                    currentX += charWidth + charSpacing;
                }
            }

            return compound;
        }

        /// <summary>
        /// Reads backing fields directly, so CustomDisplayTemplate may come back null, unlike
        /// through its property; unknown fields throw.
        /// </summary>
        internal object ReadPreparedQrData(CodeDataField field)
        {
            return field switch
            {
                CodeDataField.SizeMode => _SizeMode,
                CodeDataField.CellWidth => _CellWidth,
                CodeDataField.CellHeight => _CellHeight,
                CodeDataField.ShowText => _ShowText,
                CodeDataField.FontSize => _FontSize,
                CodeDataField.TextMargin => _TextMargin,
                CodeDataField.TextScaleX => _TextScaleX,
                CodeDataField.TextOffsetX => _TextOffsetX,
                CodeDataField.TextOffsetY => _TextOffsetY,
                CodeDataField.TextCharSpacing => _TextCharSpacing,
                CodeDataField.TextFixedSizeEnabled => _TextFixedSizeEnabled,
                CodeDataField.TextFixedWidth => _TextFixedWidth,
                CodeDataField.TextFixedHeight => _TextFixedHeight,
                CodeDataField.CustomDisplayEnabled => _CustomDisplayEnabled,
                CodeDataField.CustomDisplayTemplate => _CustomDisplayTemplate,
                CodeDataField.TextPenIndex => _TextPenIndex,
                _ => throw new ArgumentOutOfRangeException(nameof(field))
            };
        }

        /// <summary>
        /// Writes backing fields with no undo, invalidation or notification. Each value is unboxed
        /// to the field's exact type, so a boxed int for a double field throws
        /// InvalidCastException.
        /// </summary>
        internal void InstallPreparedQrData(CodeDataField field, object value)
        {
            switch (field)
            {
                case CodeDataField.SizeMode: _SizeMode = (QrSizeMode)value; break;
                case CodeDataField.CellWidth: _CellWidth = (double)value; break;
                case CodeDataField.CellHeight: _CellHeight = (double)value; break;
                case CodeDataField.ShowText: _ShowText = (bool)value; break;
                case CodeDataField.FontSize: _FontSize = (double)value; break;
                case CodeDataField.TextMargin: _TextMargin = (double)value; break;
                case CodeDataField.TextScaleX: _TextScaleX = (double)value; break;
                case CodeDataField.TextOffsetX: _TextOffsetX = (double)value; break;
                case CodeDataField.TextOffsetY: _TextOffsetY = (double)value; break;
                case CodeDataField.TextCharSpacing: _TextCharSpacing = (double)value; break;
                case CodeDataField.TextFixedSizeEnabled: _TextFixedSizeEnabled = (bool)value; break;
                case CodeDataField.TextFixedWidth: _TextFixedWidth = (double)value; break;
                case CodeDataField.TextFixedHeight: _TextFixedHeight = (double)value; break;
                case CodeDataField.CustomDisplayEnabled: _CustomDisplayEnabled = (bool)value; break;
                case CodeDataField.CustomDisplayTemplate: _CustomDisplayTemplate = (string)value; break;
                case CodeDataField.TextPenIndex: _TextPenIndex = (int)value; break;
                default: throw new ArgumentOutOfRangeException(nameof(field));
            }
        }
    }
}
