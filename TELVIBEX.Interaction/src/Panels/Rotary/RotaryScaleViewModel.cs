/*
 * Builds a rotary scale and turns it into a laser track preview. The scale is a row of tick lines
 * with optional numeric labels, laid out flat by arc length and wrapped onto a cylinder or a
 * configured workpiece shape. The bindable properties only store settings; geometry is rebuilt
 * only when UpdatePreview runs with force, from Create or from the preview command. A forced run
 * deletes the bodies of the previous run and adds new ones to the current document. Those bodies
 * are kept in _generatedBodies, their ids are saved under a fixed key, and their names later pick
 * the engraving config when ExecutePreviewPath converts them to tracks. OptimizeRotaryTracks then
 * reorders the tracks by angle around the X axis and by axial position before the preview window
 * opens.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Auxiliary;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Rotary;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction.Visual;
using TELVIBEX.Occt;
using TELVIBEX.Presentation;
using static HatchBuilder;

namespace TELVIBEX.Interaction.Panels.Rotary
{
    /// <summary>
    /// Each setter that stores a scale parameter also calls UpdatePreview with no argument, which
    /// returns at once; a change becomes geometry only through CreateCommand or PreviewPathCommand.
    /// </summary>
    public class RotaryScaleViewModel : BaseObject
    {
        /// <summary>
        /// Angular span in degrees from the first tick to the last; UpdatePreview converts it to
        /// radians and spreads it over TickCount - 1 steps.
        /// </summary>
        private double _includeAngle = 180;
        public double IncludeAngle
        {
            get => _includeAngle;
            set
            {
                if (_includeAngle != value)
                {
                    _includeAngle = value;
                    RaisePropertyChanged(nameof(IncludeAngle));
                    UpdatePreview();
                }
            }
        }

        /// <summary>
        /// With the defaults, 180° over 181 ticks gives 180 gaps of exactly 1°; UpdatePreview
        /// raises any count below 2 to 2 so the step divisor never reaches zero.
        /// </summary>
        private int _tickCount = 181;
        public int TickCount
        {
            get => _tickCount;
            set
            {
                if (_tickCount != value)
                {
                    _tickCount = value;
                    RaisePropertyChanged(nameof(TickCount));
                    UpdatePreview();
                }
            }
        }

        /// <summary>
        /// UpdatePreview turns this flag into dirFactor +1 or -1, which decides on which side of
        /// CenterOffset ticks and labels extend.
        /// </summary>
        private bool _isDirectionUp = true;  // true表示向上，false表示向下

        public bool IsDirectionUp
        {
            get => _isDirectionUp;
            set
            {
                if (_isDirectionUp != value)
                {
                    _isDirectionUp = value;
                    RaisePropertyChanged(nameof(IsDirectionUp));
                    // IsDirectionDown reads the negation of the same field, so both notifications
                    // are raised to keep paired bindings in step.
                    RaisePropertyChanged(nameof(IsDirectionDown));
                    UpdatePreview();
                }
            }
        }

        public bool IsDirectionDown
        {
            get => !_isDirectionUp;
            set
            {
                // Only a true value acts; setting false does nothing, so the pair behaves like two
                // radio buttons where the checked one decides the direction.
                if (value) // 如果选中向下
                {
                    IsDirectionUp = false;
                }
            }
        }


        /// <summary>
        /// Workpiece diameter; half of it is the wrap radius, and the preview passes that radius as
        /// cylinderRadiusMm, so the unit is millimetres.
        /// </summary>
        private double _diameter = 50;
        public double Diameter
        {
            get => _diameter;
            set
            {
                // Values within 1e-6 of the stored one count as unchanged for double properties;
                // integer and bool properties compare exactly.
                if (Math.Abs(_diameter - value) > 1e-6)
                {
                    _diameter = value;
                    RaisePropertyChanged(nameof(Diameter));
                    UpdatePreview();
                }
            }
        }

        /// <summary>
        /// UpdatePreview reads this only through its integer value: values of 4 and up select the
        /// -π/2 base offset, bit 1 flips the sweep sign, and bit 0 flips it again.
        /// </summary>
        private RotaryAxisDirection _axisDirection;
        public RotaryAxisDirection AxisDirection
        {
            get => _axisDirection;
            set
            {
                if (_axisDirection != value)
                {
                    _axisDirection = value;
                    RaisePropertyChanged(nameof(AxisDirection));
                    UpdatePreview();
                }
            }
        }

        /// <summary>
        /// In degrees; it is added to each tick's own angle before the axis offset and sign are
        /// applied.
        /// </summary>
        private double _startAngle;
        public double StartAngle
        {
            get => _startAngle;
            set
            {
                if (Math.Abs(_startAngle - value) > 1e-6)
                {
                    _startAngle = value;
                    RaisePropertyChanged(nameof(StartAngle));
                    UpdatePreview();
                }
            }
        }

        /// <summary>
        /// Y coordinate on the flat layout where every tick starts; label positions are measured
        /// from the same base.
        /// </summary>
        private double _centerOffset;
        public double CenterOffset
        {
            get => _centerOffset;
            set
            {
                if (Math.Abs(_centerOffset - value) > 1e-6)
                {
                    _centerOffset = value;
                    RaisePropertyChanged(nameof(CenterOffset));
                    UpdatePreview();
                }
            }
        }

        private int _scaleLayers = 2;
        public int ScaleLayers
        {
            get => _scaleLayers;
            set
            {
                if (_scaleLayers != value)
                {
                    _scaleLayers = value;
                    RaisePropertyChanged(nameof(ScaleLayers));
                    UpdatePreview();
                }
            }
        }

        /// <summary>
        /// Always true, whatever ScaleLayers holds.
        /// </summary>
        public bool IsScaleLayersVisible => true;

        /// <summary>
        /// Tick length along Y for ticks that are not Line2 ticks; it also pushes the label
        /// outward, because the label position adds this length.
        /// </summary>
        private double _line1Length = 1.0;
        public double Line1Length
        {
            get => _line1Length;
            set
            {
                if (Math.Abs(_line1Length - value) > 1e-6)
                {
                    _line1Length = value;
                    RaisePropertyChanged(nameof(Line1Length));
                    UpdatePreview();
                }
            }
        }

        /// <summary>
        /// Width handed to ApplyLineWidth; zero or a negative value leaves the viewer's default
        /// line width.
        /// </summary>
        private double _line1Width;
        public double Line1Width
        {
            get => _line1Width;
            set
            {
                if (Math.Abs(_line1Width - value) > 1e-6)
                {
                    _line1Width = value;
                    RaisePropertyChanged(nameof(Line1Width));
                    UpdatePreview();
                }
            }
        }

        /// <summary>
        /// Turns on labels for Line1 ticks only; Line2 ticks follow IsLine2TextEnabled.
        /// </summary>
        private bool _isLine1TextEnabled;
        public bool IsLine1TextEnabled
        {
            get => _isLine1TextEnabled;
            set
            {
                if (_isLine1TextEnabled != value)
                {
                    _isLine1TextEnabled = value;
                    RaisePropertyChanged(nameof(IsLine1TextEnabled));
                    UpdatePreview();
                }
            }
        }

        /// <summary>
        /// Label value at tick index 0; tick i shows start + i × Line1TextIncrement, where i counts
        /// all ticks, not only Line1 ones.
        /// </summary>
        private double _line1TextStartValue;
        public double Line1TextStartValue
        {
            get => _line1TextStartValue;
            set
            {
                if (Math.Abs(_line1TextStartValue - value) > 1e-6)
                {
                    _line1TextStartValue = value;
                    RaisePropertyChanged(nameof(Line1TextStartValue));
                    UpdatePreview();
                }
            }
        }

        /// <summary>
        /// Used as the precision of the "F" format: with 2, a value of 12.5 prints as "12.50".
        /// </summary>
        private int _line1TextDecimals;
        public int Line1TextDecimals
        {
            get => _line1TextDecimals;
            set
            {
                if (_line1TextDecimals != value)
                {
                    _line1TextDecimals = value;
                    RaisePropertyChanged(nameof(Line1TextDecimals));
                    UpdatePreview();
                }
            }
        }

        private double _line1TextIncrement = 1.0;
        public double Line1TextIncrement
        {
            get => _line1TextIncrement;
            set
            {
                if (Math.Abs(_line1TextIncrement - value) > 1e-6)
                {
                    _line1TextIncrement = value;
                    RaisePropertyChanged(nameof(Line1TextIncrement));
                    UpdatePreview();
                }
            }
        }

        /// <summary>
        /// Degrees added to the fixed 90° turn that every label gets before it is moved to its
        /// tick.
        /// </summary>
        private double _line1TextRotationAngle;
        public double Line1TextRotationAngle
        {
            get => _line1TextRotationAngle;
            set
            {
                if (Math.Abs(_line1TextRotationAngle - value) > 1e-6)
                {
                    _line1TextRotationAngle = value;
                    RaisePropertyChanged(nameof(Line1TextRotationAngle));
                    UpdatePreview();
                }
            }
        }

        /// <summary>
        /// Gap added after the tick end when placing a label's centre, together with half the
        /// label's unrotated bounding-box height.
        /// </summary>
        private double _line1TextDistance = 0.6;
        public double Line1TextDistance
        {
            get => _line1TextDistance;
            set
            {
                if (Math.Abs(_line1TextDistance - value) > 1e-6)
                {
                    _line1TextDistance = value;
                    RaisePropertyChanged(nameof(Line1TextDistance));
                    UpdatePreview();
                }
            }
        }

        /// <summary>
        /// Compared by reference, so a different item with the same path still counts as a change;
        /// the extension of its FullPath decides SHX versus TrueType.
        /// </summary>
        private TELVIBEX.Interaction.Editors.Shapes.FontDisplayItem _line1SelectedFont;
        public TELVIBEX.Interaction.Editors.Shapes.FontDisplayItem Line1SelectedFont
        {
            get => _line1SelectedFont;
            set
            {
                if (!ReferenceEquals(_line1SelectedFont, value))
                {
                    _line1SelectedFont = value;
                    RaisePropertyChanged(nameof(Line1SelectedFont));
                    UpdatePreview();
                }
            }
        }

        /// <summary>
        /// Assigned both to each label Text shape's Height and to the RotaryScaleText body built
        /// from them.
        /// </summary>
        private double _line1TextHeight = 3.0;
        public double Line1TextHeight
        {
            get => _line1TextHeight;
            set
            {
                if (Math.Abs(_line1TextHeight - value) > 1e-6)
                {
                    _line1TextHeight = value;
                    RaisePropertyChanged(nameof(Line1TextHeight));
                    UpdatePreview();
                }
            }
        }

        /// <summary>
        /// Assigned to TextSpacing of the per-label shapes and of the resulting text body.
        /// </summary>
        private double _line1CharSpacing = 0.5;
        public double Line1CharSpacing
        {
            get => _line1CharSpacing;
            set
            {
                if (Math.Abs(_line1CharSpacing - value) > 1e-6)
                {
                    _line1CharSpacing = value;
                    RaisePropertyChanged(nameof(Line1CharSpacing));
                    UpdatePreview();
                }
            }
        }

        /// <summary>
        /// When false, every tick is a Line1 tick whatever Line2Interval holds.
        /// </summary>
        private bool _isLine2Enabled;
        public bool IsLine2Enabled
        {
            get => _isLine2Enabled;
            set
            {
                if (_isLine2Enabled != value)
                {
                    _isLine2Enabled = value;
                    RaisePropertyChanged(nameof(IsLine2Enabled));
                    UpdatePreview();
                }
            }
        }

        /// <summary>
        /// Tick index i is a Line2 tick when i % Line2Interval == 0; with the default 1 and Line2
        /// enabled, every tick becomes Line2, and with 10 the ticks 0, 10, 20… are Line2. Zero or
        /// less gives no Line2 ticks.
        /// </summary>
        private int _line2Interval = 1;
        public int Line2Interval
        {
            get => _line2Interval;
            set
            {
                if (_line2Interval != value)
                {
                    _line2Interval = value;
                    RaisePropertyChanged(nameof(Line2Interval));
                    UpdatePreview();
                }
            }
        }

        /// <summary>
        /// Line2 tick length; by default twice the Line1 length.
        /// </summary>
        private double _line2Length = 2.0;
        public double Line2Length
        {
            get => _line2Length;
            set
            {
                if (Math.Abs(_line2Length - value) > 1e-6)
                {
                    _line2Length = value;
                    RaisePropertyChanged(nameof(Line2Length));
                    UpdatePreview();
                }
            }
        }

        private double _line2Width;
        public double Line2Width
        {
            get => _line2Width;
            set
            {
                if (Math.Abs(_line2Width - value) > 1e-6)
                {
                    _line2Width = value;
                    RaisePropertyChanged(nameof(Line2Width));
                    UpdatePreview();
                }
            }
        }

        private bool _isLine2TextEnabled;
        public bool IsLine2TextEnabled
        {
            get => _isLine2TextEnabled;
            set
            {
                if (_isLine2TextEnabled != value)
                {
                    _isLine2TextEnabled = value;
                    RaisePropertyChanged(nameof(IsLine2TextEnabled));
                    UpdatePreview();
                }
            }
        }

        private double _line2TextStartValue;
        public double Line2TextStartValue
        {
            get => _line2TextStartValue;
            set
            {
                if (Math.Abs(_line2TextStartValue - value) > 1e-6)
                {
                    _line2TextStartValue = value;
                    RaisePropertyChanged(nameof(Line2TextStartValue));
                    UpdatePreview();
                }
            }
        }

        private int _line2TextDecimals;
        public int Line2TextDecimals
        {
            get => _line2TextDecimals;
            set
            {
                if (_line2TextDecimals != value)
                {
                    _line2TextDecimals = value;
                    RaisePropertyChanged(nameof(Line2TextDecimals));
                    UpdatePreview();
                }
            }
        }

        /// <summary>
        /// Labels use the global tick index, so with Line2Interval 10 and a zero start the Line2
        /// labels read 0, 50, 100…
        /// </summary>
        private double _line2TextIncrement = 5.0;
        public double Line2TextIncrement
        {
            get => _line2TextIncrement;
            set
            {
                if (Math.Abs(_line2TextIncrement - value) > 1e-6)
                {
                    _line2TextIncrement = value;
                    RaisePropertyChanged(nameof(Line2TextIncrement));
                    UpdatePreview();
                }
            }
        }

        private double _line2TextRotationAngle;
        public double Line2TextRotationAngle
        {
            get => _line2TextRotationAngle;
            set
            {
                if (Math.Abs(_line2TextRotationAngle - value) > 1e-6)
                {
                    _line2TextRotationAngle = value;
                    RaisePropertyChanged(nameof(Line2TextRotationAngle));
                    UpdatePreview();
                }
            }
        }

        private double _line2TextDistance = 0.6;
        public double Line2TextDistance
        {
            get => _line2TextDistance;
            set
            {
                if (Math.Abs(_line2TextDistance - value) > 1e-6)
                {
                    _line2TextDistance = value;
                    RaisePropertyChanged(nameof(Line2TextDistance));
                    UpdatePreview();
                }
            }
        }

        private TELVIBEX.Interaction.Editors.Shapes.FontDisplayItem _line2SelectedFont;
        public TELVIBEX.Interaction.Editors.Shapes.FontDisplayItem Line2SelectedFont
        {
            get => _line2SelectedFont;
            set
            {
                if (!ReferenceEquals(_line2SelectedFont, value))
                {
                    _line2SelectedFont = value;
                    RaisePropertyChanged(nameof(Line2SelectedFont));
                    UpdatePreview();
                }
            }
        }

        private double _line2TextHeight = 3.0;
        public double Line2TextHeight
        {
            get => _line2TextHeight;
            set
            {
                if (Math.Abs(_line2TextHeight - value) > 1e-6)
                {
                    _line2TextHeight = value;
                    RaisePropertyChanged(nameof(Line2TextHeight));
                    UpdatePreview();
                }
            }
        }

        private double _line2CharSpacing = 0.5;
        public double Line2CharSpacing
        {
            get => _line2CharSpacing;
            set
            {
                if (Math.Abs(_line2CharSpacing - value) > 1e-6)
                {
                    _line2CharSpacing = value;
                    RaisePropertyChanged(nameof(Line2CharSpacing));
                    UpdatePreview();
                }
            }
        }

        /// <summary>
        /// Unlike the scale parameters, changing these configs does not call UpdatePreview.
        /// Generation hands each body the CreateDeepCopy result of the matching config, and
        /// ExecutePreviewPath falls back to these properties by body name.
        /// </summary>
        private EngravingConfig _line1EngravingConfig = new EngravingConfig();
        public EngravingConfig Line1EngravingConfig
        {
            get => _line1EngravingConfig;
            set
            {
                if (_line1EngravingConfig != value)
                {
                    _line1EngravingConfig = value;
                    RaisePropertyChanged(nameof(Line1EngravingConfig));
                }
            }
        }

        /// <summary>
        /// Decides whether Line1 label outlines are hatch-filled during generation, and is the
        /// fallback for bodies named with TextLine1 in the preview.
        /// </summary>
        private EngravingConfig _line1TextEngravingConfig = new EngravingConfig();
        public EngravingConfig Line1TextEngravingConfig
        {
            get => _line1TextEngravingConfig;
            set
            {
                if (_line1TextEngravingConfig != value)
                {
                    _line1TextEngravingConfig = value;
                    RaisePropertyChanged(nameof(Line1TextEngravingConfig));
                }
            }
        }

        /// <summary>
        /// Used for the Line2 tick body and as the preview fallback for any body name containing
        /// Line2 but not TextLine2.
        /// </summary>
        private EngravingConfig _line2EngravingConfig = new EngravingConfig();
        public EngravingConfig Line2EngravingConfig
        {
            get => _line2EngravingConfig;
            set
            {
                if (_line2EngravingConfig != value)
                {
                    _line2EngravingConfig = value;
                    RaisePropertyChanged(nameof(Line2EngravingConfig));
                }
            }
        }

        /// <summary>
        /// Its IsFillEnabled and Style decide whether Line2 label outlines are hatch-filled during
        /// generation.
        /// </summary>
        private EngravingConfig _line2TextEngravingConfig = new EngravingConfig();
        public EngravingConfig Line2TextEngravingConfig
        {
            get => _line2TextEngravingConfig;
            set
            {
                if (_line2TextEngravingConfig != value)
                {
                    _line2TextEngravingConfig = value;
                    RaisePropertyChanged(nameof(Line2TextEngravingConfig));
                }
            }
        }

        #region 刻录属性

        /// <summary>第一条刻度线的雕刻设置命令。</summary>
        public ICommand Line1EngravingCommand { get; private set; }

        /// <summary>第一条文本的雕刻设置命令。</summary>
        public ICommand Line1TextEngravingCommand { get; private set; }

        /// <summary>第二条线的雕刻设置命令。</summary>
        public ICommand Line2EngravingCommand { get; private set; }

        /// <summary>第二条文本的雕刻设置命令。</summary>
        public ICommand Line2TextEngravingCommand { get; private set; }

        #endregion 刻录属性

        #region 字体选择属性

        /// <summary>
        /// Filled once by LoadProjectFonts in the constructor; ScanFonts never returns an empty
        /// list.
        /// </summary>
        private List<TELVIBEX.Interaction.Editors.Shapes.FontDisplayItem> _availableProjectFonts;

        /// <summary>扫描到的项目字体列表。</summary>
        public List<TELVIBEX.Interaction.Editors.Shapes.FontDisplayItem> AvailableProjectFonts
        {
            get => _availableProjectFonts;
            set
            {
                if (_availableProjectFonts != value)
                {
                    _availableProjectFonts = value;
                    RaisePropertyChanged(nameof(AvailableProjectFonts));
                }
            }
        }

        #endregion 字体选择属性

        public RotaryScaleViewModel()
        {
            // Create and the preview command both force regeneration; only the preview goes on to
            // build tracks and open a window.
            CreateCommand = new RelayCommand(Create);
            PreviewPathCommand = new RelayCommand(ExecutePreviewPath);
            // Each engraving command opens the same dialog type and differs only in the config
            // object, the mode (Line or Text) and the localized title.
            Line1EngravingCommand = new RelayCommand(() =>
                ShowEngravingParamsDialog(Line1EngravingConfig, RotaryEngravingMode.Line, TELVIBEX.Resources.Localization.Tr.T("Rotary_Line1ScaleEngravingParams")));
            Line1TextEngravingCommand = new RelayCommand(() =>
                ShowEngravingParamsDialog(Line1TextEngravingConfig, RotaryEngravingMode.Text, TELVIBEX.Resources.Localization.Tr.T("Rotary_Line1TextEngravingParams")));
            Line2EngravingCommand = new RelayCommand(() =>
                ShowEngravingParamsDialog(Line2EngravingConfig, RotaryEngravingMode.Line, TELVIBEX.Resources.Localization.Tr.T("Rotary_Line2ScaleEngravingParams")));
            Line2TextEngravingCommand = new RelayCommand(() =>
                ShowEngravingParamsDialog(Line2TextEngravingConfig, RotaryEngravingMode.Text, TELVIBEX.Resources.Localization.Tr.T("Rotary_Line2TextEngravingParams")));

            // Fonts load before the defaults are picked; ScanFonts adds a placeholder when nothing
            // is found, so the Any check always passes and that placeholder, with an empty path,
            // can become the default.
            LoadProjectFonts();
            if (AvailableProjectFonts.Any())
            {
                // 默认优先选用 Arial 字体
                var defaultFont = AvailableProjectFonts.FirstOrDefault(f => f.Name.Contains("Arial")) ?? AvailableProjectFonts.First();
                // Both lines get the same item instance; the UpdatePreview calls in these setters
                // do nothing here because force is not set.
                Line1SelectedFont = defaultFont;
                Line2SelectedFont = defaultFont;
            }
        }

        #region 状态与预览属性

        /// <summary>
        /// Set around ExecutePreviewPath, so a second invocation while one is running returns
        /// immediately.
        /// </summary>
        private bool _isBusy;
        /// <summary>指示当前是否正在执行创建或预览等异步操作。</summary>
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

        private string _statusMessage;
        /// <summary>当前操作状态文本。</summary>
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

        /// <summary>
        /// Bodies added by the last forced generation, in the order cylinder, Line1, Line2,
        /// TextLine1, TextLine2, counting only those actually created. The next forced
        /// UpdatePreview deletes exactly these.
        /// </summary>
        private List<Core.Topology.Body> _generatedBodies = new List<Core.Topology.Body>();
        /// <summary>
        /// Key under which the ids of _generatedBodies are saved, and by which the document is
        /// cleaned when this instance holds no bodies.
        /// </summary>
        private const string _GeneratedBodyIdsKey = "RotaryScale_GeneratedBodyIds";

        /// <summary>生成刻线刻轨迹预览 Command。</summary>
        public ICommand PreviewPathCommand { get; private set; }

        /// <summary>
        /// Regenerates the scale, converts each tick and label body to laser tracks with an
        /// engraving config, orders the tracks and opens a preview window. The status text changes
        /// at each stage, any exception is caught and reported as status, and IsBusy is cleared on
        /// every path.
        /// </summary>
        private void ExecutePreviewPath()
        {
            if (IsBusy) return;

            try
            {
                IsBusy = true;
                StatusMessage = Resources.Localization.Tr.T("Rotary_StatusGeneratingPreview");

                // 强制重新生成刻度线
                UpdatePreview(force: true);

                // Empty when UpdatePreview found no document and no earlier run left bodies in the
                // list.
                if (_generatedBodies.Count == 0)
                {
                    StatusMessage = Resources.Localization.Tr.T("Rotary_StatusNothingToPreview");
                    return;
                }

                StatusMessage = Resources.Localization.Tr.T("Rotary_StatusConvertingPaths");

                SketchConverter converter = new SketchConverter();
                List<LaserTrack> allRawTracks = new List<LaserTrack>();

                // 挑出刻线与文本的 body 去做刻录转换
                foreach (var body in _generatedBodies)
                {
                    // The preview workpiece, named "RotaryScale_Preview_Shape" when generated, is
                    // skipped, so only tick and text bodies are turned into laser tracks.
                    if (body.Name == "RotaryScale_Preview_Shape")
                    {
                        continue; // 跳过底层的预览圆柱
                    }

                    // Tracks come from the body's geometry; a null or empty result skips the body.
                    var tracks = converter.ConvertBodyToTracks(body);
                    if (tracks != null && tracks.Count > 0)
                    {
                    // 每条线/文本使用各自独立的雕刻参数
                    EngravingConfig preferredConfig = Line1EngravingConfig;
                    // A null name becomes empty so Contains cannot throw, and the Line1 tick
                    // config applies.
                    string bodyName = body.Name ?? string.Empty;
                    // Order matters: the name RotaryScale_Preview_TextLine2 also contains Line2,
                    // so TextLine2 must be tested first. Names matching none of these, such as
                    // RotaryScale_Preview_Line1, keep Line1EngravingConfig.
                    if (bodyName.Contains("TextLine2"))
                        preferredConfig = Line2TextEngravingConfig;
                    else if (bodyName.Contains("TextLine1"))
                        preferredConfig = Line1TextEngravingConfig;
                    else if (bodyName.Contains("Line2"))
                        preferredConfig = Line2EngravingConfig;

                    // An Engraving carried by the body's shape through IEngravable wins over the
                    // name-based choice; the view model's property is used only when the shape is
                    // not IEngravable or its Engraving is null.
                    EngravingConfig resolvedConfig = (body.Shape as TELVIBEX.Core.Shapes.IEngravable)?.Engraving ?? preferredConfig;
                        // The config is applied before the tracks join the shared list, so each
                        // body's tracks keep their own parameters through the later reordering.
                        Editors.Shapes.Primitives.LaserPreviewHelper.ApplyEngravingConfig(tracks, resolvedConfig);
                        allRawTracks.AddRange(tracks);
                    }
                }

                if (allRawTracks.Count == 0)
                {
                    StatusMessage = Resources.Localization.Tr.T("Rotary_StatusNothingToPreview");
                    return;
                }

                // 优化转轴刻尺路径：按角度分组排序，减少空走
                allRawTracks = OptimizeRotaryTracks(allRawTracks);

                // Reordering is done before the parameter stage, so the count shown at the end is
                // the count after OptimizeRotaryTracks.
                StatusMessage = Resources.Localization.Tr.T("Rotary_StatusApplyingEngravingParams");

                // 获取当前转轴配置
                var currentConfig = CoreContext.Current?.LoadLocalSettings<TELVIBEX.Core.Rotary.RotaryConfig>("RotaryConfig");

                // 构建投影 (ViewTop)
                var previewResult = Editors.Shapes.Primitives.LaserPreviewHelper.BuildRotaryPreviewDtos(
                    allRawTracks,
                    currentConfig,
                    cylinderRadiusMm: Diameter / 2.0,
                    cylinderLengthMm: 100.0,
                    rotaryWindowWidthMm: 0.0
                );

                // 提取工件外形线框，供预览窗口显示
                var cylinderVisualShape = currentConfig?.GetWorkpieceVisualShape(Diameter / 2.0, 100.0) ?? TELVIBEX.Core.Rotary.RotaryShapeHelper.MakeCylinderShape(Diameter / 2.0, 100.0);
                // The wireframe uses the configured workpiece shape when the config supplies one,
                // else a plain cylinder of the same radius and a length of 100.
                previewResult.ShapeWireframe = Editors.Shapes.Primitives.LaserPreviewHelper.ExtractShapeWireframe(cylinderVisualShape, 12, 4);

                // 弹出预览窗口
                Editors.Shapes.Primitives.LaserPreviewHelper.ShowPreviewWindow(previewResult);
                // OptimizeRotaryTracks only reorders, so this count equals the number of tracks
                // collected above.
                StatusMessage = string.Format(TELVIBEX.Resources.Localization.Tr.T("Rotary_StatusPreviewOpenedFormat"), allRawTracks.Count);
            }
            catch (Exception ex)
            {
                // Exceptions from generation, conversion or the window are shown through the
                // status text and are not rethrown.
                StatusMessage = string.Format(TELVIBEX.Resources.Localization.Tr.T("Rotary_StatusPreviewFailedFormat"), ex.Message);
            }
            finally
            {
                IsBusy = false;
            }
        }
        /// <summary>
        /// 优化转轴刻尺的走刀路径：
        /// 1. 规范每条轨迹的起点与方向。
        /// 2. 计算每条轨迹的加权角度与轴向（X）范围。
        /// 3. 找出角度之间最大的空隙，以其中心作为起始切入角。
        /// 4. 按相对切入角的角度排序，并将角度相近的轨迹分为一组。
        /// 5. 同组内按轴向最小 X 从小到大排序。
        /// </summary>
        private List<LaserTrack> OptimizeRotaryTracks(List<LaserTrack> tracks)
        {
            // Zero or one track needs no ordering, so the input list is returned unchanged and
            // without normalization.
            if (tracks.Count <= 1) return tracks;

            List<LaserTrack> optimized = new List<LaserTrack>(tracks.Count);

            // 规范每条轨迹的起点与方向
            foreach (var track in tracks)
            {
                // Normalization edits each track in place, fixing its start point and direction
                // before the tracks are sequenced.
                NormalizeTrackStartAndDirection(track);
            }

            // 计算每条线的加权角度和轴向边界 (未偏移)
            var rawMetrics = tracks.Select((t) =>
            {
                double angle = CalculateWeightedAngle(t);
                // MinX is the key used to order tracks inside a group of equal angle.
                double minX = t.Points.Min(p => p.X);
                double maxX = t.Points.Max(p => p.X);
                return (Track: t, Angle: angle, MinX: minX, MaxX: maxX);
            }).ToList();

            // 寻找真正的物理盲区中心 (Optimal Cut Angle)
            double cutAngle = 0.0;
            // The cut angle sits in the middle of the widest empty arc between track angles, so
            // the sweep starts and ends where no tracks lie. Example: angles 0.0, 0.1 and 3.0 give
            // gaps 0.1, 2.9 and the wrap gap 0 + 2π − 3.0 ≈ 3.283, so the cut is 3.0 + 1.642 =
            // 4.642, normalized to about −1.642.
            if (rawMetrics.Count > 1)
            {
                // 将所有角度排序，寻找相邻角度之间的最大空隙
                var distinctAngles = rawMetrics.Select(m => m.Angle).OrderBy(a => a).ToList();

                // Starting below zero makes the first gap win even when it is 0, and the strict
                // comparison keeps the earliest of equal gaps.
                double maxGap = -1.0;
                for (int i = 0; i < distinctAngles.Count; i++)
                {
                    double a1 = distinctAngles[i];
                    // The last angle pairs with the first plus 2π, so the arc across ±π also
                    // counts as a gap.
                    double a2 = (i + 1 < distinctAngles.Count) ? distinctAngles[i + 1] : distinctAngles[0] + Math.PI * 2; // 包裹
                    double gap = a2 - a1;

                    if (gap > maxGap)
                    {
                        maxGap = gap;
                        cutAngle = a1 + gap * 0.5; // 盲区中心准确对齐
                    }
                }

                // 将 cutAngle 规范到 (-PI, PI]
                while (cutAngle > Math.PI) cutAngle -= 2 * Math.PI;
                while (cutAngle <= -Math.PI) cutAngle += 2 * Math.PI;
            }

            // 重新计算相对于 cutAngle 的角度
            var metrics = rawMetrics.Select((m) =>
            {
                // Relative angles fall in [0, 2π); with the example cut −1.642, angles 0.0, 0.1
                // and 3.0 become 1.642, 1.742 and 4.642, so sorting starts just after the widest
                // gap.
                return (m.Track, Angle: NormalizeAngleDifference(m.Angle, cutAngle), m.MinX, m.MaxX);
            }).OrderBy(m => m.Angle).ToList();

            // 按角度相差 0.002 弧度以内分为组
            var groups = new List<List<(LaserTrack Track, double Angle, double MinX, double MaxX)>>();
            if (metrics.Count > 0)
            {
                var currentGroup = new List<(LaserTrack Track, double Angle, double MinX, double MaxX)>
                {
                    metrics[0]
                };
                for (int i = 1; i < metrics.Count; i++)
                {
                    // Each track is compared with the first member of the current group, not with
                    // its neighbour. Tracks at 0, 0.0015 and 0.003 therefore split after the
                    // second, because 0.003 is more than 0.002 from the group start.
                    double diff = Math.Abs(metrics[i].Angle - currentGroup[0].Angle);
                    if (diff <= 0.002)
                    {
                        currentGroup.Add(metrics[i]);
                    }
                    else
                    {
                        groups.Add(currentGroup);
                        currentGroup = new List<(LaserTrack Track, double Angle, double MinX, double MaxX)>
                        {
                            metrics[i]
                        };
                    }
                }
                // The last open group is added after the loop.
                groups.Add(currentGroup);
            }

            // Groups stay in angle order; within a group, tracks run by increasing minimum X along
            // the axis.
            foreach (var group in groups)
            {
                // 同角度组内，按轴向最小 X 排序
                group.Sort((a, b) => a.MinX.CompareTo(b.MinX));

                foreach (var item in group)
                {
                    LaserTrack track = item.Track;
                    optimized.Add(track);
                }
            }

            return optimized;
        }

        /// <summary>
        /// Gives each track a canonical start and direction in the X-Y plane. Closed loops start at
        /// their lowest-X point and wind so the signed area is not positive. Open polylines run
        /// toward increasing X, or toward increasing Y when start and end share X. Tracks that are
        /// null or have fewer than two points are left as they are.
        /// </summary>
        internal static void NormalizeTrackStartAndDirection(LaserTrack track)
        {
            if (track?.Points == null || track.Points.Count < 2)
                return;

            int count = track.Points.Count;
            // A track whose last point lies within 1e-6 of its first is treated as closed even
            // when IsClosed is false.
            bool repeatsFirstPointAtEnd = track.Points[0].Distance(track.Points[count - 1]) <= 1e-6;
            if (track.IsClosed || repeatsFirstPointAtEnd)
            {
                // The repeated end point is left out so it is not visited twice when the loop is
                // rotated; a loop of fewer than two distinct points is left alone.
                int coreCount = repeatsFirstPointAtEnd ? count - 1 : count;
                if (coreCount < 2)
                    return;

                int bestIndex = 0;
                double minX = track.Points[0].X;
                double minY = track.Points[0].Y;
                for (int i = 1; i < coreCount; i++)
                {
                    var point = track.Points[i];
                    // X ties within 1e-6 are broken by the lower Y; among (0,1), (0,0) and (1,0)
                    // the start becomes (0,0).
                    if (point.X < minX - 1e-6 || (Math.Abs(point.X - minX) <= 1e-6 && point.Y < minY))
                    {
                        minX = point.X;
                        minY = point.Y;
                        bestIndex = i;
                    }
                }

                var candidate = new List<Pnt>(coreCount + 1);
                var reversed = new List<Pnt>(coreCount + 1);
                for (int i = 0; i < coreCount; i++)
                {
                    // candidate walks forward from the start point and reversed walks backward,
                    // both wrapping with the modulo; each is then closed by repeating its first
                    // point.
                    candidate.Add(track.Points[(bestIndex + i) % coreCount]);
                    reversed.Add(track.Points[(bestIndex - i + coreCount) % coreCount]);
                }
                candidate.Add(candidate[0]);
                reversed.Add(reversed[0]);

                // Twice the shoelace area of candidate. Example: the square
                // (0,0),(1,0),(1,1),(0,1) gives 0 + 1 + 1 + 0 = 2, which is positive, so the
                // reversed order (0,0),(0,1),(1,1),(1,0),(0,0) is kept.
                double signedArea = 0.0;
                for (int i = 0; i < coreCount; i++)
                {
                    var a = candidate[i];
                    var b = candidate[(i + 1) % coreCount];
                    signedArea += (a.X * b.Y) - (b.X * a.Y);
                }

                // Zero area, as with collinear points, keeps the forward order; either way the new
                // list ends with its start point repeated and the track is marked closed.
                track.Points = signedArea <= 0 ? candidate : reversed;
                track.IsClosed = true;
                return;
            }

            var start = track.Points[0];
            var end = track.Points[track.Points.Count - 1];
            double dx = end.X - start.X;
            // Open tracks are reversed in place on their existing list, whereas closed loops
            // receive new lists.
            if (dx < -1e-6)
            {
                track.Points.Reverse();
                return;
            }

            // For vertical open tracks, with X equal within 1e-6, the direction is set toward
            // higher Y.
            if (Math.Abs(dx) <= 1e-6 && end.Y < start.Y)
                track.Points.Reverse();
        }

        /// <summary>
        /// 计算刻线的加权角度，即角度 = atan2(sum(z), sum(y))。
        /// 范围 -π 到 π。
        /// </summary>
        internal static double CalculateWeightedAngle(LaserTrack track)
        {
            // Null or empty tracks report angle 0.
            if (track?.Points == null || track.Points.Count == 0) return 0;

            // The Y and Z sums point the same way as the centroid of the points' Y-Z coordinates,
            // giving the track's angular position around the X axis. Example: (Y,Z) = (0,1) and
            // (0,3) sum to (0,4), giving π/2.
            double sumY = 0;
            double sumZ = 0;
            foreach (var p in track.Points)
            {
                sumY += p.Y;
                sumZ += p.Z;
            }

            // 总和接近零时改用第一个点计算角度
            if (Math.Abs(sumY) <= 1e-6 && Math.Abs(sumZ) <= 1e-6)
            {
                // When the sums cancel, as for a loop centred on the axis, the first point alone
                // decides the angle.
                var first = track.Points[0];
                return Math.Atan2(first.Z, first.Y);
            }

            return Math.Atan2(sumZ, sumY);
        }

        /// <summary>
        /// 将角度与切入角的差值规范到 [0, 2π)。
        /// </summary>
        internal static double NormalizeAngleDifference(double angle, double cutAngle)
        {
            // The loops handle any number of turns. Example: angle −3.0 with cut 3.0 gives −6.0,
            // plus 2π ≈ 0.283.
            double diff = angle - cutAngle;
            while (diff < 0) diff += 2 * Math.PI;
            while (diff >= 2 * Math.PI) diff -= 2 * Math.PI;
            return diff;
        }

        #endregion 状态与预览属性

        #region 命令

        /// <summary>
        /// Create only forces regeneration into the document; no preview window opens.
        /// </summary>
        public ICommand CreateCommand { get; private set; }

        private void Create()
        {
            UpdatePreview(force: true);
        }

        #endregion 命令
        #region 核心逻辑：生成

        /// <summary>
        /// Without force it does nothing, which lets property setters call it freely. With force
        /// and an open document, it replaces the previous generated bodies with a display body for
        /// the workpiece, then up to four wrapped bodies: Line1 ticks, Line2 ticks, Line1 labels
        /// and Line2 labels. The finally block commits the undo handler and saves body ids even
        /// when generation throws partway.
        /// </summary>
        private void UpdatePreview(bool force = false)
        {
            if (!force) return;

            if (CoreContext.Current?.Document == null) return;

            try
            {
                // Bodies from this instance's last run are deleted directly; when there are none,
                // the document is cleaned by the same key that the finally block saves under.
                if (_generatedBodies.Count > 0)
                {
                    CoreContext.Current.Document.SafeDelete(_generatedBodies);
                    _generatedBodies.Clear();
                }
                else
                {
                    RotaryGeneratedBodyIds.CleanupDocument(_GeneratedBodyIdsKey);
                }

                double radius = Diameter / 2.0;
                double startRad = StartAngle * Math.PI / 180.0;
                double angleRadSpan = IncludeAngle * Math.PI / 180.0;

                int count = TickCount;
                // Forcing two ticks keeps the divisor above zero; with TickCount 1 and a span of
                // 180°, ticks appear at the start and at start + 180°.
                if (count < 2) count = 2;
                // Example: IncludeAngle 180 and TickCount 181 give a step of π/180, that is 1° per
                // tick.
                double step = angleRadSpan / (count - 1);

                // 根据转轴方向计算角度偏移
                var axis = AxisDirection;
                // The enum is decoded by its integer value: 5 gives isBottom true (5 ≥ 4), isRight
                // false (5/2 = 2, even) and isBackward true (odd).
                bool isBottom = (int)axis >= 4;
                bool isRight = ((int)axis / 2) % 2 != 0;
                bool isBackward = ((int)axis % 2) != 0;
                double offsetRad = 0.0;
                if (isBottom)
                {
                    offsetRad = -Math.PI / 2.0;
                }
                else
                {
                    offsetRad = Math.PI;
                }

                // 获取当前转轴配置
                var currentRotaryConfig = CoreContext.Current?.LoadLocalSettings<TELVIBEX.Core.Rotary.RotaryConfig>("RotaryConfig");

                // The display body uses the configured workpiece shape when the config supplies
                // one, else a plain cylinder, with a length of 100 either way; ExecutePreviewPath
                // skips it by its name RotaryScale_Preview_Shape.
                var cylinderShape = TELVIBEX.Core.Shapes.Solid.Create(currentRotaryConfig?.GetWorkpieceVisualShape(radius, 100.0) ?? TELVIBEX.Core.Rotary.RotaryShapeHelper.MakeCylinderShape(radius, 100.0));
                var cylinder = Body.Create(cylinderShape);
                cylinder.Position = new Pnt(0, 0, 0);
                cylinder.Name = "RotaryScale_Preview_Shape";
                CoreContext.Current.Document.Add(cylinder, true);
                // Listed first so that the next forced run deletes it together with the scale
                // bodies.
                _generatedBodies.Add(cylinder);

                // 将预览工件设置为半透明灰色
                ApplyCylinderStyle(cylinder);

                // Occ Builder
                var compoundLine1 = new TopoDS_Compound();
                var compoundLine2 = new TopoDS_Compound();
                var compoundText1 = new TopoDS_Compound();
                var compoundText2 = new TopoDS_Compound();
                // Four compounds collect flat tick edges and label shapes by category; each is
                // wrapped and made into a body only if its has-flag gets set in the loop.
                var b = new BRep_Builder();
                b.MakeCompound(compoundLine1);
                b.MakeCompound(compoundLine2);
                b.MakeCompound(compoundText1);
                b.MakeCompound(compoundText2);

                bool hasLine1 = false;
                bool hasLine2 = false;
                bool hasText1 = false;
                bool hasText2 = false;

                // Never advanced inside the loop, so every tick starts at CenterOffset.
                double currentLineStartDistance = CenterOffset;
                int dirFactor = IsDirectionUp ? 1 : -1;

                for (int i = 0; i < count; i++)
                {
                    double angle = startRad + i * step;
                    // posNeg is -1 when exactly one of isBackward and isRight holds, which
                    // reverses the sweep direction.
                    int posNeg = isBackward ? -1 : 1;
                    if (isRight)
                    {
                        posNeg *= -1;
                    }

                    // Example: no flags, offset π, start 0 and a 1° step give finalAngle = π +
                    // π/180 for tick 1.
                    double finalAngle = offsetRad + posNeg * angle;

                    // 启用第二级线且序号能被间隔整除时为 Line2，否则为 Line1
                    bool isLine2 = this.IsLine2Enabled && Line2Interval > 0 && (i % Line2Interval == 0);

                    // The flat layout uses arc length as X: radius 25 and finalAngle π give arcX ≈
                    // 78.54; WrapOnShape later receives the same radius.
                    double arcX = finalAngle * radius;
                    double lineLength = isLine2 ? this.Line2Length : this.Line1Length;

                    // Example: CenterOffset 0, direction down and Line1Length 1 give a tick from Y
                    // 0 to Y −1.
                    double y1 = currentLineStartDistance;
                    double y2 = currentLineStartDistance + dirFactor * lineLength;

                    Pnt p1 = new Pnt(arcX, y1, 0);
                    Pnt p2 = new Pnt(arcX, y2, 0);

                    // 生成线段
                    var line = new BRepBuilderAPI_MakeEdge(p1, p2).Edge();
                    if (isLine2)
                    {
                        b.Add(compoundLine2, line);
                        hasLine2 = true;
                    }
                    else
                    {
                        b.Add(compoundLine1, line);
                        hasLine1 = true;
                    }

                    // 生成文字
                    bool isTextEnabled = isLine2 ? this.IsLine2TextEnabled : this.IsLine1TextEnabled;
                    if (isTextEnabled)
                    {
                        double startValue = isLine2 ? this.Line2TextStartValue : this.Line1TextStartValue;
                        double increment = isLine2 ? this.Line2TextIncrement : this.Line1TextIncrement;
                        int decimals = isLine2 ? this.Line2TextDecimals : this.Line1TextDecimals;

                        // The label uses the global tick index i; a Line1 start of 0 with
                        // increment 1 labels tick i with i, so the numbers stay in step with tick
                        // positions even where some ticks are Line2.
                        double textValue = startValue + i * increment;
                        var textShape = new TELVIBEX.Core.Shapes.Text();
                        // ToString gets no culture, so the decimal separator follows the current
                        // culture.
                        textShape.TextContent = textValue.ToString("F" + decimals.ToString());

                        double textHeight = isLine2 ? this.Line2TextHeight : this.Line1TextHeight;
                        var selectedFont = isLine2 ? this.Line2SelectedFont : this.Line1SelectedFont;
                        double textSpacing = isLine2 ? this.Line2CharSpacing : this.Line1CharSpacing;

                        textShape.Height = textHeight;
                        textShape.TextSpacing = textSpacing;
                        // The font is chosen by file extension: .shx files go to CnFontPath as
                        // single-line fonts, and every other file goes to FontPath as TrueType.
                        if (System.IO.Path.GetExtension(selectedFont.FullPath).ToLower() == ".shx")
                        {
                            textShape.FontType = TextFontType.SingleLine_SHX;
                            textShape.CnFontPath = selectedFont.FullPath;
                        }
                        else
                        {
                            textShape.FontType = TextFontType.TrueType;
                            textShape.FontPath = selectedFont.FullPath;
                        }

                        // A failed Make or a null BRep drops only this label; its tick edge has
                        // already been added.
                        if (textShape.Make(TELVIBEX.Core.Shapes.Shape.MakeFlags.None))
                        {
                            var tShape = textShape.GetBRep();
                            if (tShape != null)
                            {
                                // Centring moves the bounding-box centre to the origin, so the
                                // following rotation turns the label about its own centre.
                                // Example: a box with x 2..10 and y 0..3 is shifted by (−6, −1.5).
                                var box = textShape.GetBaseBox2d();
                                double xmin = 0, ymin = 0, xmax = 0, ymax = 0;
                                box.Get(ref xmin, ref ymin, ref xmax, ref ymax);
                                double textWidth = xmax - xmin;
                                double textHeightX = ymax - ymin;

                                var moveCenter = new Trsf();
                                moveCenter.SetTranslation(new Vec(-textWidth / 2.0 - xmin, -textHeightX / 2.0 - ymin, 0));
                                var tShapeCentered = new TopoDS_Shape(tShape.Moved(new TopLoc_Location(moveCenter)));

                                double textDistance = isLine2 ? this.Line2TextDistance : this.Line1TextDistance;
                                // Label centre along Y is the tick end plus the gap plus half the
                                // unrotated box height; CenterOffset 0, direction up, length 1,
                                // distance 0.6 and box height 3 give py = 1 + 0.6 + 1.5 = 3.1.
                                double py = currentLineStartDistance + dirFactor * (lineLength + textDistance + textHeightX / 2.0);

                                double textRotationAngle = isLine2 ? this.Line2TextRotationAngle : this.Line1TextRotationAngle;
                                var rotText = new Trsf();
                                // 由于文本初始是横排，需要旋转 90 度使其竖立，然后再加上用户定义的自旋角度
                                rotText.SetRotation(new Ax1(Pnt.Origin, Dir.DZ), (textRotationAngle + 90.0) * Math.PI / 180.0);
                                // The order is centring, rotation about the origin, then
                                // translation to (arcX, py); rotating after the translation would
                                // swing the label around the layout origin instead.
                                var tShapeRotated = tShapeCentered.Moved(new TopLoc_Location(rotText));

                                var trsf = new Trsf();
                                trsf.SetTranslation(new Vec(arcX, py, 0));
                                var finalShape = new TopoDS_Shape(tShapeRotated.Moved(new TopLoc_Location(trsf)));

                                var engravingConfig = isLine2 ? this.Line2TextEngravingConfig : this.Line1TextEngravingConfig;

                                // 应用填充样式
                                TopoDS_Shape filledShape = finalShape;
                                // Hatching is tried only when the label's config enables fill with
                                // a style other than None; a null hatch result keeps the plain
                                // outline.
                                if (engravingConfig != null && engravingConfig.IsFillEnabled && engravingConfig.Style != HatchStyle.None)
                                {
                                    // CreateHatchedShapeStructured comes through the static
                                    // HatchBuilder import; only the first element of its tuple is
                                    // used.
                                    var filledText = CreateHatchedShapeStructured(finalShape, engravingConfig).Item1;
                                    if (filledText != null)
                                    {
                                        filledShape = filledText;
                                    }
                                }

                                b.Add(isLine2 ? compoundText2 : compoundText1, filledShape);
                                if (isLine2) hasText2 = true;
                                else hasText1 = true;
                            }
                        }
                    }
                }

                TopoDS_Shape wrapSurface;
                // A non-null config whose ShapeSource is not Cylinder wraps onto its workpiece
                // shape, falling back to a cylinder if that is null; otherwise the wrap uses a
                // plain cylinder, even though the display body above uses the config's shape
                // whenever the config supplies one.
                if (currentRotaryConfig != null && currentRotaryConfig.ShapeSource != TELVIBEX.Core.Rotary.RotaryShapeSourceType.Cylinder)
                {
                    // 使用自定义工件形状
                    wrapSurface = currentRotaryConfig.GetWorkpieceVisualShape(radius, 100.0) ?? TELVIBEX.Core.Rotary.RotaryShapeHelper.MakeCylinderShape(radius, 100.0);
                }
                else
                {
                    // 默认使用虚拟圆柱体
                    wrapSurface = TELVIBEX.Core.Rotary.RotaryShapeHelper.MakeCylinderShape(radius, 100.0);
                }

                if (hasLine1)
                {
                    // A null wrap result skips creating this body, so a category can be missing
                    // without raising an error.
                    var wrappedCompound = ProjectionHelper.WrapOnShape(wrapSurface, compoundLine1, radius);
                    if (wrappedCompound != null)
                    {
                        var scaleBody = new RotaryScaleLine();
                        scaleBody.WrappedBRep = wrappedCompound;
                        // The body receives CreateDeepCopy of the current config, or a new default
                        // config when the property is null.
                        scaleBody.Engraving = this.Line1EngravingConfig?.CreateDeepCopy() ?? new EngravingConfig();

                        var bodyObj = Body.Create(scaleBody);
                        // ExecutePreviewPath matches these names by substring to choose fallback
                        // configs, so renaming them changes which parameters a body gets.
                        bodyObj.Name = "RotaryScale_Preview_Line1";
                        CoreContext.Current.Document.Add(bodyObj, true);
                        _generatedBodies.Add(bodyObj);

                        // 应用线宽样式
                        ApplyLineWidth(bodyObj, this.Line1Width);
                    }
                }
                if (hasLine2)
                {
                    var wrappedCompound = ProjectionHelper.WrapOnShape(wrapSurface, compoundLine2, radius);
                    if (wrappedCompound != null)
                    {
                        var scaleBody = new RotaryScaleLine();
                        scaleBody.WrappedBRep = wrappedCompound;
                        scaleBody.Engraving = this.Line2EngravingConfig?.CreateDeepCopy() ?? new EngravingConfig();

                        var bodyObj = Body.Create(scaleBody);
                        bodyObj.Name = "RotaryScale_Preview_Line2";
                        CoreContext.Current.Document.Add(bodyObj, true);
                        _generatedBodies.Add(bodyObj);

                        // Called after the body is added to the document, since ApplyLineWidth
                        // looks the body up among the workspace's visual objects.
                        ApplyLineWidth(bodyObj, this.Line2Width);
                    }
                }
                if (hasText1)
                {
                    var wrappedTexts = ProjectionHelper.WrapOnShape(wrapSurface, compoundText1, radius);
                    if (wrappedTexts != null)
                    {
                        var textBody = new RotaryScaleText();
                        textBody.Height = this.Line1TextHeight;
                        textBody.TextSpacing = this.Line1CharSpacing;

                        if (this.Line1SelectedFont != null)
                        {
                            // Font settings are recorded on the text body using the same extension
                            // rule as the per-label shapes.
                            if (System.IO.Path.GetExtension(this.Line1SelectedFont.FullPath).ToLower() == ".shx")
                            {
                                textBody.FontType = TextFontType.SingleLine_SHX;
                                textBody.CnFontPath = this.Line1SelectedFont.FullPath;
                            }
                            else
                            {
                                textBody.FontType = TextFontType.TrueType;
                                textBody.FontPath = this.Line1SelectedFont.FullPath;
                            }
                        }

                        textBody.Engraving = this.Line1TextEngravingConfig?.CreateDeepCopy() ?? new EngravingConfig();

                        textBody.WrappedBRep = wrappedTexts;
                        var bodyObj = Body.Create(textBody);
                        bodyObj.Name = "RotaryScale_Preview_TextLine1";
                        CoreContext.Current.Document.Add(bodyObj, true);
                        _generatedBodies.Add(bodyObj);
                    }
                }
                if (hasText2)
                {
                    var wrappedTexts = ProjectionHelper.WrapOnShape(wrapSurface, compoundText2, radius);
                    if (wrappedTexts != null)
                    {
                        var textBody = new RotaryScaleText();
                        textBody.Height = this.Line2TextHeight;
                        textBody.TextSpacing = this.Line2CharSpacing;

                        if (this.Line2SelectedFont != null)
                        {
                            if (System.IO.Path.GetExtension(this.Line2SelectedFont.FullPath).ToLower() == ".shx")
                            {
                                textBody.FontType = TextFontType.SingleLine_SHX;
                                textBody.CnFontPath = this.Line2SelectedFont.FullPath;
                            }
                            else
                            {
                                textBody.FontType = TextFontType.TrueType;
                                textBody.FontPath = this.Line2SelectedFont.FullPath;
                            }
                        }

                        textBody.Engraving = this.Line2TextEngravingConfig?.CreateDeepCopy() ?? new EngravingConfig();

                        textBody.WrappedBRep = wrappedTexts;
                        var bodyObj = Body.Create(textBody);
                        bodyObj.Name = "RotaryScale_Preview_TextLine2";
                        CoreContext.Current.Document.Add(bodyObj, true);
                        _generatedBodies.Add(bodyObj);
                    }
                }
            }
            finally
            {
                // Runs even when generation throws, so the bodies added so far are committed and
                // their ids saved for the next cleanup.
                CoreContext.Current.UndoHandler?.Commit();
                RotaryGeneratedBodyIds.Save(_GeneratedBodyIdsKey, _generatedBodies);
            }
        }

        /// <summary>
        /// Replaces the line styles of a body's AIS object with a solid line of the given width, in
        /// the body's layer colour or black when the body has no layer; nothing happens when no
        /// visual or AIS object is found.
        /// </summary>
        private void ApplyLineWidth(Body body, double width)
        {
            if (width <= 0) return;

            // Update to ensure Visual Shape is created
            var visual = InteractiveContext.Current.WorkspaceController.VisualObjects.Get(body) as VisualShape;
            if (visual != null)
            {
                visual.Update();
                var ais = visual.AisObject;
                if (ais != null)
                {
                    // A new drawer linked to the current attributes inherits every aspect not set
                    // here, so only the line styles change.
                    var atr = new TELVIBEX.Occt.Prs3d_Drawer();
                    atr.Link(ais.Attributes());
                    var color = (body.Layer?.Color ?? TELVIBEX.Common.Color.Black).ToQuantityColor();
                    // The same aspect goes to the line, wire, free and unfree boundary, and
                    // seen-line slots, so edges take this width whichever category the viewer
                    // assigns them.
                    var lineAspect = new TELVIBEX.Occt.Prs3d_LineAspect(color, TELVIBEX.Occt.Aspect_TypeOfLine.Solid, width);
                    atr.SetLineAspect(lineAspect);
                    atr.SetWireAspect(lineAspect);
                    atr.SetFreeBoundaryAspect(lineAspect);
                    atr.SetUnFreeBoundaryAspect(lineAspect);
                    atr.SetSeenLineAspect(lineAspect);

                    ais.SetAttributes(atr);
                    // 强制重绘以显示线宽
                    InteractiveContext.Current.WorkspaceController.AisContext.Redisplay(ais, false);
                }
            }
        }

        /// <summary>
        /// Changes only the display, not the body's geometry: transparency 0.6 and an RGB grey of
        /// 0.8; it does nothing if no visual or AIS object exists for the body.
        /// </summary>
        private void ApplyCylinderStyle(Body body)
        {
            var visual = InteractiveContext.Current.WorkspaceController.VisualObjects.Get(body) as VisualShape;
            if (visual != null)
            {
                visual.Update();
                var ais = visual.AisObject;
                if (ais != null)
                {
                    // 预览工件设置为半透明、浅灰色
                    ais.SetTransparency(0.6);

                        ais.SetColor(new Quantity_Color(0.8, 0.8, 0.8, Quantity_TypeOfColor.Quantity_TOC_RGB));

                    // 重绘使样式生效
                    InteractiveContext.Current.WorkspaceController.AisContext.Redisplay(ais, false);
                }
            }
        }

        #endregion 核心逻辑：生成

        #region 辅助方法

        #region 匹配字体工具

        private void LoadProjectFonts()
        {
            // Each folder name is tried in a source-tree form and a shorter form; both are
            // resolved upward from the application base directory, so either layout is found from
            // any directory beneath it.
            AvailableProjectFonts = ScanFonts(
                "Project Fonts",
                new[]{
            @"Source\TELVIBEX.Resources\Cn", @"Resources\Cn",
            @"Source\TELVIBEX.Resources\CnFonts", @"Resources\CnFonts",
            @"Source\TELVIBEX.Resources\EnFonts", @"Resources\EnFonts"
                },
                new[] { "*.ttf", "*.ttc", "*.otf", "*.shx" }
            );
        }

        /// <summary>
        /// Collects font files that match each pattern in each resolved folder, removes duplicates
        /// by lower-cased full path, then lists names that FontPackNaming reports as Chinese first
        /// and the rest by name.
        /// </summary>
        private List<TELVIBEX.Interaction.Editors.Shapes.FontDisplayItem> ScanFonts(string logPrefix, string[] searchPaths, string[] patterns)
        {
            var resultList = new List<TELVIBEX.Interaction.Editors.Shapes.FontDisplayItem>();
            var addedPaths = new HashSet<string>();

            
            foreach (var relativePath in searchPaths)
            {
                string dir = FindDirectoryUpwards(AppDomain.CurrentDomain.BaseDirectory, relativePath);
                // A folder name that resolves to nothing, or to a directory that no longer exists,
                // is skipped silently.
                if (string.IsNullOrEmpty(dir) || !System.IO.Directory.Exists(dir)) continue;

                foreach (var pattern in patterns)
                {
                    // A failure while listing one pattern only skips that pattern; the other
                    // patterns and folders are still scanned.
                    try
                    {
                        // GetFiles searches only the top level of dir, not its subfolders.
                        string[] files = System.IO.Directory.GetFiles(dir, pattern);
                        foreach (var file in files)
                        {
                            // Lower-casing makes the duplicate check case-insensitive, so a file
                            // reached through two patterns or two resolved folders is listed once.
                            string fileLower = file.ToLower();
                            if (!addedPaths.Contains(fileLower))
                            {
                                // 解析字体的显示名称
                                string displayName = TELVIBEX.Interaction.Utilities.FontPackNaming.ResolveDisplayName(file);

                                resultList.Add(new TELVIBEX.Interaction.Editors.Shapes.FontDisplayItem
                                {
                                    Name = displayName,
                                    FullPath = file
                                });
                                addedPaths.Add(fileLower);
                            }
                        }
                    }
                    catch (Exception) { }
                }
            }

            // Chinese names get key 0 and sort before the rest with key 1; within each key, names
            // are ordered ignoring case under the current culture.
            resultList = resultList.OrderBy(f => !TELVIBEX.Interaction.Utilities.FontPackNaming.HasChineseName(f.Name) ? 1 : 0).ThenBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase).ToList();

            // An empty result becomes a single placeholder item with an empty FullPath, so callers
            // always get at least one item.
            if (resultList.Count == 0)
            {
                resultList.Add(new TELVIBEX.Interaction.Editors.Shapes.FontDisplayItem { Name = TELVIBEX.Resources.Localization.Tr.T("Rotary_FontNotFound"), FullPath = "" });
            }

            return resultList;
        }

        /// <summary>
        /// Tries startPath joined with targetRelativePath, then each parent in turn, and returns
        /// the first combination that exists. Example: from bin\Debug with Resources\Cn it checks
        /// bin\Debug\Resources\Cn, then bin\Resources\Cn, and so on up to the root, returning null
        /// if none exists.
        /// </summary>
        public string FindDirectoryUpwards(string startPath, string targetRelativePath)
        {
            var currentDir = new DirectoryInfo(startPath);
            while (currentDir != null)
            {
                string checkPath = Path.Combine(currentDir.FullName, targetRelativePath);
                if (System.IO.Directory.Exists(checkPath))
                {
                    return checkPath;
                }
                currentDir = currentDir.Parent;
            }
            return null;
        }

        #endregion 匹配字体工具
        #endregion 辅助方法

        /// <summary>
        /// Opens the engraving parameter dialog modally over the main window and returns when it
        /// closes; the dialog receives the config object held by the view-model property itself.
        /// </summary>
        private void ShowEngravingParamsDialog(EngravingConfig config, RotaryEngravingMode mode, string title)
        {
            var window = new RotaryEngravingParamsDialog(config, mode, title)
            {
                Owner = System.Windows.Application.Current.MainWindow
            };
            window.ShowDialog();
        }
    }
}
