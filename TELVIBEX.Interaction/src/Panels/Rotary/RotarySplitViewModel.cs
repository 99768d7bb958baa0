/*
 * Lets the user pick an image or vector sketch file and size it onto the unwrapped surface of a
 * cylindrical workpiece, whose length is the circumference π × diameter × Scale and whose width is
 * WorkRangeWidthMm. It shows the result as 520×360 pixel previews, wraps it onto the workpiece as
 * document bodies, and turns it into laser tracks sorted around the axis for a preview window.
 * Most property setters run _ApplyScaleModeForWorkRange and then _UpdatePreview, so the file size
 * follows the chosen scale mode before anything is redrawn. The file's measured size is cached per
 * path in _fileInfoPath and the _original fields, and parsed vector data is cached in
 * _cachedPoints and _cachedSegments. FilePath clears both caches. ExecutePreviewPath first
 * rebuilds the document bodies through UpdatePreview3D, then reads the tracks from the content
 * body that call created.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TELVIBEX.Core;
using TELVIBEX.Core.Auxiliary;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Rotary;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction.Editors.Shapes.Primitives;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Occt;
using TELVIBEX.Common;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Panels.Rotary
{
    /// <summary>
    /// 展开工件显示 ViewModel。
    /// 专注于展开切割功能。
    /// </summary>
    public sealed class RotarySplitViewModel : BaseObject
    {
        #region 内部类型

        /// <summary>
        /// Controls how FileLengthMm and FileWidthMm follow the file's own measured size. Original
        /// keeps that size. Proportional fits it inside the work range and keeps its aspect. X
        /// scales it so its length matches the circumference. Y scales it so its width matches
        /// WorkRangeWidthMm. Custom leaves both values as the user typed them.
        /// _ApplyScaleModeForWorkRange applies the choice.
        /// </summary>
        public enum FileScaleMode
        {
            Original,
            Proportional,
            X,
            Y,
            Custom
        }

        #endregion

        #region 常量

        /// <summary>
        /// These are keys under which RotaryGeneratedBodyIds records the ids of generated bodies.
        /// ExecutePreviewPath passes PreviewPathBodyIdsKey, so bodies saved by an earlier run can
        /// be removed from the document even when the in-memory list is empty.
        /// </summary>
        public const string MarkNowBodyIdsKey = "RotarySplit_MarkNow_BodyIds";
        public const string PreviewPathBodyIdsKey = "RotarySplit_PreviewPath_BodyIds";

        #endregion

        #region 字段

        // ---- 内容雕刻 ----
        private EngravingConfig _contentEngravingConfig = new();

        // ---- 图片数据设置 ----
        private ImageFillMode _imageFillMode = ImageFillMode.None;
        private double _imageDpi = 100;
        private ImageProcessParams _imageProcessParams = new();

        // ---- 预览 ----
        private ImageSource _previewSurfaceBitmap;
        private Geometry _previewGeometry;
        private ImageSource _previewBitmap;
        /// <summary>
        /// Starts with the same text that _UpdatePreview shows when FilePath is empty, so the panel
        /// reads the same before and after the first refresh.
        /// </summary>
        private string _previewStatus = Tr.T("RotarySplit_StatusSelectFile");
        /// <summary>
        /// These are the canvas sizes in pixels, and _UpdatePreview resets both to 100 at the start
        /// of every refresh.
        /// </summary>
        private double _previewCanvasWidth = 100;
        private double _previewCanvasHeight = 100;

        // ---- 比例模式上下文 ----
        private bool _isApplyingScaleMode;
        /// <summary>
        /// Holds the FilePath whose original size is stored in the three fields below.
        /// _TryEnsureFileInfo measures the file again only when this differs from FilePath, and the
        /// FilePath setter sets it to null to force a new measurement.
        /// </summary>
        private string _fileInfoPath;
        private double _originalFileWidthMm;
        private double _originalFileHeightMm;
        /// <summary>
        /// Height divided by width of the original file size. It is left at 0 until a file has been
        /// measured.
        /// </summary>
        private double _originalFileAspect;

        // ---- 矢量缓存 ----
        private Dictionary<int, Pnt2d> _cachedPoints;
        /// <summary>
        /// Holds the imported points and segments of a vector file. They are shared by
        /// _TryEnsureFileInfo, _UpdatePreview and _TryBuildUnwrappedSourceForWrap, so a file is
        /// parsed once until FilePath changes.
        /// </summary>
        private List<SketchSegment> _cachedSegments;

        // ---- 工件参数 ----
        private double _workDiameterMm;
        /// <summary>
        /// Changing this does not redraw the preview. It is read only by ExecutePreviewPath, which
        /// passes it as rotaryWindowWidthMm.
        /// </summary>
        private double _maxWidthMm = 8.0;
        private double _scale = 1.0;
        /// <summary>
        /// The axial length of the workpiece, which is the height of the unwrapped rectangle.
        /// UpdatePreview3D also uses it as the length of the cylinder it builds, with a floor of 1.
        /// </summary>
        private double _workRangeWidthMm = 100;

        // ---- 文件 ----
        private string _filePath;
        /// <summary>
        /// These defaults stay in place until a file is measured and a scale mode other than Custom
        /// writes new sizes through _SetFileSize.
        /// </summary>
        private double _fileLengthMm = 96.837;
        private double _fileWidthMm = 100;
        /// <summary>
        /// Because the mode starts as Custom, the file sizes stay as the user enters them until
        /// another mode is selected.
        /// </summary>
        private FileScaleMode _scaleMode = FileScaleMode.Custom;

        // ---- 展开切线 ----
        private double _startAngle;
        /// <summary>
        /// Used as a shift in millimetres along Y of the unwrapped layout, both in the 2D previews
        /// and in the shape that gets wrapped.
        /// </summary>
        private double _centerOffset;

        // ---- 状态 ----
        private bool _isBusy;
        private string _statusMessage;
        /// <summary>
        /// Holds the bodies that the last path preview added to the document. UpdatePreview3D
        /// deletes them and refills this list on each run.
        /// </summary>
        private readonly List<Body> _previewBodies = new();

        #endregion

        #region 构造函数

        /// <summary>
        /// Takes the default diameter from the saved RotaryConfig, or uses 200 when there is no
        /// context or config. Setting WorkDiameterMm normally applies the scale mode and refreshes
        /// the preview already. The two explicit calls after it cover a loaded diameter of 0, where
        /// the setter sees no change from the field's initial value and does nothing.
        /// </summary>
        public RotarySplitViewModel()
        {
            // 共享配置
            DraftConfig = new EngravingConfig();

            PreviewPathCommand = new RelayCommand(ExecutePreviewPath);

            // The command passes the current ContentEngravingConfig instance to the dialog. The
            // property setter is not called here, so this command raises no PropertyChanged for
            // ContentEngravingConfig.
            ContentEngravingCommand = new RelayCommand(() => ShowEngravingParamsDialog(ContentEngravingConfig, RotaryEngravingMode.Line, Tr.T("RotarySplit_GraphicEngravingParams")));
            ImagePropertiesCommand = new RelayCommand(ShowImagePropertiesDialog);

            var rotaryConfig = CoreContext.Current?.LoadLocalSettings<RotaryConfig>("RotaryConfig");
            var defaultDia = rotaryConfig?.WorkDiameter ?? 200.0;

            WorkDiameterMm = defaultDia;
            _ApplyScaleModeForWorkRange();
            _UpdatePreview();
        }

        #endregion

        #region 工件参数 - 共享配置

        public EngravingConfig DraftConfig { get; }

        #endregion

        #region 工件参数 - 内容雕刻

        /// <summary>内容雕刻（激光参数 + 图像处理 + 雕刻模式）</summary>
        public EngravingConfig ContentEngravingConfig
        {
            get => _contentEngravingConfig;
            set
            {
                if (_contentEngravingConfig != value)
                {
                    _contentEngravingConfig = value;
                    RaisePropertyChanged(nameof(ContentEngravingConfig));
                }
            }
        }

        public ICommand ContentEngravingCommand { get; private set; }

        #endregion

        #region 工件参数 - 图片数据设置

        /// <summary>
        /// This mode is passed to ImageGeneratedShape only when the wrapped 3D shape is built. The
        /// 2D bitmap preview always uses ImageFillMode.None, so changing this refreshes the preview
        /// without changing how it looks.
        /// </summary>
        public ImageFillMode ImageFillMode
        {
            get => _imageFillMode;
            set
            {
                if (_imageFillMode != value)
                {
                    _imageFillMode = value;
                    RaisePropertyChanged(nameof(ImageFillMode));
                    _UpdatePreview();
                }
            }
        }

        public double ImageDpi
        {
            get => _imageDpi;
            set
            {
                // The change test compares against the raw value, but the stored value is clamped
                // to at least 1. For example, setting 0 stores 1 and raises one notification.
                if (Math.Abs(_imageDpi - value) > 1e-6)
                {
                    _imageDpi = Math.Max(1, value);
                    RaisePropertyChanged(nameof(ImageDpi));
                    _UpdatePreview();
                }
            }
        }

        public ImageProcessParams ImageProcessParams
        {
            get => _imageProcessParams;
            set
            {
                // This is a reference comparison, so editing members of the same
                // ImageProcessParams instance raises nothing. The image dialog replaces the whole
                // object instead.
                if (_imageProcessParams != value)
                {
                    _imageProcessParams = value;
                    RaisePropertyChanged(nameof(ImageProcessParams));
                    _UpdatePreview();
                }
            }
        }

        public bool IsImageFile
        {
            get
            {
                if (FilePath.IsNullOrEmpty()) return false;
                var ext = Path.GetExtension(FilePath)?.ToLowerInvariant();
                // This list includes .svg, while the raster branches elsewhere test only png, jpg,
                // jpeg and bmp. An .svg file therefore takes the importer path in the previews.
                return ext is ".png" or ".jpg" or ".jpeg" or ".bmp" or ".svg";
            }
        }

        public ICommand ImagePropertiesCommand { get; private set; }

        #endregion

        #region 预览

        /// <summary>
        /// Every preview bitmap is drawn at this fixed pixel size. _TryComputeSurfaceLayout fits
        /// the work rectangle inside it.
        /// </summary>
        public int PreviewPixelWidth { get; } = 520;
        public int PreviewPixelHeight { get; } = 360;

        public ImageSource PreviewSurfaceBitmap
        {
            get => _previewSurfaceBitmap;
            private set
            {
                if (_previewSurfaceBitmap != value)
                {
                    _previewSurfaceBitmap = value;
                    RaisePropertyChanged(nameof(PreviewSurfaceBitmap));
                }
            }
        }

        public Geometry PreviewGeometry
        {
            get => _previewGeometry;
            private set
            {
                if (_previewGeometry != value)
                {
                    _previewGeometry = value;
                    RaisePropertyChanged(nameof(PreviewGeometry));
                    RaisePropertyChanged(nameof(HasPreview));
                }
            }
        }

        /// <summary>
        /// HasPreview and HasPreviewContent are both derived from this property, so their bindings
        /// are notified here.
        /// </summary>
        public ImageSource PreviewBitmap
        {
            get => _previewBitmap;
            private set
            {
                if (_previewBitmap != value)
                {
                    _previewBitmap = value;
                    RaisePropertyChanged(nameof(PreviewBitmap));
                    RaisePropertyChanged(nameof(HasPreview));
                    RaisePropertyChanged(nameof(HasPreviewContent));
                }
            }
        }

        public string PreviewStatus
        {
            get => _previewStatus;
            private set
            {
                if (_previewStatus != value)
                {
                    _previewStatus = value;
                    RaisePropertyChanged(nameof(PreviewStatus));
                }
            }
        }

        public double PreviewCanvasWidth
        {
            get => _previewCanvasWidth;
            private set
            {
                if (Math.Abs(_previewCanvasWidth - value) > 1e-6)
                {
                    _previewCanvasWidth = value;
                    RaisePropertyChanged(nameof(PreviewCanvasWidth));
                }
            }
        }

        public double PreviewCanvasHeight
        {
            get => _previewCanvasHeight;
            private set
            {
                if (Math.Abs(_previewCanvasHeight - value) > 1e-6)
                {
                    _previewCanvasHeight = value;
                    RaisePropertyChanged(nameof(PreviewCanvasHeight));
                }
            }
        }

        /// <summary>
        /// _UpdatePreview sets PreviewGeometry to null, so after a refresh this follows
        /// PreviewBitmap.
        /// </summary>
        public bool HasPreview => PreviewGeometry != null || PreviewBitmap != null;

        public bool HasPreviewContent => PreviewBitmap != null;

        #endregion

        #region 工件参数 - 工件1

        /// <summary>工件1 直径(mm)</summary>
        public double WorkDiameterMm
        {
            get => _workDiameterMm;
            set
            {
                if (Math.Abs(_workDiameterMm - value) > 1e-6)
                {
                    _workDiameterMm = value;
                    RaisePropertyChanged(nameof(WorkDiameterMm));
                    // WorkRangeLengthMm is computed from the diameter, so its binding has to be
                    // notified before the scale mode re-fits the file to the new circumference.
                    RaisePropertyChanged(nameof(WorkRangeLengthMm));
                    _ApplyScaleModeForWorkRange();
                    _UpdatePreview();
                }
            }
        }

        /// <summary>工件1 工作方向宽度(mm)</summary>
        public double MaxWidthMm
        {
            get => _maxWidthMm;
            set
            {
                // Unlike the other workpiece values, this setter neither re-applies the scale mode
                // nor redraws.
                if (Math.Abs(_maxWidthMm - value) > 1e-6)
                {
                    _maxWidthMm = value;
                    RaisePropertyChanged(nameof(MaxWidthMm));
                }
            }
        }

        /// <summary>工件1 缩放比例</summary>
        public double Scale
        {
            get => _scale;
            set
            {
                if (Math.Abs(_scale - value) > 1e-6)
                {
                    _scale = value;
                    RaisePropertyChanged(nameof(Scale));
                    // Scale multiplies the circumference. For example, a diameter of 100 and a
                    // Scale of 2 give a WorkRangeLengthMm of about 628.32, so modes X and
                    // Proportional can resize the file.
                    RaisePropertyChanged(nameof(WorkRangeLengthMm));
                    _ApplyScaleModeForWorkRange();
                    _UpdatePreview();
                }
            }
        }

        /// <summary>工件1 周长长度(mm) = π × D × Scale</summary>
        public double WorkRangeLengthMm => Math.PI * WorkDiameterMm * Scale;

        /// <summary>工件1 工作方向宽度(mm)</summary>
        public double WorkRangeWidthMm
        {
            get => _workRangeWidthMm;
            set
            {
                if (Math.Abs(_workRangeWidthMm - value) > 1e-6)
                {
                    _workRangeWidthMm = value;
                    RaisePropertyChanged(nameof(WorkRangeWidthMm));
                    // A new working width can change the result of modes Y and Proportional, so
                    // the scale mode is applied again before the redraw.
                    _ApplyScaleModeForWorkRange();
                    _UpdatePreview();
                }
            }
        }

        #endregion

        #region 工件参数 - 文件

        /// <summary>输入文件路径</summary>
        public string FilePath
        {
            get => _filePath;
            set
            {
                if (_filePath != value)
                {
                    _filePath = value;
                    RaisePropertyChanged(nameof(FilePath));
                    RaisePropertyChanged(nameof(IsImageFile));
                    // The measured size and the parsed vector data belong to the old path. They
                    // are cleared before _UpdatePreview so the new file is measured and imported
                    // fresh.
                    _fileInfoPath = null;
                    _cachedPoints = null;
                    _cachedSegments = null;
                    _UpdatePreview();
                }
            }
        }

        public double FileLengthMm
        {
            get => _fileLengthMm;
            set
            {
                // Outside Custom mode the size is owned by the scale mode, so writes from the UI
                // are dropped without a notification. While _isApplyingScaleMode is set, the
                // mode's own writes are let through.
                if (ScaleMode != FileScaleMode.Custom && !_isApplyingScaleMode) return;
                if (Math.Abs(_fileLengthMm - value) > 1e-6)
                {
                    _fileLengthMm = value;
                    RaisePropertyChanged(nameof(FileLengthMm));
                    _ApplyScaleModeForFileSize(changedLength: true);
                    _UpdatePreview();
                }
            }
        }

        public double FileWidthMm
        {
            get => _fileWidthMm;
            set
            {
                if (ScaleMode != FileScaleMode.Custom && !_isApplyingScaleMode) return;
                if (Math.Abs(_fileWidthMm - value) > 1e-6)
                {
                    _fileWidthMm = value;
                    RaisePropertyChanged(nameof(FileWidthMm));
                    _ApplyScaleModeForFileSize(changedLength: false);
                    _UpdatePreview();
                }
            }
        }

        /// <summary>文件比例模式</summary>
        public FileScaleMode ScaleMode
        {
            get => _scaleMode;
            set
            {
                if (_scaleMode != value)
                {
                    _scaleMode = value;
                    RaisePropertyChanged(nameof(ScaleMode));
                    // Each radio-style flag is computed from ScaleMode, so all five are raised
                    // together to keep the buttons in step.
                    RaisePropertyChanged(nameof(IsScaleModeOriginal));
                    RaisePropertyChanged(nameof(IsScaleModeProportional));
                    RaisePropertyChanged(nameof(IsScaleModeX));
                    RaisePropertyChanged(nameof(IsScaleModeY));
                    RaisePropertyChanged(nameof(IsScaleModeCustom));
                    _ApplyScaleModeForWorkRange();
                    _UpdatePreview();
                }
            }
        }

        public bool IsScaleModeOriginal
        {
            get => ScaleMode == FileScaleMode.Original;
            // Only a true value is acted on. The false value that a radio button sends when it is
            // unchecked leaves ScaleMode unchanged.
            set { if (value) ScaleMode = FileScaleMode.Original; }
        }

        public bool IsScaleModeProportional
        {
            get => ScaleMode == FileScaleMode.Proportional;
            set { if (value) ScaleMode = FileScaleMode.Proportional; }
        }

        public bool IsScaleModeX
        {
            get => ScaleMode == FileScaleMode.X;
            set { if (value) ScaleMode = FileScaleMode.X; }
        }

        public bool IsScaleModeY
        {
            get => ScaleMode == FileScaleMode.Y;
            set { if (value) ScaleMode = FileScaleMode.Y; }
        }

        public bool IsScaleModeCustom
        {
            get => ScaleMode == FileScaleMode.Custom;
            set { if (value) ScaleMode = FileScaleMode.Custom; }
        }

        #endregion

        #region 工件参数 - 展开切线

        public double StartAngle
        {
            get => _startAngle;
            set
            {
                // The value is in degrees. The previews convert it to radians and multiply by
                // radius × Scale to get a shift along X in millimetres.
                if (Math.Abs(_startAngle - value) > 1e-6)
                {
                    _startAngle = value;
                    RaisePropertyChanged(nameof(StartAngle));
                    _UpdatePreview();
                }
            }
        }

        public double CenterOffset
        {
            get => _centerOffset;
            set
            {
                if (Math.Abs(_centerOffset - value) > 1e-6)
                {
                    _centerOffset = value;
                    RaisePropertyChanged(nameof(CenterOffset));
                    _UpdatePreview();
                }
            }
        }

        #endregion

        #region 工件参数 - 状态

        public bool IsBusy
        {
            get => _isBusy;
            set
            {
                if (_isBusy != value)
                {
                    _isBusy = value;
                    RaisePropertyChanged(nameof(IsBusy));
                }
            }
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set
            {
                if (_statusMessage != value)
                {
                    _statusMessage = value;
                    RaisePropertyChanged(nameof(StatusMessage));
                }
            }
        }

        #endregion

        #region 切割规划参数

        public ICommand PreviewPathCommand { get; private set; }

        #endregion

        #region 参数对话框

        private void ShowEngravingParamsDialog(EngravingConfig config, RotaryEngravingMode mode, string title)
        {
            // Opens a modal dialog owned by the application's main window. The dialog result is
            // not read.
            var dialog = new RotaryEngravingParamsDialog(config, mode, title)
            {
                Owner = System.Windows.Application.Current.MainWindow
            };
            dialog.ShowDialog();
        }

        private void ShowImagePropertiesDialog()
        {
            // Both a set path and an existing file are needed before the editor opens. Otherwise
            // the user gets a warning.
            if (FilePath.IsNullOrEmpty() || !File.Exists(FilePath))
            {
                Messages.Warning(Tr.T("RotarySplit_MsgSelectImageFirst"));
                return;
            }

            var ext = Path.GetExtension(FilePath)?.ToLowerInvariant();
            // Any other extension returns without a message, even though the file exists.
            if (ext is not (".png" or ".jpg" or ".jpeg" or ".bmp" or ".svg")) return;

            var editor = new Auxiliary.ImageEditorWindow(FilePath, ImageProcessParams, Auxiliary.ImageEditorWindow.EditorMode.ColorAdjust);
            if (editor.ShowDialog() == true)
            {
                // Assigning a different instance already refreshes the preview through the setter.
                // The explicit refresh that follows also covers the case where the editor hands
                // back the same instance.
                ImageProcessParams = editor.FinalParams;
                _UpdatePreview();
            }
        }

        #endregion

        #region 路径预览命令

        /// <summary>
        /// Runs the pipeline from shape to laser path preview. The document bodies are rebuilt from
        /// the current settings, the content body is converted to tracks, the tracks are reordered,
        /// an engraving config is applied, and a rotary preview window is opened with a cylinder
        /// wireframe. Every step reports progress through StatusMessage.
        /// </summary>
        private void ExecutePreviewPath()
        {
            // Returns at once while a previous run is still busy, and the finally block clears
            // IsBusy on every path.
            if (IsBusy) return;

            try
            {
                IsBusy = true;
                StatusMessage = Tr.T("RotarySplit_StatusGeneratingShape");

                // The content body is looked up by the name that UpdatePreview3D gives it. If the
                // file is missing or the wrap fails, no body with that name exists and the run
                // stops with a status message.
                UpdatePreview3D(_previewBodies, PreviewPathBodyIdsKey);

                var shapeBody = _previewBodies.FirstOrDefault(b => b.Name == "RotarySplit_Preview_Content");
                if (shapeBody == null)
                {
                    StatusMessage = Tr.T("RotarySplit_StatusNoShape");
                    return;
                }

                StatusMessage = Tr.T("RotarySplit_StatusComputingTracks");

                var converter = new TELVIBEX.Core.Laser.SketchConverter();
                var tracks = converter.ConvertBodyToTracks(shapeBody);

                if (tracks == null || tracks.Count == 0)
                {
                    StatusMessage = Tr.T("RotarySplit_StatusNoTracks");
                    return;
                }

                // 优化切割顺序
                StatusMessage = Tr.T("Rotary_StatusOptimizingPath");
                tracks = OptimizeRotaryTracks(tracks);

                StatusMessage = Tr.T("RotarySplit_StatusOpeningPreview");
                // Takes the engraving config stored on the generated shape when that shape is
                // IEngravable. Otherwise it falls back to the panel's current
                // ContentEngravingConfig.
                var sketchConfig = (shapeBody.Shape as IEngravable)?.Engraving ?? ContentEngravingConfig;
                LaserPreviewHelper.ApplyEngravingConfig(tracks, sketchConfig);

                var rotaryConfig = CoreContext.Current?.LoadLocalSettings<RotaryConfig>("RotaryConfig");

                // The cylinder passed on has radius diameter / 2 and length WorkRangeWidthMm.
                // Scale is not part of these sizes.
                var previewResult = LaserPreviewHelper.BuildRotaryPreviewDtos(
                    tracks,
                    rotaryConfig,
                    cylinderRadiusMm: WorkDiameterMm / 2.0,
                    cylinderLengthMm: WorkRangeWidthMm,
                    rotaryWindowWidthMm: MaxWidthMm);

                // 埋入真实的 OCCT 圆筒轮廓，供 3D 预览渲染
                var previewShape = rotaryConfig?.GetWorkpieceVisualShape(WorkDiameterMm / 2.0, WorkRangeWidthMm)
                                   ?? RotaryShapeHelper.MakeCylinderShape(WorkDiameterMm / 2.0, WorkRangeWidthMm);
                // The wireframe comes from the workpiece shape in RotaryConfig when one is given,
                // and from a plain cylinder of the same size otherwise.
                previewResult.ShapeWireframe = LaserPreviewHelper.ExtractShapeWireframe(previewShape);

                // 打开结果
                LaserPreviewHelper.ShowPreviewWindow(previewResult);

                StatusMessage = string.Format(Tr.T("RotarySplit_StatusPreviewOpenedTracks"), tracks.Count);
            }
            catch (Exception ex)
            {
                // Any exception becomes a status message that includes the exception text, so a
                // failed preview never leaves the panel stuck as busy.
                StatusMessage = string.Format(Tr.T("RotarySplit_StatusPreviewError"), ex.Message);
            }
            finally
            {
                IsBusy = false;
            }
        }

        #endregion

        #region 路径优化

        /// <summary>
        /// 旋转轴路径优化：在最大角间隙中点处切断，
        /// 按相对切断角排序，角差在 0.002 以内的轨迹归为一组，组内按最小 X 排序。
        /// </summary>
        private List<LaserTrack> OptimizeRotaryTracks(List<LaserTrack> tracks)
        {
            // A list with zero or one track is returned as the same list object, and its direction
            // is not normalised.
            if (tracks.Count <= 1) return tracks;

            var optimized = new List<LaserTrack>(tracks.Count);
            // The threshold is in radians, because it is compared with angles from Atan2. 0.002
            // rad is about 0.115°.
            const double embedSame = 0.002; // 同组角差阈值

            // ---- 统一方向 & 计算度量 ----
            foreach (var t in tracks) NormalizeTrackDirection(t);

            // Normalising changes the caller's tracks in place before the metrics are taken. Angle
            // is the polar angle of the track's centroid in the Y–Z plane, and MinX is its
            // smallest X along the axis.
            var metrics = tracks.Select(t =>
            {
                double ang = GetTrackAngle(t);
                double minX = t.Points.Min(p => p.X);
                return (Track: t, Angle: ang, MinX: minX);
            }).ToList();

            // ---- 找切割点：最大角间隔中点 ----
            double cutAngle = 0;
            if (metrics.Count > 1)
            {
                // Looks for the widest empty gap between neighbouring angles, counting the wrap
                // from the last angle back to the first plus 2π, and cuts at the middle of that
                // gap. For example, angles −3.0, 0.0 and 1.0 give gaps of 3.0, 1.0 and about
                // 2.283. The cut falls at −1.5.
                var sortedAngles = metrics.Select(m => m.Angle).OrderBy(a => a).ToList();
                double bestGap = -1;
                for (int i = 0; i < sortedAngles.Count; i++)
                {
                    double a = sortedAngles[i];
                    double nextA = (i + 1 < sortedAngles.Count) ? sortedAngles[i + 1] : (sortedAngles[0] + 2 * Math.PI);
                    double gap = nextA - a;
                    if (gap > bestGap)
                    {
                        bestGap = gap;
                        cutAngle = a + gap / 2;
                    }
                }
                while (cutAngle > Math.PI) cutAngle -= 2 * Math.PI;
                while (cutAngle <= -Math.PI) cutAngle += 2 * Math.PI;
            }

            // ---- 按展开角排序 ----
            var sorted = metrics.Select(m =>
                                {
                                    // Measures each angle from the cut, wrapped to [0, 2π).
                                    // Continuing the example with a cut at −1.5, the angles 0.0,
                                    // 1.0 and −3.0 become 1.5, 2.5 and about 4.783, so that is the
                                    // cutting order.
                                    double refAngle = NormalizeAngle(m.Angle, cutAngle);
                                    return (m.Track, RefAngle: refAngle, m.MinX);
                                })
                                .OrderBy(m => m.RefAngle)
                                .ToList();

            // ---- 合并同列（展开角一致）的轨迹槽 ----
            // 对齐到同一度位的轨迹合并为一个"圈"层，圈内按X排序
            var laneGroups = new List<List<(LaserTrack Track, double RefAngle, double MinX)>>();
            if (sorted.Count > 0)
            {
                var currentGroup = new List<(LaserTrack Track, double RefAngle, double MinX)> { sorted[0] };
                for (int i = 1; i < sorted.Count; i++)
                {
                    // Each track is compared with the first member of the current group, not with
                    // the previous track. A chain of close angles therefore cannot stretch one
                    // group beyond 0.002 rad.
                    if (Math.Abs(sorted[i].RefAngle - currentGroup[0].RefAngle) <= embedSame)
                    {
                        currentGroup.Add(sorted[i]);
                    }
                    else
                    {
                        laneGroups.Add(currentGroup);
                        currentGroup = new List<(LaserTrack, double, double)> { sorted[i] };
                    }
                }
                laneGroups.Add(currentGroup);
            }

            // ---- 拼接结果 ----
            foreach (var lane in laneGroups)
            {
                // Inside one angle group, tracks are ordered by their smallest X, so tracks at the
                // same angle run along the axis from the low X end.
                lane.Sort((a, b) => a.MinX.CompareTo(b.MinX));
                foreach (var m in lane)
                    optimized.Add(m.Track);
            }

            return optimized;
        }

        /// <summary>统一轨迹方向：闭合→自最左点起统一绕向；开放→左→右。</summary>
        internal static void NormalizeTrackDirection(LaserTrack track)
        {
            // Tracks that are null or have fewer than two points are left untouched.
            if (track?.Points == null || track.Points.Count < 2) return;

            int n = track.Points.Count;
            // A track counts as closed when it is flagged closed or when its first and last points
            // lie within 1e-6 of each other. In the second case the repeated end point is dropped
            // before reordering.
            bool endsMeet = track.Points[0].Distance(track.Points[n - 1]) <= 1e-6;

            if (track.IsClosed || endsMeet)
            {
                int pointCount = endsMeet ? n - 1 : n;
                if (pointCount < 2) return;

                // Finds the point with the smallest X as the start, and breaks ties within 1e-6 by
                // the smaller Y.
                int bottomIdx = 0;
                var bp = track.Points[0];
                for (int i = 1; i < pointCount; i++)
                {
                    var p = track.Points[i];
                    if (p.X < bp.X - 1e-6 || (Math.Abs(p.X - bp.X) <= 1e-6 && p.Y < bp.Y))
                    {
                        bp = p;
                        bottomIdx = i;
                    }
                }

                // 固定底缘起点，保证闭合轨迹的X展开与Y顺序一致
                var order = new List<Pnt>(pointCount + 1);
                var order2 = new List<Pnt>(pointCount + 1);
                // Builds the loop in both directions from the start point. order walks forward
                // through the indices, order2 walks backward with the modulo wrap, and both end by
                // repeating their first point.
                for (int i = 0; i < pointCount; i++)
                {
                    order.Add(track.Points[(bottomIdx + i) % pointCount]);
                    order2.Add(track.Points[(bottomIdx - i + pointCount) % pointCount]);
                }
                order.Add(order[0]);
                order2.Add(order2[0]);

                // The shoelace sum over order gives twice the signed area in X–Y. For the square
                // (0,0),(1,0),(1,1),(0,1) the sum is 2, which is positive, so order2 is chosen:
                // (0,0),(0,1),(1,1),(1,0),(0,0). A sum of zero or less keeps order.
                double area = 0;
                for (int i = 0; i < pointCount; i++)
                {
                    var a = order[i];
                    var b = order[(i + 1) % pointCount];
                    area += a.X * b.Y - b.X * a.Y;
                }
                track.Points = area <= 0 ? order : order2;
                // The track is marked closed even when only its ends met, and the points now
                // always finish with a copy of the start point.
                track.IsClosed = true;
                return;
            }

            var start = track.Points[0];
            var end = track.Points[track.Points.Count - 1];
            double dx = end.X - start.X;

            // Open tracks are reversed so that X rises from start to end. If the ends share X
            // within 1e-6, Y rises instead.
            if (dx < -1e-6)
            {
                track.Points.Reverse();
                return;
            }

            if (Math.Abs(dx) <= 1e-6 && end.Y < start.Y)
                track.Points.Reverse();
        }

        /// <summary>轨迹质心的极角（COM 系，-π..π）。</summary>
        internal static double GetTrackAngle(LaserTrack track)
        {
            // An empty or null track returns angle 0.
            if (track?.Points == null || track.Points.Count == 0) return 0;
            double sumY = 0, sumZ = 0;
            foreach (var p in track.Points)
            {
                sumY += p.Y;
                sumZ += p.Z;
            }
            // If the summed Y and Z are both within 1e-6 of zero, the centroid sits on the axis
            // and has no direction. The first point's angle is used instead. Summing gives the
            // same Atan2 as averaging, because dividing both sums by the count does not change the
            // direction.
            if (Math.Abs(sumY) <= 1e-6 && Math.Abs(sumZ) <= 1e-6)
            {
                // 退路：首点极角
                var first = track.Points[0];
                return Math.Atan2(first.Z, first.Y);
            }
            return Math.Atan2(sumZ, sumY);
        }

        /// <summary>相对切断角的角度，规约到 [0, 2π)。</summary>
        internal static double NormalizeAngle(double angle, double cutAngle)
        {
            // For example, an angle of −3.0 with a cut of −1.5 gives −1.5, and adding 2π gives
            // about 4.783.
            angle -= cutAngle;
            while (angle < 0) angle += 2 * Math.PI;
            while (angle >= 2 * Math.PI) angle -= 2 * Math.PI;
            return angle;
        }

        #endregion

        #region 预览构建

        /// <summary>
        /// 公开方法：实时更新预览（供外部调用）
        /// </summary>
        public void RefreshPreview() => _UpdatePreview();

        /// <summary>
        /// Rebuilds the document bodies for the current file. It adds a styled workpiece cylinder
        /// and a content body made by wrapping the unwrapped file shape onto the workpiece. All
        /// added bodies are collected in generatedBodies, and when a key is given their ids are
        /// saved under it.
        /// </summary>
        public void UpdatePreview3D(List<Body> generatedBodies, string guidIndexKey = null)
        {
            // Without a document the method returns before the try block, so there is no commit
            // and no id save.
            if (CoreContext.Current?.Document == null) return;

            try
            {
                // 清理上次生成的临时展开图元
                if (generatedBodies.Count > 0)
                {
                    CoreContext.Current.Document.SafeDelete(generatedBodies);
                    generatedBodies.Clear();
                }
                else if (!string.IsNullOrEmpty(guidIndexKey))
                    RotaryGeneratedBodyIds.CleanupDocument(guidIndexKey);

                // These early returns happen after the cleanup, so a missing file leaves no
                // preview bodies. The finally block then commits and saves an empty id list.
                if (FilePath.IsNullOrEmpty() || !File.Exists(FilePath))
                    return;

                var ext = PathUtils.GetExtensionWithoutPoint(FilePath)?.ToLowerInvariant();
                if (ext.IsNullOrEmpty()) return;

                // The radius is kept at least 0.001 and the length at least 1, so the shape
                // builders never get zero or negative sizes.
                double radius = Math.Max(WorkDiameterMm / 2.0, 0.001);
                double cylLen = Math.Max(WorkRangeWidthMm, 1.0);

                var rotaryConfig = CoreContext.Current?.LoadLocalSettings<RotaryConfig>("RotaryConfig");

                // 创建透明圆筒身体（工件直径×长度，Scale 不改变）
                var cylBody = Body.Create(Solid.Create(rotaryConfig?.GetWorkpieceVisualShape(radius, cylLen)
                          ?? RotaryShapeHelper.MakeCylinderShape(radius, cylLen)));
                cylBody.Position = new Pnt(0, 0, 0);
                cylBody.Name = "RotarySplit_Preview_Shape";
                CoreContext.Current.Document.Add(cylBody, true);
                generatedBodies.Add(cylBody);

                // 透明 + 灰色样式
                _ApplyCylinderStyle(cylBody);

                // 根据配置选择目标形状：圆柱体或工件形状
                TopoDS_Shape wrapTarget;
                // The wrap target is the configured workpiece shape only when ShapeSource is not
                // Cylinder. It falls back to a plain cylinder when no shape comes back.
                if (rotaryConfig != null && rotaryConfig.ShapeSource != RotaryShapeSourceType.Cylinder)
                {
                    wrapTarget = rotaryConfig.GetWorkpieceVisualShape(radius, cylLen)
                                     ?? RotaryShapeHelper.MakeCylinderShape(radius, cylLen);
                }
                else
                {
                    wrapTarget = RotaryShapeHelper.MakeCylinderShape(radius, cylLen);
                }

                TopoDS_Shape unwrappedSource = _TryBuildUnwrappedSourceForWrap(ext, radius, out string status);
                if (unwrappedSource == null)
                {
                    // A null source with an empty status returns without a warning.
                    if (!status.IsNullOrEmpty())
                        Messages.Warning(status);
                    return;
                }

                var wrappedShape = ProjectionHelper.WrapOnShape(wrapTarget, unwrappedSource, false, radius);
                if (wrappedShape == null)
                {
                    Messages.Warning(Tr.T("RotarySplit_MsgWrapFailed"));
                    return;
                }

                // The body gets the wrapped shape and an engraving config built by CreateDeepCopy
                // from ContentEngravingConfig, or a new default config when that is null.
                // ExecutePreviewPath later reads this config back through IEngravable.
                var wrappedBody = Body.Create(new RotaryScaleImage
                {
                    WrappedBRep = wrappedShape,
                    Engraving = ContentEngravingConfig?.CreateDeepCopy() ?? new EngravingConfig()
                });
                wrappedBody.Name = "RotarySplit_Preview_Content";
                CoreContext.Current.Document.Add(wrappedBody, true);
                generatedBodies.Add(wrappedBody);

                InteractiveContext.Current?.WorkspaceController?.Invalidate();
            }
            finally
            {
                // Runs on every path after the document check, including early returns and
                // exceptions. The undo step is committed and the ids of whatever bodies were added
                // are recorded.
                CoreContext.Current.UndoHandler?.Commit();
                if (!string.IsNullOrEmpty(guidIndexKey))
                    RotaryGeneratedBodyIds.Save(guidIndexKey, generatedBodies);
            }
        }

        /// <summary>
        /// Builds the flat shape that gets wrapped, in millimetres, with X along the circumference
        /// and Y along the axis. Raster images become an ImageGeneratedShape of FileLengthMm ×
        /// FileWidthMm. Vector files are fitted from their bounding box to the same size. Both are
        /// then shifted by the start angle and CenterOffset and compressed in X by 1 / Scale.
        /// </summary>
        private TopoDS_Shape _TryBuildUnwrappedSourceForWrap(string extension, double radius, out string status)
        {
            status = "";

            if (extension is "png" or "jpg" or "jpeg" or "bmp")
            {
                if (!_TryEnsureFileInfo())
                {
                    status = Tr.T("RotarySplit_StatusImageInfoFailed");
                    return null;
                }

                // The scale mode is applied again so that FileLengthMm and FileWidthMm match the
                // current work range before they are read.
                _ApplyScaleModeForWorkRange();

                var wpLength = WorkRangeLengthMm; // π × 直径 × Scale
                var wpWidth = WorkRangeWidthMm;
                var pcLength = Math.Max(0, FileLengthMm);
                var pcWidth = Math.Max(0, FileWidthMm);

                // Any size at or below 1e-6, on the workpiece or on the file, stops the build with
                // a status message.
                if (wpLength <= 1e-6 || wpWidth <= 1e-6 || pcLength <= 1e-6 || pcWidth <= 1e-6)
                {
                    status = Tr.T("RotarySplit_StatusSizeInvalid");
                    return null;
                }

                // Unlike the 2D bitmap preview, this shape carries the fill mode, DPI and all
                // image processing parameters. EffectParams are copied entry by entry with Clone.
                var imageShape = new ImageGeneratedShape
                {
                    ImagePath = FilePath,
                    PhysicalWidth = pcLength,
                    PhysicalHeight = pcWidth,
                    FillMode = ImageFillMode,
                    Dpi = ImageDpi,
                    MaxResolution = 600, // 预览抽稀到 600
                    Brightness = ImageProcessParams.Brightness,
                    Contrast = ImageProcessParams.Contrast,
                    Hue = ImageProcessParams.Hue,
                    Saturation = ImageProcessParams.Saturation,
                    Gamma = ImageProcessParams.Gamma,
                    Exposure = ImageProcessParams.Exposure,
                    Invert = ImageProcessParams.Invert,
                    Threshold = ImageProcessParams.Threshold,
                    ColorLevels = ImageProcessParams.ColorLevels,
                    UseDithering = ImageProcessParams.UseDithering,
                    EffectType = ImageProcessParams.EffectType,
                    EffectIntensity = ImageProcessParams.EffectIntensity,
                    EffectParams = ImageProcessParams.EffectParams?.Select(ep => ep?.Clone()).ToList()
                };

                var unwrapShape = imageShape.GetBRep();
                if (unwrapShape == null || unwrapShape.IsNull())
                {
                    status = Tr.T("RotarySplit_StatusImageRenderFailed");
                    return null;
                }

                // The X shift is (π + angle) × radius × Scale. For a radius of 100, Scale 1 and
                // StartAngle 0, dx is about 314.16, which is half the circumference of 628.32.
                double angleRad = StartAngle * Math.PI / 180.0;
                double dx = (Math.PI + angleRad) * radius * Scale;
                double dy = CenterOffset;

                var trsf = new Trsf();
                trsf.SetTranslation(new Vec(dx, dy, 0));
                var buildResult = unwrapShape.Moved(new TopLoc_Location(trsf));

                // 如果有额外的比例缩放（按X轴方向）
                if (Math.Abs(Scale - 1.0) > 1e-6)
                {
                    double sx = 1.0 / Math.Max(1e-6, Scale);
                    var scaleTrsf = new gp_GTrsf();
                    scaleTrsf.SetValue(1, 1, sx);
                    scaleTrsf.SetValue(2, 2, 1.0);
                    scaleTrsf.SetValue(3, 3, 1.0);
                    var scaleMaker = new BRepBuilderAPI_GTransform(buildResult, scaleTrsf, true);
                    if (scaleMaker.IsDone())
                        buildResult = scaleMaker.Shape();
                }

                return buildResult;
            }

            // Vector formats are looked up by extension in ExchangeRegistry. An extension with no
            // importer cannot be previewed.
            var importer = ExchangeRegistry.FindExchanger<ISketchImporter>(extension);
            if (importer == null)
            {
                status = Tr.T("RotarySplit_StatusFormatNoPreview");
                return null;
            }

            if (_cachedPoints == null || _cachedSegments == null)
            {
                if (!importer.DoImport(FilePath, out var points, out var segments, out _) || points == null || segments == null || segments.Count == 0)
                {
                    status = Tr.T("RotarySplit_StatusFileParseFailed");
                    return null;
                }
                // The imported points and segments are copied into the cache fields so later
                // previews and measurements reuse them.
                _cachedPoints = new Dictionary<int, Pnt2d>(points);
                _cachedSegments = segments.Values.ToList();
            }

            if (!_TryBuildVectorCompound(_cachedPoints, _cachedSegments, out var compound, out var bounds))
            {
                status = Tr.T("RotarySplit_StatusPreviewGenFailed");
                return null;
            }

            _ApplyScaleModeForWorkRange();

            // The fit factors map the sampled bounding box onto the file size. For example, a
            // sketch 50 mm wide with a FileLengthMm of 100 gives a fitLength of 2. Each divisor is
            // floored at 1e-6.
            var fileLength = Math.Max(1e-6, FileLengthMm);
            var fileWidth = Math.Max(1e-6, FileWidthMm);
            var fitLength = fileLength / Math.Max(1e-6, bounds.Width);
            var fitWidth = fileWidth / Math.Max(1e-6, bounds.Height);

            double startRad = StartAngle * Math.PI / 180.0;
            // This vector path shifts by angle × radius × Scale only, without the extra π that the
            // raster path adds.
            double shiftX = (startRad) * radius * Scale;
            double shiftY = CenterOffset;

            // The sketch is first moved so its bounding box starts at the origin. The non-uniform
            // fit then scales from that corner, and the start-angle shift is applied after it.
            var translateToOrigin = new Trsf();
            translateToOrigin.SetTranslation(new Vec(-bounds.X, -bounds.Y, 0));
            var originShape = compound.Moved(new TopLoc_Location(translateToOrigin));

            var fitTrsf = new gp_GTrsf();
            fitTrsf.SetTranslationPart(new XYZ(0, 0, 0));
            fitTrsf.SetValue(1, 1, fitLength);
            fitTrsf.SetValue(2, 2, fitWidth);
            fitTrsf.SetValue(3, 3, 1.0);

            var fitMaker = new BRepBuilderAPI_GTransform(originShape, fitTrsf, true);
            // If the fit transform fails, the shape moved to the origin is used unscaled.
            var fittedShape = fitMaker.IsDone() ? fitMaker.Shape() : originShape;

            var finalTrsf = new Trsf();
            finalTrsf.SetTranslation(new Vec(shiftX, shiftY, 0));
            var result = fittedShape.Moved(new TopLoc_Location(finalTrsf));

            // 如果有额外的比例缩放（按X轴方向）
            if (Math.Abs(Scale - 1.0) > 1e-6)
            {
                double sx = 1.0 / Math.Max(1e-6, Scale);
                var scaleTrsf = new gp_GTrsf();
                scaleTrsf.SetValue(1, 1, sx);
                scaleTrsf.SetValue(2, 2, 1.0);
                scaleTrsf.SetValue(3, 3, 1.0);
                var scaleMaker = new BRepBuilderAPI_GTransform(result, scaleTrsf, true);
                if (scaleMaker.IsDone())
                    result = scaleMaker.Shape();
            }

            return result;
        }

        /// <summary>
        /// Samples the segments into polylines and makes one polygon wire per polyline at Z = 0,
        /// all gathered in one compound. bounds is the box around all sampled points.
        /// </summary>
        private bool _TryBuildVectorCompound(
            Dictionary<int, Pnt2d> points,
            List<SketchSegment> segments,
            out TopoDS_Compound compound,
            out Rect bounds)
        {
            compound = null;
            bounds = Rect.Empty;

            if (!_TryBuildVectorPolylines(points, segments, out var polylines, out var polyBounds))
                return false;

            var builder = new BRep_Builder();
            var compoundShape = new TopoDS_Compound();
            builder.MakeCompound(compoundShape);

            foreach (var polyline in polylines)
            {
                if (polyline.Count < 2)
                    continue;

                // Polylines are kept open. The wire closes only if the sampled points themselves
                // return to the start.
                var wireMaker = new BRepBuilderAPI_MakePolygon();
                foreach (var p in polyline)
                    wireMaker.Add(new Pnt(p.X, p.Y, 0));

                if (wireMaker.IsDone())
                    builder.Add(compoundShape, wireMaker.Wire());
            }

            compound = compoundShape;
            bounds = polyBounds;
            return true;
        }

        /// <summary>给指定 Body 应用透明 + 灰色样式。</summary>
        private void _ApplyCylinderStyle(Body body)
        {
            // Styling needs the body's VisualShape. The call to Update makes sure AisObject exists
            // before it is read. If either is missing, the body keeps its default look.
            var ctx = InteractiveContext.Current;
            var vis = ctx?.WorkspaceController?.VisualObjects?.Get(body) as TELVIBEX.Interaction.Visual.VisualShape;
            if (vis == null) return;
            vis.Update();
            var aisObj = vis.AisObject;
            if (aisObj == null) return;

            // Sets a transparency of 0.6 and a light grey colour, then redisplays the object so
            // the change shows at once.
            aisObj.SetTransparency(0.6);
            aisObj.SetColor(new Quantity_Color(0.8, 0.8, 0.8, 0)); // 灰色 .8
            ctx.WorkspaceController.AisContext.Redisplay(aisObj, true);
        }

        #endregion

        #region 文件信息与比例模式

        /// <summary>
        /// Rewrites FileLengthMm and FileWidthMm from the file's measured size according to
        /// ScaleMode. It does nothing when the file cannot be measured or when it is called again
        /// during its own run.
        /// </summary>
        private void _ApplyScaleModeForWorkRange()
        {
            // _isApplyingScaleMode stops nested runs. While it is set, the FileLengthMm and
            // FileWidthMm setters also accept writes outside Custom mode.
            if (_isApplyingScaleMode) return;
            if (!_TryEnsureFileInfo()) return;

            _isApplyingScaleMode = true;
            try
            {
                // Both work sizes are floored at 1e-6 so the scale ratios below stay finite.
                double workLength = Math.Max(1e-6, WorkRangeLengthMm);
                double workWidth = Math.Max(1e-6, WorkRangeWidthMm);
                switch (ScaleMode)
                {
                    case FileScaleMode.Original:
                        _SetFileSize(_originalFileWidthMm, _originalFileHeightMm);
                        break;
                    // Takes the smaller of the two ratios so the file fits entirely inside the
                    // work rectangle. For example, a 200×100 file on a 314.16×100 surface gives
                    // ratios 1.571 and 1.0, so it stays 200×100.
                    case FileScaleMode.Proportional:
                        {
                            // 保持原始比例，缩放至完全落入工作范围内
                            double sx = workLength / _originalFileWidthMm;
                            double sy = workWidth / _originalFileHeightMm;
                            double scale = Math.Min(sx, sy);
                            _SetFileSize(_originalFileWidthMm * scale, _originalFileHeightMm * scale);
                            break;
                        }
                    case FileScaleMode.X:
                        {
                            // Mode X scales both sides by the length ratio. The same 200×100 file
                            // becomes 314.16×157.08, so the width can exceed the work width.
                            double sx = workLength / _originalFileWidthMm;
                            _SetFileSize(_originalFileWidthMm * sx, _originalFileHeightMm * sx);
                            break;
                        }
                    case FileScaleMode.Y:
                        {
                            // Mode Y scales both sides by the width ratio. The same 200×100 file
                            // stays 200×100 here, because its height already equals the work
                            // width.
                            double sy = workWidth / _originalFileHeightMm;
                            _SetFileSize(_originalFileWidthMm * sy, _originalFileHeightMm * sy);
                            break;
                        }
                    case FileScaleMode.Custom:
                    default:
                        break;
                }
            }
            finally
            {
                _isApplyingScaleMode = false;
            }
        }

        private void _ApplyScaleModeForFileSize(bool changedLength)
        {
            if (_isApplyingScaleMode) return;
            if (!_TryEnsureFileInfo()) return;
            if (ScaleMode != FileScaleMode.Proportional && ScaleMode != FileScaleMode.X && ScaleMode != FileScaleMode.Y)
                return;

            _isApplyingScaleMode = true;
            try
            {
                double ratio = _originalFileAspect;
                if (ratio <= 1e-9) return;

                if (changedLength)
                    _SetFileWidth(FileLengthMm * ratio);
                else
                    _SetFileLength(FileWidthMm / ratio);
            }
            finally
            {
                _isApplyingScaleMode = false;
            }
        }

        /// <summary>
        /// Writes the backing fields directly rather than through the public setters, so no preview
        /// refresh and no scale-mode handling is set off.
        /// </summary>
        private void _SetFileSize(double lengthMm, double widthMm)
        {
            _SetFileLength(lengthMm);
            _SetFileWidth(widthMm);
        }

        private void _SetFileLength(double value)
        {
            // A negative value is stored as 0. The notification is raised only when the value
            // moves by more than 1e-6.
            double v = Math.Max(0, value);
            if (Math.Abs(_fileLengthMm - v) <= 1e-6)
                return;

            _fileLengthMm = v;
            RaisePropertyChanged(nameof(FileLengthMm));
        }

        private void _SetFileWidth(double value)
        {
            double v = Math.Max(0, value);
            if (Math.Abs(_fileWidthMm - v) <= 1e-6)
                return;

            _fileWidthMm = v;
            RaisePropertyChanged(nameof(FileWidthMm));
        }

        /// <summary>
        /// Measures the original size of FilePath once per path. It returns true only when a
        /// positive width and height are known.
        /// </summary>
        private bool _TryEnsureFileInfo()
        {
            if (FilePath.IsNullOrEmpty()) return false;
            if (_fileInfoPath == FilePath)
                return _originalFileWidthMm > 1e-6 && _originalFileHeightMm > 1e-6;

            var ext = PathUtils.GetExtensionWithoutPoint(FilePath)?.ToLowerInvariant();
            if (ext.IsNullOrEmpty()) return false;
            // The path is recorded and the sizes reset before measuring. A failed vector
            // measurement therefore stays cached as zero sizes, and later calls for the same path
            // return false.
            _fileInfoPath = FilePath;
            _originalFileWidthMm = 0;
            _originalFileHeightMm = 0;
            _originalFileAspect = 0;
            if (ext is "png" or "jpg" or "jpeg" or "bmp")
            {
                // If the bitmap header cannot be read, the size falls back to 100×100 with aspect
                // 1, and the method still returns true.
                if (!_TryGetBitmapOriginalSizeMm(FilePath, out var w, out var h, out var aspect))
                {
                    _originalFileWidthMm = 100;
                    _originalFileHeightMm = 100;
                    _originalFileAspect = 1;
                    return true;
                }

                // Pixel counts are taken directly as millimetres. For example, an 800×600 image
                // measures 800×600 with aspect 0.75.
                _originalFileWidthMm = w;
                _originalFileHeightMm = h;
                _originalFileAspect = aspect;
                return true;
            }

            var importer = ExchangeRegistry.FindExchanger<ISketchImporter>(ext);
            if (importer != null)
            {
                // Reuses the imported data from the cache when it is present. Otherwise the file
                // is imported and the cache filled, so later previews skip the parse.
                if (_cachedPoints == null || _cachedSegments == null)
                {
                    if (!importer.DoImport(FilePath, out var points, out var segments, out _) || points == null || segments == null || segments.Count == 0)
                        return false;

                    _cachedPoints = new Dictionary<int, Pnt2d>(points);
                    _cachedSegments = segments.Values.ToList();
                }

                if (!_TryBuildVectorPolylines(_cachedPoints, _cachedSegments, out _, out var bounds))
                    return false;

                // The size comes from the bounding box of the sampled curves, with each side
                // floored at 1e-6, and the aspect is height divided by width.
                _originalFileWidthMm = Math.Max(1e-6, bounds.Width);
                _originalFileHeightMm = Math.Max(1e-6, bounds.Height);
                _originalFileAspect = _originalFileHeightMm / _originalFileWidthMm;
                return true;
            }

            return false;
        }

        private static bool _TryGetBitmapOriginalSizeMm(string filePath, out double widthMm, out double heightMm, out double aspect)
        {
            widthMm = heightMm = 0;
            aspect = 1;
            try
            {
                // DelayCreation and no caching mean only the frame size is needed. Any exception,
                // such as a file that is not a bitmap, makes the method return false.
                var frame = BitmapFrame.Create(new Uri(filePath), BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
                if (frame == null || frame.PixelWidth <= 0 || frame.PixelHeight <= 0)
                    return false;

                widthMm = frame.PixelWidth;
                heightMm = frame.PixelHeight;
                if (widthMm <= 1e-6 || heightMm <= 1e-6)
                    return false;

                aspect = heightMm / widthMm;
                return true;
            }
            catch
            {
                return false;
            }
        }

        #endregion

        #region 预览

        /// <summary>
        /// Rebuilds the 2D preview from scratch. It clears the previous content, draws the surface
        /// layer, then validates the file, re-applies the scale mode and draws either raster or
        /// vector content. Each failure leaves PreviewBitmap null and puts a message in
        /// PreviewStatus.
        /// </summary>
        private void _UpdatePreview()
        {
            PreviewGeometry = null;
            PreviewBitmap = null;
            PreviewCanvasWidth = 100;
            PreviewCanvasHeight = 100;
            // The surface layer is drawn before any file checks, so the work rectangle is visible
            // even when no file has been chosen.
            _UpdatePreviewSurface();

            if (FilePath.IsNullOrEmpty())
            {
                PreviewStatus = Tr.T("RotarySplit_StatusSelectFile");
                return;
            }

            if (!File.Exists(FilePath))
            {
                PreviewStatus = Tr.T("RotarySplit_StatusFileNotExist");
                return;
            }

            var ext = PathUtils.GetExtensionWithoutPoint(FilePath)?.ToLowerInvariant();
            if (ext.IsNullOrEmpty())
            {
                PreviewStatus = Tr.T("RotarySplit_StatusFileTypeUnknown");
                return;
            }

            // The scale mode is applied here so that both content branches read sizes that match
            // the current work range.
            _ApplyScaleModeForWorkRange();

            if (ext is "png" or "jpg" or "jpeg" or "bmp")
            {
                if (!_TryBuildCylinderBitmapContentPreview(out var bitmapPreview, out var bitmapStatus))
                {
                    PreviewStatus = bitmapStatus;
                    return;
                }

                PreviewBitmap = bitmapPreview;
                PreviewStatus = "";
                return;
            }

            var importer = ExchangeRegistry.FindExchanger<ISketchImporter>(ext);
            if (importer == null)
            {
                PreviewStatus = Tr.T("RotarySplit_StatusFormatNoPreview");
                return;
            }

            // Reuses the imported data from the cache when it is present. Otherwise the file is
            // imported and the cache filled.
            if (_cachedPoints == null || _cachedSegments == null)
            {
                if (!importer.DoImport(FilePath, out var points, out var segments, out _) || points == null || segments == null || segments.Count == 0)
                {
                    PreviewStatus = Tr.T("RotarySplit_StatusParseNoGeometry");
                    return;
                }

                _cachedPoints = new Dictionary<int, Pnt2d>(points);
                _cachedSegments = segments.Values.ToList();
            }

            if (!_TryBuildCylinderVectorContentPreview(_cachedPoints, _cachedSegments, out var preview, out _, out var status))
            {
                PreviewStatus = status;
                return;
            }

            PreviewBitmap = preview;
            PreviewStatus = "";
        }

        /// <summary>
        /// Sets the surface bitmap from _TryBuildCylinderSurfacePreview. A blank image is made only
        /// when that build reports failure and no surface bitmap exists yet.
        /// </summary>
        private void _UpdatePreviewSurface()
        {
            if (_TryBuildCylinderSurfacePreview(out var image, out _))
            {
                PreviewSurfaceBitmap = image;
                return;
            }

            if (PreviewSurfaceBitmap == null)
            {
                var fallback = new WriteableBitmap(Math.Max(1, PreviewPixelWidth), Math.Max(1, PreviewPixelHeight), 96, 96, PixelFormats.Bgra32, null);
                fallback.Freeze();
                PreviewSurfaceBitmap = fallback;
            }
        }

        /// <summary>
        /// Draws an opaque white background with the work rectangle in grey and a red arrow under
        /// it along its length. When the layout fails, it still returns true with a blank white
        /// image and a status message.
        /// </summary>
        private bool _TryBuildCylinderSurfacePreview(out ImageSource preview, out string status)
        {
            preview = null;
            status = "";

            int wPx = Math.Max(1, PreviewPixelWidth);
            int hPx = Math.Max(1, PreviewPixelHeight);
            int stride = wPx * 4;
            var pixels = new byte[hPx * stride];

            // 白底
            for (int i = 0; i < pixels.Length; i += 4)
            {
                pixels[i] = 255;
                pixels[i + 1] = 255;
                pixels[i + 2] = 255;
                pixels[i + 3] = 255;
            }

            if (!_TryComputeSurfaceLayout(wPx, hPx, out int rectX, out int rectY, out int rectW, out int rectH, out int arrowY, out _, out _))
            {
                var empty = new WriteableBitmap(wPx, hPx, 96, 96, PixelFormats.Bgra32, null);
                empty.WritePixels(new Int32Rect(0, 0, wPx, hPx), pixels, stride, 0);
                empty.Freeze();
                preview = empty;
                status = Tr.T("RotarySplit_StatusSurfaceSizeInvalid");
                return true;
            }

            // 外框（灰色）
            _DrawRect(pixels, stride, wPx, hPx, rectX, rectY, rectW, rectH, 1, 160, 160, 160);

            // 箭头（红色）
            _DrawLine(pixels, stride, wPx, hPx, rectX, arrowY, rectX + rectW, arrowY, 3, 255, 0, 0);
            // The arrow head size is 8 % of the rectangle height, with a minimum of 10. For
            // example, a rectangle 158 px tall gives 13 px: the tip sits on the rectangle's right
            // end, and the base is 26 px back and 26 px tall.
            int arrowSize = Math.Max(3, (int)Math.Round(Math.Max(10.0, rectH * 0.08)));
            _FillTriangle(
                pixels, stride, wPx, hPx,
                rectX + rectW, arrowY,
                rectX + rectW - arrowSize * 2, arrowY - arrowSize,
                rectX + rectW - arrowSize * 2, arrowY + arrowSize,
                255, 0, 0);

            var bmp = new WriteableBitmap(wPx, hPx, 96, 96, PixelFormats.Bgra32, null);
            bmp.WritePixels(new Int32Rect(0, 0, wPx, hPx), pixels, stride, 0);
            bmp.Freeze();
            preview = bmp;
            return true;
        }

        /// <summary>
        /// Plots each vertex of the image shape as a black dot on a transparent bitmap. The layout
        /// is the same as the surface layer, so the two line up. This preview ignores the fill mode
        /// and the image processing parameters.
        /// </summary>
        private bool _TryBuildCylinderBitmapContentPreview(out ImageSource preview, out string status)
        {
            preview = null;
            status = "";

            if (!_TryEnsureFileInfo())
            {
                status = Tr.T("RotarySplit_StatusImageInfoFailed");
                return false;
            }

            double workLength = WorkRangeLengthMm;
            double workWidth = WorkRangeWidthMm;
            if (workLength <= 1e-6 || workWidth <= 1e-6)
            {
                status = Tr.T("RotarySplit_StatusSurfaceSizeInvalid");
                return false;
            }

            var imageLength = Math.Max(0, FileLengthMm);
            var imageWidth = Math.Max(0, FileWidthMm);
            if (imageLength <= 1e-6 || imageWidth <= 1e-6)
            {
                status = Tr.T("RotarySplit_StatusImageSizeInvalid");
                return false;
            }

            var imageShape = new ImageGeneratedShape
            {
                ImagePath = FilePath,
                PhysicalWidth = imageLength,
                PhysicalHeight = imageWidth,
                FillMode = ImageFillMode.None,
                MaxResolution = 600
            };

            var unwrapShape = imageShape.GetBRep();
            if (unwrapShape == null || unwrapShape.IsNull())
            {
                status = Tr.T("RotarySplit_StatusImageRenderFailed");
                return false;
            }

            int wPx = Math.Max(1, PreviewPixelWidth);
            int hPx = Math.Max(1, PreviewPixelHeight);
            int stride = wPx * 4;
            // A new byte array is all zeros, which in Bgra32 is fully transparent, so only the
            // plotted dots are visible.
            var pixels = new byte[hPx * stride];

            if (!_TryComputeSurfaceLayout(wPx, hPx, out int rectX, out int rectY, out int rectW, out int rectH, out _, out double ppm, out double workWid))
            {
                status = Tr.T("RotarySplit_StatusSurfaceSizeInvalid");
                return false;
            }

            // 工件直径和缩放
            double radius = Math.Max(WorkDiameterMm / 2.0, 0.001);
            // The angle is wrapped into [0, 360) first. For example, −90 becomes 270. The X shift
            // here is angle × radius × Scale, without the extra π used when the 3D source is
            // built.
            double angleDeg = StartAngle % 360; if (angleDeg < 0) angleDeg += 360;
            double angleRad = angleDeg * Math.PI / 180.0;
            double dx = angleRad * radius * Scale;
            double dy = CenterOffset;

            // 图像轮廓顶点（mm）直接映射到位图像素
            int markSize = Math.Max(1, (int)Math.Round(Math.Clamp(ppm, 1.0, 3.0)));
            int count = 0;
            var exp = new TopExp_Explorer(unwrapShape, TopAbs_ShapeEnum.VERTEX, TopAbs_ShapeEnum.SHAPE);
            while (exp.More())
            {
                var v = exp.Current().ToVertex();
                exp.Next();
                var p = TopoDSShapeExtensions.Pnt(v);
                double xuus = dx + p.X, yuus = dy + p.Y;
                // Vertices that fall outside the work rectangle in millimetres are skipped rather
                // than clipped to its edge.
                if (xuus < 0 || xuus > workLength || yuus < 0 || yuus > workWidth)
                    continue;

                int px = (int)Math.Round(rectX + xuus * ppm);
                // Bitmap rows grow downward, so Y is flipped against the work width to keep the
                // axial direction upward.
                int py = (int)Math.Round(rectY + (workWid - yuus) * ppm);
                _PlotDot(pixels, stride, wPx, hPx, px, py, markSize, 0, 0, 0, 255);
                // Plotting stops after about 500,000 dots to limit the cost for very dense images.
                if (++count > 500000) break;
            }

            var bmp = new WriteableBitmap(wPx, hPx, 96, 96, PixelFormats.Bgra32, null);
            bmp.WritePixels(new Int32Rect(0, 0, wPx, hPx), pixels, stride, 0);
            bmp.Freeze();
            preview = bmp;
            return true;
        }

        /// <summary>
        /// Samples the vector segments, fits them to the file size, shifts them by the start angle
        /// and CenterOffset, and draws one-pixel black lines into a transparent bitmap that uses
        /// the surface layer's layout.
        /// </summary>
        private bool _TryBuildCylinderVectorContentPreview(
            Dictionary<int, Pnt2d> points,
            List<SketchSegment> segments,
            out ImageSource preview,
            out Rect boundsMm,
            out string status)
        {
            preview = null;
            boundsMm = Rect.Empty;
            status = "";

            if (points == null || points.Count == 0 || segments == null || segments.Count == 0)
            {
                status = Tr.T("RotarySplit_StatusParseNoGeometry");
                return false;
            }

            double workLength = WorkRangeLengthMm;
            double workWidth = WorkRangeWidthMm;
            if (workLength <= 1e-6 || workWidth <= 1e-6)
            {
                status = Tr.T("RotarySplit_StatusSurfaceSizeInvalid");
                return false;
            }

            if (!_TryBuildVectorPolylines(points, segments, out var polylines, out var bounds))
            {
                status = Tr.T("RotarySplit_StatusPreviewGenFailed");
                return false;
            }

            // The bounding box's lower-left corner becomes the origin of the fit, in the same way
            // as the 3D source path.
            double offsetX = bounds.X;
            double offsetY = bounds.Y;
            boundsMm = new Rect(0, 0, bounds.Width + 20, bounds.Height + 20);

            int wPx = Math.Max(1, PreviewPixelWidth);
            int hPx = Math.Max(1, PreviewPixelHeight);
            int stride = wPx * 4;
            var pixels = new byte[hPx * stride];

            if (!_TryComputeSurfaceLayout(wPx, hPx, out int rectX, out int rectY, out int rectW, out int rectH, out _, out double ppm, out double workWid))
            {
                status = Tr.T("RotarySplit_StatusSurfaceSizeInvalid");
                return false;
            }

            double fileLength = Math.Max(1e-6, FileLengthMm);
            double fileWidth = Math.Max(1e-6, FileWidthMm);
            double fitLength = fileLength / Math.Max(1e-6, bounds.Width);
            double fitWidth = fileWidth / Math.Max(1e-6, bounds.Height);

            // 工件直径和缩放
            double radius = Math.Max(WorkDiameterMm / 2.0, 0.001);
            double angleDeg = StartAngle % 360; if (angleDeg < 0) angleDeg += 360;
            double angleRad = angleDeg * Math.PI / 180.0;
            double baron2rx = angleRad * radius * Scale;
            double dy = CenterOffset;

            // 按文件尺寸缩放并平移后直接映射到像素
            foreach (var polyline in polylines)
            {
                if (polyline.Count < 2) continue;

                Point? lastPt = null;
                foreach (var p in polyline)
                {
                    double xuus = baron2rx + (p.X - offsetX) * fitLength;
                    double yuus = dy + (p.Y - offsetY) * fitWidth;
                    // A point outside the work rectangle breaks the polyline by resetting lastPt,
                    // so no line is drawn across the out-of-range part.
                    if (xuus < 0 || xuus > workLength || yuus < 0 || yuus > workWidth)
                        { lastPt = null; continue; }

                    int px = (int)Math.Round(rectX + xuus * ppm);
                    int py = (int)Math.Round(rectY + (workWid - yuus) * ppm);
                    var cur = new Point(px, py);

                    if (lastPt.HasValue)
                        _DrawLine(pixels, stride, wPx, hPx, (int)lastPt.Value.X, (int)lastPt.Value.Y, px, py, 1, 0, 0, 0);
                    lastPt = cur;
                }
            }

            var bmp = new WriteableBitmap(wPx, hPx, 96, 96, PixelFormats.Bgra32, null);
            bmp.WritePixels(new Int32Rect(0, 0, wPx, hPx), pixels, stride, 0);
            bmp.Freeze();
            preview = bmp;
            return true;
        }

        /// <summary>预览展开面布局：计算矩形区域、缩放比例与箭头位置。</summary>
        private bool _TryComputeSurfaceLayout(
            int wPx,
            int hPx,
            out int rectX,
            out int rectY,
            out int rectW,
            out int rectH,
            out int arrowY,
            out double ppm,
            out double workWid)
        {
            // All outputs are zeroed first so callers get defined values when the method returns
            // false. workWid is still set to the work width.
            rectX = rectY = rectW = rectH = arrowY = 0;
            ppm = 0;
            workWid = WorkRangeWidthMm;
            double workLength = WorkRangeLengthMm;
            if (workLength <= 1e-6 || workWid <= 1e-6)
                return false;

            int margin = 12;
            int arrowBand = 34;
            int usableW = Math.Max(1, wPx - margin * 2);
            // Besides the margin on every side, the height also keeps a band below the rectangle
            // free for the arrow.
            int usableH = Math.Max(1, hPx - margin * 2 - arrowBand);
            ppm = Math.Min(usableW / (double)workLength, usableH / (double)workWid);
            if (ppm <= 1e-9)
                return false;

            rectW = Math.Max(1, (int)Math.Round(workLength * ppm));
            rectH = Math.Max(1, (int)Math.Round(workWid * ppm));
            rectX = (wPx - rectW) / 2;
            // The rectangle is centred in the area above the arrow band, but never starts closer
            // than the margin to the top.
            rectY = Math.Max(margin, (hPx - arrowBand - rectH) / 2);
            arrowY = rectY + rectH + arrowBand / 2;
            return true;
        }

        /// <summary>
        /// Fills a size × size square whose top-left corner is (x, y). The uint casts turn negative
        /// coordinates into large values, so one comparison rejects both sides.
        /// </summary>
        private static void _PlotDot(
            byte[] pixels,
            int stride,
            int w,
            int h,
            int x,
            int y,
            int size,
            byte r,
            byte g,
            byte b,
            byte a)
        {
            for (int j = 0; j < size; j++)
            {
                int yy = y + j;
                if ((uint)yy >= h)
                    continue;

                int rowBase = yy * stride;
                for (int i = 0; i < size; i++)
                {
                    int xx = x + i;
                    if ((uint)xx >= w)
                        continue;

                    int p = rowBase + xx * 4;
                    pixels[p] = b;
                    pixels[p + 1] = g;
                    pixels[p + 2] = r;
                    pixels[p + 3] = a;
                }
            }
        }

        private static void _DrawRect(
            byte[] pixels,
            int stride,
            int w,
            int h,
            int x,
            int y,
            int rw,
            int rh,
            int thickness,
            byte r,
            byte g,
            byte b)
        {
            // Each extra unit of thickness draws all four edges again, one pixel further inward.
            for (int t = 0; t < thickness; t++)
            {
                _DrawLine(pixels, stride, w, h, x, y + t, x + rw, y + t, 1, r, g, b);
                _DrawLine(pixels, stride, w, h, x, y + rh - t, x + rw, y + rh - t, 1, r, g, b);
                _DrawLine(pixels, stride, w, h, x + t, y, x + t, y + rh, 1, r, g, b);
                _DrawLine(pixels, stride, w, h, x + rw - t, y, x + rw - t, y + rh, 1, r, g, b);
            }
        }

        /// <summary>
        /// Bresenham's line algorithm over all octants. The error term err combines the X and Y
        /// steps. For example, from (0,0) to (3,1) it plots (0,0), (1,0), (2,1) and (3,1).
        /// </summary>
        private static void _DrawLine(
            byte[] pixels,
            int stride,
            int w,
            int h,
            int x0,
            int y0,
            int x1,
            int y1,
            int thickness,
            byte r,
            byte g,
            byte b)
        {
            int dx = Math.Abs(x1 - x0);
            int dy = -Math.Abs(y1 - y0);
            int sx = x0 < x1 ? 1 : -1;
            int sy = y0 < y1 ? 1 : -1;
            int err = dx + dy;

            while (true)
            {
                _Plot(pixels, stride, w, h, x0, y0, thickness, r, g, b);
                if (x0 == x1 && y0 == y1)
                    break;
                int e2 = 2 * err;
                if (e2 >= dy)
                {
                    err += dy;
                    x0 += sx;
                }
                if (e2 <= dx)
                {
                    err += dx;
                    y0 += sy;
                }
            }
        }

        /// <summary>
        /// Fills a square of side 2 × (thickness / 2) + 1 centred on (x, y), in opaque colour.
        /// Thickness 1 gives one pixel, and both 2 and 3 give a 3×3 block.
        /// </summary>
        private static void _Plot(byte[] pixels, int stride, int w, int h, int x, int y, int thickness, byte r, byte g, byte b)
        {
            int half = Math.Max(0, thickness / 2);
            for (int dy = -half; dy <= half; dy++)
            {
                int yy = y + dy;
                if ((uint)yy >= h) continue;
                int rowBase = yy * stride;
                for (int dx = -half; dx <= half; dx++)
                {
                    int xx = x + dx;
                    if ((uint)xx >= w) continue;
                    int p = rowBase + xx * 4;
                    pixels[p] = b;
                    pixels[p + 1] = g;
                    pixels[p + 2] = r;
                    pixels[p + 3] = 255;
                }
            }
        }

        private static void _FillTriangle(
            byte[] pixels,
            int stride,
            int w,
            int h,
            int x0,
            int y0,
            int x1,
            int y1,
            int x2,
            int y2,
            byte r,
            byte g,
            byte b)
        {
            // The three swaps order the vertices by Y, so that y0 ≤ y1 ≤ y2.
            if (y1 < y0) { (x0, x1) = (x1, x0); (y0, y1) = (y1, y0); }
            if (y2 < y0) { (x0, x2) = (x2, x0); (y0, y2) = (y2, y0); }
            if (y2 < y1) { (x1, x2) = (x2, x1); (y1, y2) = (y2, y1); }

            // A triangle with zero height draws nothing.
            if (y0 == y2) return;

            double invSlope12 = y1 != y0 ? (x1 - x0) / (double)(y1 - y0) : 0;
            double invSlope13 = y2 != y0 ? (x2 - x0) / (double)(y2 - y0) : 0;
            double xA = x0;
            double xB = x0;

            // The upper part walks down the edges from 0 to 1 and from 0 to 2. The lower part
            // restarts the 0–2 edge at row y1 and walks the edges from 1 to 2 and from 0 to 2. Row
            // y1 is filled by both loops.
            for (int y = y0; y <= y1; y++)
            {
                _FillSpan(pixels, stride, w, h, y, (int)Math.Round(xA), (int)Math.Round(xB), r, g, b);
                xA += invSlope12;
                xB += invSlope13;
            }

            invSlope12 = y2 != y1 ? (x2 - x1) / (double)(y2 - y1) : 0;
            xA = x1;
            xB = x0 + invSlope13 * (y1 - y0);

            for (int y = y1; y <= y2; y++)
            {
                _FillSpan(pixels, stride, w, h, y, (int)Math.Round(xA), (int)Math.Round(xB), r, g, b);
                xA += invSlope12;
                xB += invSlope13;
            }
        }

        /// <summary>
        /// Fills one opaque row between xA and xB in either order. It clips to the bitmap and
        /// returns early when the row or the whole span lies outside.
        /// </summary>
        private static void _FillSpan(byte[] pixels, int stride, int w, int h, int y, int xA, int xB, byte r, byte g, byte b)
        {
            if ((uint)y >= h) return;
            int xs = Math.Min(xA, xB);
            int xe = Math.Max(xA, xB);
            if (xe < 0 || xs >= w) return;
            xs = Math.Max(0, xs);
            xe = Math.Min(w - 1, xe);
            int rowBase = y * stride;
            for (int x = xs; x <= xe; x++)
            {
                int p = rowBase + x * 4;
                pixels[p] = b;
                pixels[p + 1] = g;
                pixels[p + 2] = r;
                pixels[p + 3] = 255;
            }
        }

        private static bool _TryBuildPreviewGeometry(
            Dictionary<int, Pnt2d> points,
            List<SketchSegment> segments,
            out Geometry geometry,
            out Rect bounds)
        {
            geometry = null;
            bounds = Rect.Empty;
            if (points == null || points.Count == 0 || segments == null || segments.Count == 0)
                return false;

            var path = new StreamGeometry();
            Rect geoBounds = Rect.Empty;

            using (var ctx = path.Open())
            {
                foreach (var segment in segments)
                {
                    var curve = segment.MakeCurve(points);
                    if (curve == null)
                        continue;

                    double first = curve.FirstParameter();
                    double last = curve.LastParameter();
                    if (double.IsNaN(first) || double.IsNaN(last) || double.IsInfinity(first) || double.IsInfinity(last))
                        continue;

                    int sampleCount = segment is SketchSegmentLine ? 2 : 48;
                    if (sampleCount < 2)
                        sampleCount = 2;

                    var start = curve.Value(first);
                    var startPt = new Point(start.X, -start.Y);
                    ctx.BeginFigure(startPt, false, false);
                    _AccumulateBounds(ref geoBounds, startPt);

                    for (int i = 1; i < sampleCount; i++)
                    {
                        double t = first + (last - first) * i / (sampleCount - 1);
                        var v = curve.Value(t);
                        var p = new Point(v.X, -v.Y);
                        ctx.LineTo(p, true, false);
                        _AccumulateBounds(ref geoBounds, p);
                    }
                }
            }

            if (geoBounds.IsEmpty)
                return false;

            path.Transform = new TranslateTransform(-geoBounds.X + 10, -geoBounds.Y + 10);
            path.Freeze();
            geometry = path;
            bounds = new Rect(0, 0, geoBounds.Width + 20, geoBounds.Height + 20);
            return true;
        }

        /// <summary>
        /// Turns each segment into a sampled polyline. Line segments get their two end points, and
        /// every other segment gets 48 points evenly spaced in its curve parameter. Curves that are
        /// null or have a non-finite parameter range are skipped. It returns false when no polyline
        /// remains.
        /// </summary>
        private bool _TryBuildVectorPolylines(
            Dictionary<int, Pnt2d> points,
            List<SketchSegment> segments,
            out List<List<Point>> polylines,
            out Rect bounds)
        {
            polylines = null;
            bounds = Rect.Empty;

            var allPolylines = new List<List<Point>>();
            var geoBounds = Rect.Empty;

            foreach (var segment in segments)
            {
                var curve = segment.MakeCurve(points);
                if (curve == null)
                    continue;

                double first = curve.FirstParameter();
                double last = curve.LastParameter();
                if (double.IsNaN(first) || double.IsNaN(last) || double.IsInfinity(first) || double.IsInfinity(last))
                    continue;

                int sampleCount = segment is SketchSegmentLine ? 2 : 48;
                if (sampleCount < 2)
                    sampleCount = 2;

                var sampled = new List<Point>(sampleCount);
                for (int i = 0; i < sampleCount; i++)
                {
                    double t = first + (last - first) * i / (sampleCount - 1);
                    var v = curve.Value(t);
                    var p = new Point(v.X, v.Y);
                    sampled.Add(p);
                    _AccumulateBounds(ref geoBounds, p);
                }

                if (sampled.Count >= 2)
                    allPolylines.Add(sampled);
            }

            if (geoBounds.IsEmpty || allPolylines.Count == 0)
                return false;

            polylines = allPolylines;
            bounds = geoBounds;
            return true;
        }

        /// <summary>
        /// The first point turns an empty box into a zero-size box at that point. Each later point
        /// widens it with Rect.Union.
        /// </summary>
        private static void _AccumulateBounds(ref Rect bounds, Point p)
        {
            if (bounds.IsEmpty)
            {
                bounds = new Rect(p, p);
                return;
            }

            bounds.Union(p);
        }

        #endregion
    }
}
