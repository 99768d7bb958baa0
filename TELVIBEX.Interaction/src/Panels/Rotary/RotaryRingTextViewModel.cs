/*
 * Lays a line of text around a rotary workpiece and previews it: the panel holds text, font, angle
 * and spacing settings, builds each character as a flat outline, wraps the compound onto a
 * cylinder or the configured workpiece shape, and keeps two named preview bodies in the document
 * current. UpdatePreview creates or refreshes those bodies and records the cylinder length it
 * used. ExecutePreviewPath calls it, turns the wrapped text body into laser tracks, orders them by
 * angle around the axis with the static helpers, and opens a preview window. DraftText mirrors the
 * text and style settings, while TextEngravingConfig supplies hatch and engraving parameters for
 * the wrapped result.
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
using TELVIBEX.Interaction;
using TELVIBEX.Interaction.Editors.Shapes;
using TELVIBEX.Interaction.Editors.Shapes.Primitives;
using TELVIBEX.Interaction.Visual;
using TELVIBEX.Occt;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Panels.Rotary
{
    /// <summary>
    /// The constructor attaches each instance to the static AutoTextConfig.ConfigChanged event, so
    /// a config edited anywhere refreshes this panel's text when it is the one selected here.
    /// </summary>
    public sealed class RotaryRingTextViewModel : BaseObject
    {
        // ─── 端面文字雕刻参数（独立） ────────────
        private EngravingConfig _textEngravingConfig;
        /// <summary>
        /// DraftConfig is attached to DraftText and to every per-character Text built for the flat
        /// outline; it is kept apart from TextEngravingConfig, which drives hatching and the
        /// wrapped preview body.
        /// </summary>
        public EngravingConfig DraftConfig { get; }
        /// <summary>
        /// Only replacing the instance raises a notification here; changes made inside the existing
        /// object are read the next time UpdatePreview or ExecutePreviewPath runs.
        /// </summary>
        public EngravingConfig TextEngravingConfig
        {
            get => _textEngravingConfig;
            set
            {
                if (!ReferenceEquals(_textEngravingConfig, value))
                {
                    _textEngravingConfig = value;
                    RaisePropertyChanged(nameof(TextEngravingConfig));
                }
            }
        }

        /// <summary>
        /// Hands the current TextEngravingConfig instance to the modal dialog, so whatever the
        /// dialog changes in that object is seen by the next preview.
        /// </summary>
        public ICommand TextEngravingCommand { get; private set; }

        public ArcText DraftText { get; }
        /// <summary>
        /// Bold is offered only for outline fonts; ApplySelectedFontToDraftText sets FontType, and
        /// the SelectedFont setter raises this property after that switch.
        /// </summary>
        public bool IsBoldAvailable => DraftText.FontType == TextFontType.DoubleLine_TTF;

        private List<FontDisplayItem> _availableProjectFonts;
        public List<FontDisplayItem> AvailableProjectFonts 
        {
            get => _availableProjectFonts;
            // Filled by LoadProjectFonts in the constructor; the comparison is by reference, so
            // only a new list instance raises a notification.
            set { if (_availableProjectFonts != value) { _availableProjectFonts = value; RaisePropertyChanged(nameof(AvailableProjectFonts)); } }
        }
        private string _textContent;
        /// <summary>
        /// Each change is pushed into DraftText and also re-announces EffectiveTextContent, because
        /// that property returns this text whenever auto text is off.
        /// </summary>
        public string TextContent
        {
            get => _textContent;
            set
            {
                if (_textContent != value)
                {
                    _textContent = value;
                    RaisePropertyChanged(nameof(TextContent));
                    RaisePropertyChanged(nameof(EffectiveTextContent));
                    DraftText.TextContent = value;
                }
            }
        }

        /// <summary>
        /// Holds the typed text while auto text is on so that turning it off can restore it; it is
        /// null whenever no backup is pending.
        /// </summary>
        private string _manualTextBackup;
        private bool _isApplyingAutoText;

        /// <summary>
        /// The flag itself lives on DraftText; this wrapper adds the text swap. Example: with
        /// TextContent "ABC", enabling stores "ABC" and replaces TextContent with the evaluated
        /// auto text; disabling writes "ABC" back. If no backup was stored, disabling leaves the
        /// evaluated text in TextContent.
        /// </summary>
        public bool AutoTextEnabled
        {
            get => DraftText.AutoTextEnabled;
            set
            {
                if (DraftText.AutoTextEnabled != value)
                {
                    DraftText.AutoTextEnabled = value;
                    RaisePropertyChanged(nameof(AutoTextEnabled));
                    RaisePropertyChanged(nameof(IsManualTextEnabled));
                    RaisePropertyChanged(nameof(EffectiveTextContent));

                    if (value)
                    {
                        _manualTextBackup = TextContent;
                        ApplyAutoTextContent();
                    }
                    else
                    {
                        if (_manualTextBackup != null)
                        {
                            _isApplyingAutoText = true;
                            TextContent = _manualTextBackup;
                            _isApplyingAutoText = false;
                        }
                        _manualTextBackup = null;
                    }
                }
            }
        }

        /// <summary>
        /// Exposes the collection owned by AutoTextDialog, so every panel lists the same auto text
        /// configs.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<AutoTextConfig> AutoTextConfigs => 
            TELVIBEX.Interaction.Dialogs.AutoTextDialog.GlobalConfigs;

        /// <summary>
        /// Choosing another config re-evaluates the text at once only while auto text is on;
        /// otherwise the choice is just stored on DraftText and used when auto text is next
        /// enabled.
        /// </summary>
        public AutoTextConfig AutoText
        {
            get => DraftText.AutoText;
            set
            {
                if (DraftText.AutoText != value)
                {
                    DraftText.AutoText = value;
                    RaisePropertyChanged(nameof(AutoText));
                    RaisePropertyChanged(nameof(EffectiveTextContent));

                    if (AutoTextEnabled)
                    {
                        ApplyAutoTextContent();
                    }
                }
            }
        }
        
        public bool IsManualTextEnabled => !AutoTextEnabled;
        
        /// <summary>
        /// Evaluated anew on each read from DraftText's effective configs;
        /// BuildUnwrappedTextCompound reads this rather than TextContent, so the flat outline
        /// follows whichever source is active.
        /// </summary>
        public string EffectiveTextContent => AutoTextEnabled ? AutoTextEngine.EvaluateMany(DraftText?.GetEffectiveAutoTextConfigs()) : TextContent;

        /// <summary>
        /// Copies the evaluated auto text into TextContent so the text box and DraftText show what
        /// will be engraved; returns without change while auto text is off.
        /// </summary>
        public void ApplyAutoTextContent()
        {
            if (!AutoTextEnabled) return;
            string autoContent = AutoTextEngine.EvaluateMany(DraftText?.GetEffectiveAutoTextConfigs());
            _isApplyingAutoText = true;
            TextContent = autoContent;
            _isApplyingAutoText = false;
        }

        /// <summary>
        /// Reacts only when the changed object is the very instance selected as AutoText (reference
        /// equality, not value) and auto text is on; changes to any other config are ignored.
        /// </summary>
        internal void OnAutoTextConfigChanged(object sender, TELVIBEX.Core.Shapes.AutoTextConfig changedConfig)
        {
            if (ReferenceEquals(AutoText, changedConfig) && AutoTextEnabled)
            {
                ApplyAutoTextContent();
                RaisePropertyChanged(nameof(EffectiveTextContent));
            }
        }

        /// <summary>
        /// Holds a single localized entry, and SelectedAutoTextComponent starts on the same string.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<string> AutoTextComponents { get; } = new System.Collections.ObjectModel.ObservableCollection<string>
        {
            Tr.T("AutoText_CurrentDateTime")
        };

        private string _selectedAutoTextComponent = Tr.T("AutoText_CurrentDateTime");

        public string SelectedAutoTextComponent
        {
            get => _selectedAutoTextComponent;
            set
            {
                if (_selectedAutoTextComponent != value)
                {
                    _selectedAutoTextComponent = value;
                    RaisePropertyChanged(nameof(SelectedAutoTextComponent));
                }
            }
        }

        /// <summary>
        /// CharAngleDeg, CharSpacingDeg, WorkDiameterMm, StartAngle and CenterOffset are not pushed
        /// into DraftText; they are read only when BuildUnwrappedTextCompound, UpdatePreview or
        /// ExecutePreviewPath run.
        /// </summary>
        private double _charAngleDeg;
        public double CharAngleDeg
        {
            get => _charAngleDeg;
            set { if (_charAngleDeg != value) { _charAngleDeg = value; RaisePropertyChanged(nameof(CharAngleDeg)); } }
        }

        /// <summary>
        /// Gap between characters as an angle; at radius 10 mm the default 1° becomes 1 × π/180 ×
        /// 10 ≈ 0.175 mm of arc between glyph boxes.
        /// </summary>
        private double _charSpacingDeg = 1.0;
        public double CharSpacingDeg
        {
            get => _charSpacingDeg;
            set { if (_charSpacingDeg != value) { _charSpacingDeg = value; RaisePropertyChanged(nameof(CharSpacingDeg)); } }
        }

        /// <summary>
        /// Unlike the angle settings, the height is also copied into DraftText, and each
        /// per-character Text reads it directly.
        /// </summary>
        private double _textHeightMm = 3.0;
        public double TextHeightMm
        {
            get => _textHeightMm;
            set
            {
                if (_textHeightMm != value)
                {
                    _textHeightMm = value;
                    RaisePropertyChanged(nameof(TextHeightMm));
                    DraftText.Height = value;
                }
            }
        }
        
        /// <summary>
        /// The constructor replaces this initializer with the rotary config's WorkDiameter, or 200
        /// when no settings load; UpdatePreview halves it for the radius and floors that radius at
        /// 0.001.
        /// </summary>
        private double _workDiameterMm = 20.0;
        public double WorkDiameterMm
        {
            get => _workDiameterMm;
            set { if (_workDiameterMm != value) { _workDiameterMm = value; RaisePropertyChanged(nameof(WorkDiameterMm)); } }
        }

        private double _startAngle;
        public double StartAngle
        {
            get => _startAngle;
            // StartAngle and CenterOffset drop changes of 1e-6 or less without raising a
            // notification.
            set { if (Math.Abs(_startAngle - value) > 1e-6) { _startAngle = value; RaisePropertyChanged(nameof(StartAngle)); } }
        }

        private double _centerOffset;
        public double CenterOffset
        {
            get => _centerOffset;
            set { if (Math.Abs(_centerOffset - value) > 1e-6) { _centerOffset = value; RaisePropertyChanged(nameof(CenterOffset)); } }
        }

        /// <summary>
        /// Setting either mode to true clears the other, but setting one to false does not set the
        /// other, so both can be false; the layout and wrap code test only IsInnerMode, so that
        /// state behaves like outer mode.
        /// </summary>
        private bool _isOuterMode = true;
        public bool IsOuterMode
        {
            get => _isOuterMode;
            set { if (_isOuterMode != value) { _isOuterMode = value; if (value) IsInnerMode = false; RaisePropertyChanged(nameof(IsOuterMode)); } }
        }

        private bool _isInnerMode;
        public bool IsInnerMode
        {
            get => _isInnerMode;
            set { if (_isInnerMode != value) { _isInnerMode = value; if (value) IsOuterMode = false; RaisePropertyChanged(nameof(IsInnerMode)); } }
        }


        private FontDisplayItem _selectedFont;
        /// <summary>
        /// Applying the font changes DraftText.FontType, which is why IsBoldAvailable is raised
        /// only after ApplySelectedFontToDraftText has run.
        /// </summary>
        public FontDisplayItem SelectedFont
        {
            get => _selectedFont;
            set
            {
                if (_selectedFont != value)
                {
                    _selectedFont = value;
                    RaisePropertyChanged(nameof(SelectedFont));
                    ApplySelectedFontToDraftText();
                    RaisePropertyChanged(nameof(IsBoldAvailable)); // 文字类型或字体被换时，重绑加粗选择钮的可用性
                }
            }
        }
        
        private bool _isBold;
        public bool IsBold
        {
            get => _isBold;
            // IsBold and IsItalic are written straight into DraftText, where
            // BuildUnwrappedTextCompound reads them for outline glyphs; SHX glyphs ignore both.
            set { if (_isBold != value) { _isBold = value; DraftText.IsBold = value; RaisePropertyChanged(nameof(IsBold)); } }
        }

        private bool _isItalic;
        public bool IsItalic
        {
            get => _isItalic;
            set { if (_isItalic != value) { _isItalic = value; DraftText.IsItalic = value; RaisePropertyChanged(nameof(IsItalic)); } }
        }

        /// <summary>
        /// _previewBodies keeps the two preview bodies between calls; _lastWrapCylLen keeps the
        /// cylinder length from the last UpdatePreview so the path preview uses the same workpiece
        /// length.
        /// </summary>
        private readonly List<Body> _previewBodies = new List<Body>();
        private double _lastWrapCylLen = 100.0;

        public RotaryRingTextViewModel()
        {
            DraftConfig = new EngravingConfig();
            _textEngravingConfig = new EngravingConfig();
            DraftText = new ArcText();
            _textContent = "Sample123";

            // Set default work diameter from global config
            var config = CoreContext.Current?.LoadLocalSettings<TELVIBEX.Core.Rotary.RotaryConfig>("RotaryConfig");
            // Without a context or saved RotaryConfig settings the fallback is 200, not the
            // field's initial 20.
            WorkDiameterMm = config?.WorkDiameter ?? 200.0;
            
            DraftText.TextContent = _textContent;
            DraftText.Height = _textHeightMm;
            // DraftText and the per-character Text objects share DraftConfig, separate from
            // TextEngravingConfig that the dialog receives.
            DraftText.Engraving = DraftConfig; // 内部文字绘制节点绑定独立的文字配置

            // 订阅全局自动文本配置变化
            TELVIBEX.Core.Shapes.AutoTextConfig.ConfigChanged += OnAutoTextConfigChanged;

            PreviewPathCommand = new RelayCommand(ExecutePreviewPath);

            TextEngravingCommand = new RelayCommand(() => ShowEngravingParamsDialog(
                TextEngravingConfig,
                RotaryEngravingMode.Text,
                Tr.T("Rotary_TextEngravingParams")));

            // Fonts must be loaded before a default is picked: the first font whose display name
            // contains "Arial" wins, else the first in the sorted list, and assigning SelectedFont
            // also configures DraftText.
            LoadProjectFonts();
            if (AvailableProjectFonts != null && AvailableProjectFonts.Any())
            {
                var defaultFont = AvailableProjectFonts.FirstOrDefault(f => f.Name.Contains("Arial")) ?? AvailableProjectFonts.First();
                SelectedFont = defaultFont;
            }
        }

        private bool _isBusy;
        /// <summary>
        /// Set by ExecutePreviewPath for one run and checked there so that a second call during a
        /// run returns at once.
        /// </summary>
        public bool IsBusy
        {
            get => _isBusy;
            set { if (_isBusy != value) { _isBusy = value; RaisePropertyChanged(nameof(IsBusy)); } }
        }

        private string _statusMessage;
        public string StatusMessage
        {
            get => _statusMessage;
            set { if (_statusMessage != value) { _statusMessage = value; RaisePropertyChanged(nameof(StatusMessage)); } }
        }

        public ICommand PreviewPathCommand { get; private set; }

        /// <summary>
        /// Shows the dialog modally over the main window; the call returns only after it closes,
        /// and nothing is read back from it here.
        /// </summary>
        private void ShowEngravingParamsDialog(EngravingConfig config, RotaryEngravingMode mode, string title)
        {
            new RotaryEngravingParamsDialog(config, mode, title)
            {
                Owner = Application.Current.MainWindow
            }.ShowDialog();
        }

        /// <summary>
        /// Runs on the caller's thread in stages: refresh the preview bodies, convert the wrapped
        /// text body to tracks, reorder them around the axis, attach engraving settings, then show
        /// the rotary preview. Each stage writes StatusMessage first; any exception is reported
        /// through the failure text, and IsBusy is reset in every case.
        /// </summary>
        private void ExecutePreviewPath()
        {
            if (IsBusy) return;

            try
            {
                IsBusy = true;
                StatusMessage = Tr.T("Rotary_StatusGeneratingPreview");

                // allowCreate is true here, so missing preview bodies are created before the text
                // body is looked up by name.
                UpdatePreview(_previewBodies, true);
                
                var textBody = _previewBodies.FirstOrDefault(b => b.Name == "RotaryRingText_Preview_Text");
                if (textBody == null)
                {
                    StatusMessage = Tr.T("Rotary_StatusNoContent");
                    return;
                }

                StatusMessage = Tr.T("Rotary_StatusConvertingPath");
                
                var converter = new SketchConverter();
                var tracks = converter.ConvertBodyToTracks(textBody);
                
                if (tracks == null || tracks.Count == 0)
                {
                    StatusMessage = Tr.T("Rotary_StatusNoContent");
                    return;
                }

                StatusMessage = Tr.T("Rotary_StatusOptimizingPath");
                // Ordering happens before engraving settings are attached, so ApplyEngravingConfig
                // works on the final sequence.
                tracks = OptimizeRotaryTracks(tracks);

                StatusMessage = Tr.T("Rotary_StatusApplyingEngraving");
                // 应用文字对象绑定的雕刻参数
                var previewCfg = (textBody.Shape as TELVIBEX.Core.Shapes.IEngravable)?.Engraving ?? TextEngravingConfig;
                TELVIBEX.Interaction.Editors.Shapes.Primitives.LaserPreviewHelper.ApplyEngravingConfig(tracks, previewCfg);

                // Rotary-specific preview
                var rotaryCfg = CoreContext.Current?.LoadLocalSettings<RotaryConfig>("RotaryConfig");
                // Taken from the UpdatePreview call above, keeping the preview workpiece the same
                // length as the body in the document.
                var cylinderLen = _lastWrapCylLen;
                
                var result = TELVIBEX.Interaction.Editors.Shapes.Primitives.LaserPreviewHelper.BuildRotaryPreviewDtos(tracks,
                    rotaryCfg, WorkDiameterMm / 2.0, cylinderLen, 0);
                
                // The wireframe uses the configured workpiece shape when the settings provide one,
                // else a plain cylinder of the same radius and length.
                result.ShapeWireframe = TELVIBEX.Interaction.Editors.Shapes.Primitives.LaserPreviewHelper.ExtractShapeWireframe(
                    rotaryCfg?.GetWorkpieceVisualShape(WorkDiameterMm / 2.0, cylinderLen) ?? RotaryShapeHelper.MakeCylinderShape(WorkDiameterMm / 2.0, cylinderLen));

                TELVIBEX.Interaction.Editors.Shapes.Primitives.LaserPreviewHelper.ShowPreviewWindow(result);
                StatusMessage = string.Format(Tr.T("Rotary_StatusPreviewOpenedTracks"), tracks.Count);
            }
            catch (Exception ex)
            {
                StatusMessage = string.Format(Tr.T("Rotary_StatusPreviewFailed"), ex.Message);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// 旋转轴路径排序：
        /// 1. 统一各路径方向（从左到右）并计算中心角度
        /// 2. 以最大的周向角度间隙的中线作为切割线
        /// 3. 按相对切割线的归一化角度排序
        /// 4. 角度相近（0.002 rad 内）的路径归为同一切片，切片内按最小 X 从小到大排序
        /// </summary>
        private List<LaserTrack> OptimizeRotaryTracks(List<LaserTrack> tracks)
        {
            // Zero or one track is returned as is, without being reoriented.
            if (tracks.Count <= 1) return tracks;
            var optimized = new List<LaserTrack>(tracks.Count);

            // 统一路径方向
            foreach (var t in tracks)
            {
                // Orientation changes the caller's tracks in place, so the same LaserTrack objects
                // come back with their Points reversed or replaced.
                OrientTrackLeftToRight(t);
            }

            // 1. 计算每条路径的中心角度
            var segments = tracks.Select(t => {
                // Each track gets its angle around the rotary axis from its Y and Z coordinates
                // plus its X extent; only DispMinX is used for ordering later.
                double angle = GetTrackAngle(t);
                double dispMinX = t.Points.Min(p => p.X);
                double dispMaxX = t.Points.Max(p => p.X);
                return (Track: t, Angle: angle, DispMinX: dispMinX, DispMaxX: dispMaxX);
            }).ToList();

            // 2. 自动寻找最大的周向空隙（Gap）作为切割线
            double cutAngle = 0;
            if (segments.Count > 1)
            {
                // Angles are sorted and the wrap-around gap from the last back to the first plus
                // 2π is included. Example: 0.1, 0.5 and 3.0 rad give gaps 0.4, 2.5 and 3.383; the
                // last wins, so the cut is 3.0 + 1.692 = 4.692, normalized to −1.592, and tracks
                // then run 0.1, 0.5, 3.0. On ties the first gap found is kept.
                var angles = segments.Select(m => m.Angle).OrderBy(a => a).ToList();
                double maxGap = -1;
                for (int i = 0; i < angles.Count; i++)
                {
                    double a1 = angles[i];
                    double a2 = (i + 1 < angles.Count) ? angles[i + 1] : angles[0] + Math.PI * 2.0;
                    double gap = a2 - a1;
                    if (gap > maxGap)
                    {
                        maxGap = gap;
                        cutAngle = a1 + gap * 0.5; // 切割线为最大间隙的中线
                    }
                }
                // 将 cutAngle 标准化到 (-PI, PI]
                while (cutAngle > Math.PI) cutAngle -= Math.PI * 2.0;
                while (cutAngle <= -Math.PI) cutAngle += Math.PI * 2.0;
            }
            
            // 3. 计算每个路径相对于切割线的归一化角度，然后排序
            var normalized = segments.Select(m => (
                m.Track,
                NormAngle: NormalizeAngleDifference(m.Angle, cutAngle),
                m.DispMinX,
                m.DispMaxX
            )).OrderBy(m => m.NormAngle).ToList();
            

            // 4. 将相同角度（±0.002 rad）的路径分组为切片（Slices）
            var slices = new List<List<(LaserTrack Track, double NormAngle, double DispMinX, double DispMaxX)>>();
            // A track joins a slice while its normalized angle is within 0.002 rad of the slice's
            // first track, not of the previous one, so a run of tiny steps starts a new slice once
            // it drifts 0.002 past that first angle.
            if (normalized.Count > 0)
            {
                var currentSlice = new List<(LaserTrack Track, double NormAngle, double DispMinX, double DispMaxX)> { normalized[0] };
                for (int i = 1; i < normalized.Count; i++)
                {
                    if (Math.Abs(normalized[i].NormAngle - currentSlice[0].NormAngle) <= 0.002)
                    {
                        currentSlice.Add(normalized[i]);
                    }
                    else
                    {
                        slices.Add(currentSlice);
                        currentSlice = new List<(LaserTrack Track, double NormAngle, double DispMinX, double DispMaxX)> { normalized[i] };
                    }
                }
                slices.Add(currentSlice);
            }

            // 切片内按最小 X 从小到大排序
            foreach (var slice in slices)
            {
                // Within a slice tracks go by leftmost X, ascending; slices keep their
                // ascending-angle order, so the output visits angles in one direction starting
                // just after the cut.
                slice.Sort((a, b) => a.DispMinX.CompareTo(b.DispMinX));

                foreach (var item in slice)
                {
                    var track = item.Track;
                    optimized.Add(track);
                }
            }
            
            return optimized;
        }

        /// <summary>
        /// Picks the text mode from the file extension alone, case-insensitive: .shx becomes a
        /// single-line font set on both CnFontPath and EnFontPath with DraftText.IsBold cleared
        /// (the IsBold property keeps its value); any other extension, including none, is set as an
        /// outline font path.
        /// </summary>
        private void ApplySelectedFontToDraftText()
        {
            if (SelectedFont == null) return;
            string ext = System.IO.Path.GetExtension(SelectedFont.FullPath)?.ToLowerInvariant();

            // SHX 格式：视为字库
            if (ext == ".shx")
            {
                DraftText.FontType = TextFontType.SingleLine_SHX;
                DraftText.CnFontPath = SelectedFont.FullPath;
                DraftText.EnFontPath = SelectedFont.FullPath;
                DraftText.IsBold = false;
                return;
            }

            // TTF/TTC/OTF 是系统字体
            DraftText.FontType = TextFontType.DoubleLine_TTF;
            DraftText.FontPath = SelectedFont.FullPath;
            // 不在此重置样式标记，交给 DraftText.IsBold / IsItalic 的显式赋值
        }

        /// <summary>
        /// Each relative folder is resolved separately by walking up from the application base
        /// directory, and every folder found is scanned for the four extensions.
        /// </summary>
        private void LoadProjectFonts()
        {
            AvailableProjectFonts = ScanFonts("Project Fonts", new[] { "Source\\TELVIBEX.Resources\\Cn", "Resources\\Cn", "Source\\TELVIBEX.Resources\\CnFonts", "Resources\\CnFonts", "Source\\TELVIBEX.Resources\\EnFonts", "Resources\\EnFonts" }, new[] { "*.ttf", "*.ttc", "*.otf", "*.shx" });
        }

        /// <summary>
        /// Collects matching files from each resolved folder, counting a path only once (compared
        /// lower-cased), then puts names flagged by HasChineseName first and orders the rest by
        /// current-culture, case-insensitive name.
        /// </summary>
        private List<FontDisplayItem> ScanFonts(string logPrefix, string[] searchPaths, string[] patterns)
        {
            var allFiles = new List<FontDisplayItem>();
            var seenPaths = new HashSet<string>();

            foreach (var relativePath in searchPaths)
            {
                var targetDir = FindDirectoryUpwards(AppDomain.CurrentDomain.BaseDirectory, relativePath);

                if (!string.IsNullOrEmpty(targetDir) && Directory.Exists(targetDir))
                {
                    foreach (var pattern in patterns)
                    {
                        try
                        {
                            // If listing fails for one pattern, that pattern is skipped in that
                            // folder and the scan continues with the next.
                            var files = Directory.GetFiles(targetDir, pattern);
                            foreach (var file in files)
                            {
                                string norm = file.ToLower();
                                if (!seenPaths.Contains(norm))
                                {
                                    allFiles.Add(new FontDisplayItem
                                    {
                                        Name = TELVIBEX.Interaction.Utilities.FontPackNaming.ResolveDisplayName(file),
                                        FullPath = file
                                    });
                                    seenPaths.Add(norm);
                                }
                            }
                        }
                        catch (Exception) { }
                    }
                }
            }

            // 中文名优先，其余按名称排序
            var sorted = allFiles
                .OrderBy(f => TELVIBEX.Interaction.Utilities.FontPackNaming.HasChineseName(f.Name) ? 0 : 1)
                .ThenBy(f => f.Name, System.StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            if (sorted.Count == 0)
            {
                // An empty result gets one placeholder entry with an empty path, so the list is
                // never empty and the constructor selects it; its empty extension sends it down
                // the outline-font branch.
                sorted.Add(new FontDisplayItem { Name = Tr.T("Rotary_NoFontFound"), FullPath = "" });
            }

            return sorted;
        }
        
        /// <summary>
        /// Tries startPath, then each parent in turn, returning the first folder where the relative
        /// path exists, and null once the root has been checked.
        /// </summary>
        private string FindDirectoryUpwards(string startPath, string targetRelativePath)
        {
            var dir = new DirectoryInfo(startPath);
            while (dir != null)
            {
                var potentialPath = Path.Combine(dir.FullName, targetRelativePath);
                if (Directory.Exists(potentialPath)) return potentialPath;
                dir = dir.Parent;
            }
            return null;
        }

        /// <summary>
        /// With allowCreate false this only refreshes and returns unless both named bodies are
        /// already known; with true, missing or wrong-typed bodies are created. The finally block
        /// commits the undo handler, so every exit after the document check commits, early returns
        /// included.
        /// </summary>
        public void UpdatePreview(List<Body> generatedBodies, bool allowCreate)
        {
            if (CoreContext.Current?.Document == null) return;
            try
            {
                if (!allowCreate)
                {
                    var preCyl = generatedBodies.FirstOrDefault(b => b.Name == "RotaryRingText_Preview_Cylinder");
                    var preTxt = generatedBodies.FirstOrDefault(b => b.Name == "RotaryRingText_Preview_Text");
                    if (preCyl == null || preTxt == null) return;
                }
                // An empty list is refilled from the document by the RotaryRingText_Preview name
                // prefix, so a fresh list picks up bodies already there instead of adding a second
                // pair.
                if (generatedBodies.Count == 0)
                {
                    if (CoreContext.Current?.Document != null)
                    {
                        foreach (var b in CoreContext.Current.Document)
                        {
                            if (b is Body body && body.Name != null && body.Name.StartsWith("RotaryRingText_Preview"))
                                generatedBodies.Add(body);
                        }
                    }
                }

                var currentCylinder = generatedBodies.FirstOrDefault(b => b.Name == "RotaryRingText_Preview_Cylinder");
                var currentText = generatedBodies.FirstOrDefault(b => b.Name == "RotaryRingText_Preview_Text");

                if (!allowCreate)
                {
                    if (currentCylinder == null || currentText == null) return;
                }

                // A body with the expected name but the wrong shape type is deleted and forgotten
                // so it can be rebuilt below; with allowCreate false the later null check then
                // returns without rebuilding.
                if (currentCylinder != null && !(currentCylinder.Shape is TELVIBEX.Core.Shapes.Solid))
                {
                    CoreContext.Current.Document.SafeDelete(new[] { currentCylinder });
                    generatedBodies.Remove(currentCylinder);
                    currentCylinder = null;
                }

                // After this block currentText is either null or holds a RotaryScaleText, which
                // the update branch below relies on when it writes to txtShape.
                var txtShape = currentText?.Shape as RotaryScaleText;
                if (currentText != null && txtShape == null)
                {
                    CoreContext.Current.Document.SafeDelete(new[] { currentText });
                    generatedBodies.Remove(currentText);
                    currentText = null;
                }

                double radius = Math.Max(WorkDiameterMm / 2.0, 0.001);
                double yOffset = CenterOffset;
                
                // Compute unrolled text compound shape in absolute units
                double maxX;
                // A null compound, returned only for empty effective text or no selected font,
                // ends the update before any geometry is rebuilt.
                var flatText = BuildUnwrappedTextCompound(radius, yOffset, out maxX);
                if (flatText == null) return;

                // maxX holds yOffset plus the tallest glyph height, so this is that height plus 2
                // mm, never under 30. Example: CenterOffset 5 and 3 mm glyphs give 5 + 3 − 5 + 2 =
                // 5, raised to 30. The value is kept for ExecutePreviewPath.
                double contentWidth = Math.Max(maxX - yOffset + 2.0, 30.0);
                _lastWrapCylLen = contentWidth;

                var rotCfg = TELVIBEX.Core.CoreContext.Current?.LoadLocalSettings<TELVIBEX.Core.Rotary.RotaryConfig>("RotaryConfig");

                // 圆柱长度直接基于文本内容计算
                TopoDS_Shape cyl = rotCfg?.GetWorkpieceVisualShape(radius, contentWidth) 
                                   ?? TELVIBEX.Core.Rotary.RotaryShapeHelper.MakeCylinderShape(radius, contentWidth);

                // 1. Cylinder preview (semi-transparent gray)
                if (currentCylinder == null)
                {
                    // Creation happens only with allowCreate; the body goes into the document and
                    // into generatedBodies so later calls update it rather than add another.
                    if (!allowCreate) return;
                    currentCylinder = Body.Create(Solid.Create(cyl));
                    currentCylinder.Name = "RotaryRingText_Preview_Cylinder";
                    CoreContext.Current.Document.Add(currentCylinder, true);
                    generatedBodies.Add(currentCylinder);
                }
                else
                {
                    // Solid 基元：直接更新几何，保持 ID 不变
                    if (currentCylinder.Shape is TELVIBEX.Core.Shapes.Solid solid)
                    {
                        // Updating the Solid in place keeps the same body, so a refresh needs no
                        // delete and re-add.
                        solid.UpdateShape(cyl);
                        currentCylinder.RaiseVisualChanged();
                    }
                }
                // Position and rotation are reset on every update, so the cylinder sits at the
                // origin unrotated whatever it was moved to.
                currentCylinder.Position = new Pnt(0, 0, 0);
                currentCylinder.Rotation = Quaternion.Identity;

                // Update cylinder style (gray translucent)
                ApplyCylinderStyle(currentCylinder);

                // The text is wrapped onto the configured workpiece shape only when the settings
                // name a source other than Cylinder; otherwise, and when no settings load, a plain
                // cylinder of the same radius and length is used.
                TopoDS_Shape actualProjectionSource;
                if (rotCfg != null && rotCfg.ShapeSource != TELVIBEX.Core.Rotary.RotaryShapeSourceType.Cylinder)
                {
                    actualProjectionSource = rotCfg.GetWorkpieceVisualShape(radius, contentWidth) 
                                             ?? TELVIBEX.Core.Rotary.RotaryShapeHelper.MakeCylinderShape(radius, contentWidth);
                }
                else
                {
                    actualProjectionSource = TELVIBEX.Core.Rotary.RotaryShapeHelper.MakeCylinderShape(radius, contentWidth);
                }

                // 2. Text wrap computation
                var wrappedText = TELVIBEX.Core.Auxiliary.ProjectionHelper.WrapOnShape(actualProjectionSource, flatText, IsInnerMode, radius);
                if (wrappedText != null)
                {
                    if (currentText == null)
                    {
                        if (!allowCreate) return;
                        // Text preview: create a transient Body directly.
                        txtShape = new RotaryScaleText
                        {
                            WrappedBRep = wrappedText,
                            Engraving = TextEngravingConfig?.CreateDeepCopy() ?? new EngravingConfig()
                        };
                        // The new shape gets TextEngravingConfig.CreateDeepCopy() rather than the
                        // shared instance, or a default config when none is set; the update branch
                        // does the same.
                        currentText = Body.Create(txtShape);
                        currentText.Name = "RotaryRingText_Preview_Text";
                        CoreContext.Current.Document.Add(currentText, true);
                        generatedBodies.Add(currentText);
                    }
                    else
                    {
                        txtShape.WrappedBRep = wrappedText;
                        txtShape.Engraving = TextEngravingConfig?.CreateDeepCopy() ?? new EngravingConfig();
                        // Invalidate and RaiseVisualChanged are called after both properties are
                        // set, so the refresh sees the new BRep and settings together.
                        txtShape.Invalidate();
                        currentText.RaiseVisualChanged();
                    }
                }
            }
            finally
            {
                CoreContext.Current.UndoHandler?.Commit();
            }
        }

        /// <summary>
        /// Lays characters out on a flat plane that WrapOnShape then wraps: X is arc length
        /// (radians × radius), Y is CenterOffset plus glyph height. Example: radius 10 and
        /// StartAngle 0 put the first glyph at π × 10 ≈ 31.42 mm. maxY returns yOffset plus the
        /// tallest glyph height.
        /// </summary>
        private TopoDS_Compound BuildUnwrappedTextCompound(double radius, double yOffset, out double maxY)
        {
            maxY = 0.0;
            string text = EffectiveTextContent;
            if (string.IsNullOrEmpty(text) || SelectedFont == null) return null;

            var builder = new BRep_Builder();
            var compound = new TopoDS_Compound();
            builder.MakeCompound(compound);

            double staAngleRad = StartAngle * Math.PI / 180.0;
            double startTheta = (Math.PI + staAngleRad) * radius;
            double thetaSpacing = CharSpacingDeg * Math.PI / 180.0 * radius;

            // Outer text advances toward +X and inner text toward −X; currentThetaOffset grows by
            // each glyph's box width plus the spacing arc.
            double dirChar = IsInnerMode ? -1.0 : 1.0;
            double currentThetaOffset = 0.0;

            foreach (char c in text)
            {
                // Each character is built as its own Text, so spacing comes only from glyph box
                // widths plus thetaSpacing.
                var charText = new Text
                {
                    TextContent = c.ToString(),
                    Height = TextHeightMm,
                    Engraving = DraftConfig
                };

                string fontPath = SelectedFont.FullPath;
                string ext = System.IO.Path.GetExtension(fontPath)?.ToLowerInvariant();

                // SHX 格式：视为字库
                if (ext == ".shx")
                {
                    charText.FontType = TextFontType.SingleLine_SHX;
                    charText.CnFontPath = fontPath;
                    charText.EnFontPath = fontPath;
                }
                else
                {
                    // TTF/TTC/OTF 是系统字体
                    charText.FontType = TextFontType.DoubleLine_TTF;
                    charText.FontPath = fontPath;
                    charText.IsBold = DraftText.IsBold;
                    charText.IsItalic = DraftText.IsItalic;
                }

                // A character whose Make fails or that has no BRep is skipped and does not advance
                // the position, so it takes no room in the row.
                if (charText.Make(Shape.MakeFlags.None))
                {
                    var cs = charText.GetBRep();
                    if (cs != null)
                    {
                        var box = charText.GetBaseBox2d();
                        double xmin = 0.0, ymin = 0.0, xmax = 0.0, ymax = 0.0;
                        box.Get(ref xmin, ref ymin, ref xmax, ref ymax);
                        // Width and height are floored at 0.001 so the mirror centre and the
                        // advance stay positive even for a glyph with an empty box.
                        double w = Math.Max(xmax - xmin, 0.001);
                        double h = Math.Max(ymax - ymin, 0.001);

                        // Move the glyph's bounding box to the origin
                        var trsf1 = new Trsf();
                        // Moving the box's lower-left corner to the origin puts every glyph in [0,
                        // w] × [0, h] before mirroring, rotating and placing.
                        trsf1.SetTranslation(new Vec(-xmin, -ymin, 0));
                        var b1 = cs.Moved(new TopLoc_Location(trsf1));

                        // Mirror the X coordinate if Inner mode is enabled.
                        if (IsInnerMode)
                        {
                            // Applied to a point the composed transform runs right to left: shift
                            // by −w/2, negate X, shift by +w/2, giving x → w − x, so the mirrored
                            // glyph stays within [0, w]. If the transform fails the unmirrored
                            // shape is kept.
                            double hw = w / 2.0;
                            var trsfBack = new Trsf();
                            trsfBack.SetTranslation(new Vec(-hw, 0, 0));
                            var trsfForward = new Trsf();
                            trsfForward.SetTranslation(new Vec(hw, 0, 0));
                            
                            // Flip X about the glyph's vertical center line
                            var mirrorZ = new gp_GTrsf();
                            mirrorZ.SetValue(1, 1, -1.0);
                            mirrorZ.SetValue(2, 2, 1.0);
                            mirrorZ.SetValue(3, 3, 1.0);
                            var mirrorTrsf = new gp_GTrsf(trsfForward);
                            mirrorTrsf.Multiply(mirrorZ);
                            mirrorTrsf.Multiply(new gp_GTrsf(trsfBack));
                            
                            var gtrans = new BRepBuilderAPI_GTransform(b1, mirrorTrsf, true);
                            if (gtrans.IsDone()) b1 = gtrans.Shape();
                        }

                        // Apply character vertical rotation (char angle)
                        TopoDS_Shape b2 = b1;
                        // Rotation about the box centre comes after mirroring and before placement
                        // and is skipped within 1e-6; the advance still uses the unrotated width
                        // w.
                        if (Math.Abs(CharAngleDeg) > 1e-6)
                        {
                            var trsfRot = new Trsf();
                            var ax = new TELVIBEX.Occt.Ax1(new Pnt(w / 2.0, h / 2.0, 0), Dir.DZ); // rotate around character center
                            trsfRot.SetRotation(ax, CharAngleDeg * Math.PI / 180.0);
                            b2 = b1.Moved(new TopLoc_Location(trsfRot));
                        }

                        // Calculate placement X coordinate (angular sequence along the cylinder surface)
                        double placeX = startTheta + dirChar * currentThetaOffset - (IsInnerMode ? w : 0.0);
                        var trsfPlace = new Trsf();
                        trsfPlace.SetTranslation(new Vec(placeX, yOffset, 0));
                        var finalShape = b2.Moved(new TopLoc_Location(trsfPlace));

                        // Hatch fill for flat text if enabled
                        TopoDS_Shape processedShape = finalShape;
                        // Fill lines are added only when TextEngravingConfig enables fill with a
                        // style other than None; a null hatch result keeps the plain outline.
                        if (TextEngravingConfig != null && TextEngravingConfig.IsFillEnabled && TextEngravingConfig.Style != HatchStyle.None)
                        {
                            var hatched = HatchBuilder.CreateHatchedShapeStructured(
                                finalShape,
                                TextEngravingConfig,
                                false,
                                null);
                            if (hatched.Item1 != null)
                            {
                                processedShape = hatched.Item1;
                            }
                        }

                        builder.Add(compound, processedShape);
                        currentThetaOffset += w + thetaSpacing;
                        maxY = Math.Max(maxY, yOffset + h);
                    }
                }
            }
            return compound;
        }

        /// <summary>
        /// Looks up the body's visual, updates it so its AIS object exists, then sets 0.6
        /// transparency and a light grey; Redisplay passes false, so the viewer is not updated by
        /// this call. Missing visual or AIS object ends it quietly.
        /// </summary>
        private void ApplyCylinderStyle(Body body)
        {
            var vis = InteractiveContext.Current.WorkspaceController.VisualObjects.Get(body) as VisualShape;
            if (vis == null) return;
            vis.Update();
            var ais = vis.AisObject;
            if (ais == null) return;
            ais.SetTransparency(0.6);
            ais.SetColor(new Quantity_Color(0.8, 0.8, 0.8, Quantity_TypeOfColor.Quantity_TOC_RGB));
            InteractiveContext.Current.WorkspaceController.AisContext.Redisplay(ais, false);
        }

        // ─── Static Helpers ───

        internal static void OrientTrackLeftToRight(LaserTrack track)
        {
            // Tracks with fewer than two points are left alone. A track is a loop when flagged
            // closed or when its ends lie within 1e-6; for such a loop the duplicate end point is
            // left out of the cycle before reordering.
            if (track?.Points == null || track.Points.Count < 2) return;
            int n = track.Points.Count;
            bool endsMeet = track.Points[0].Distance(track.Points[n - 1]) <= 1e-6;

            if (track.IsClosed || endsMeet)
            {
                int cycleCount = endsMeet ? n - 1 : n;
                if (cycleCount < 2) return;
                int startIdx = 0;
                // The new start is the point with the smallest X, ties within 1e-6 broken by the
                // smaller Y.
                double minX = track.Points[0].X, minY = track.Points[0].Y;
                for (int i = 1; i < cycleCount; i++)
                {
                    var p = track.Points[i];
                    if (p.X < minX - 1e-6 || (Math.Abs(p.X - minX) <= 1e-6 && p.Y < minY))
                    { minX = p.X; minY = p.Y; startIdx = i; }
                }

                // cwPts keeps the stored direction and ccwPts the reverse, both starting at that
                // point and closed by repeating it; the signed area below, not these names,
                // decides which is kept.
                var cwPts = new List<Pnt>(cycleCount + 1);
                var ccwPts = new List<Pnt>(cycleCount + 1);
                for (int i = 0; i < cycleCount; i++)
                {
                    cwPts.Add(track.Points[(startIdx + i) % cycleCount]);
                    ccwPts.Add(track.Points[(startIdx - i + cycleCount) % cycleCount]);
                }
                cwPts.Add(cwPts[0]);
                ccwPts.Add(ccwPts[0]);

                // Shoelace sum over the stored direction: zero or below keeps it, positive takes
                // the reverse, so the result always has non-positive signed area in X-Y. Example:
                // (0,0),(1,0),(1,1),(0,1) sums to +2, so the reversed order is used; the track is
                // then marked closed.
                double signedArea = 0;
                for (int i = 0; i < cycleCount; i++)
                {
                    var p1 = cwPts[i];
                    var p2 = cwPts[(i + 1) % cycleCount];
                    signedArea += p1.X * p2.Y - p2.X * p1.Y;
                }
                track.Points = (signedArea <= 0) ? cwPts : ccwPts;
                track.IsClosed = true;
            }
            else
            {
                // Open tracks are reversed when they end left of where they start, or, with X
                // equal within 1e-6, when they end lower in Y.
                var start = track.Points[0];
                var end = track.Points[track.Points.Count - 1];
                double dx = end.X - start.X;

                if (dx < -1e-6)
                {
                    track.Points.Reverse();
                }
                else if (Math.Abs(dx) <= 1e-6 && end.Y < start.Y)
                {
                    track.Points.Reverse();
                }
            }
        }

        /// <summary>
        /// Returns atan2 of the summed Z and Y, the angle of the point centroid around the X axis,
        /// between −π and π; summing instead of averaging leaves the angle unchanged. Example: (y,
        /// z) = (0, 5) and (0, 3) sum to (0, 8), giving π/2.
        /// </summary>
        internal static double GetTrackAngle(LaserTrack track)
        {
            if (track?.Points == null || track.Points.Count == 0) return 0.0;
            double sy = 0.0, sz = 0.0;
            foreach (var p in track.Points) { sy += p.Y; sz += p.Z; }

            // Fallback: if both sums are exactly zero (e.g. 2D flat data after rotary conversion),
            // compute angle from the first point to avoid near-zero / misleading atan2(0,0) results.
            if (Math.Abs(sy) <= 1e-6 && Math.Abs(sz) <= 1e-6)
            {
                // When both sums are within 1e-6 of zero the first point's own angle is used.
                var p0 = track.Points[0];
                return Math.Atan2(p0.Z, p0.Y);
            }

            return Math.Atan2(sz, sy);
        }

        /// <summary>
        /// Returns how far angle lies past cutAngle going upward, wrapped into [0, 2π). Example:
        /// angle 0.1 with cut −1.592 gives 1.692; angle −2.0 with cut 1.0 gives −3.0 + 2π ≈ 3.283.
        /// </summary>
        internal static double NormalizeAngleDifference(double angle, double cutAngle)
        {
            double diff = angle - cutAngle;
            while (diff < 0) diff += Math.PI * 2.0;
            while (diff >= Math.PI * 2.0) diff -= Math.PI * 2.0;
            return diff;
        }
    }
}
