/*
 * A dialog that loads an image from disk as an OpenCV matrix and shows one of three edit panels.
 * Its live preview re-renders whenever a control changes. Every control event goes through
 * OnParamChanged. That handler first copies the UI into the working parameters with ApplyUIParams,
 * then renders with UpdatePreview. The _IsInit flag must be false while SetupUI assigns control
 * values, so that programmatic changes neither write back nor render. The edited parameters reach
 * the caller only through FinalParams after OK.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Resources.Localization;
using OpenCvSharp;
using OpenCvSharp.WpfExtensions; // 需要 WpfExtensions

namespace TELVIBEX.Interaction.Auxiliary
{
    public partial class ImageEditorWindow : System.Windows.Window
    {
        /// <summary>
        /// Loaded as three-channel colour. It stays null when the path does not exist, in which
        /// case UpdatePreview does nothing.
        /// </summary>
        private Mat _OriginalMat; 
        /// <summary>
        /// The working parameters that every control writes into. Reset replaces this object
        /// entirely.
        /// </summary>
        private ImageProcessParams _Params;

        // 标志位：防止初始化滑块时误调图像处理
        private bool _IsInit = false;

        /// <summary>
        /// ColorAdjust shows the fixed XAML sliders. The other two modes build their effect rows at
        /// runtime.
        /// </summary>
        public enum EditorMode { ColorAdjust, FilterAndEdge, Artistic }
        private EditorMode _CurrentMode;

        /// <summary>
        /// Set only by OK, so it stays null after Cancel or any other close.
        /// </summary>
        public ImageProcessParams FinalParams { get; private set; }

        /// <summary>
        /// Ties an effect type to its generated controls so ApplyUIParams can read their state
        /// back.
        /// </summary>
        private sealed class EffectRow
        {
            public ImageEffectType Type { get; init; }
            public CheckBox CheckBox { get; init; }
            public Slider Slider { get; init; }
        }

        /// <summary>
        /// Keyed by effect type, so each type has at most one row. SetupUI clears it together with
        /// the panel.
        /// </summary>
        private readonly Dictionary<ImageEffectType, EffectRow> _EffectRows = new();

        /// <summary>
        /// InitializeComponent must run first because SetupUI touches named controls. LoadImage
        /// runs before SetupUI so the first preview has an image.
        /// </summary>
        public ImageEditorWindow(string imagePath, ImageProcessParams p, EditorMode mode)
        {
            InitializeComponent();
            // Edits go to the clone, which is handed back as FinalParams on OK.
            _Params = p.Clone();
            _CurrentMode = mode;

            LoadImage(imagePath);
            SetupUI();
        }

        private void LoadImage(string path)
        {
            // A missing file leaves _OriginalMat null instead of throwing.
            if (System.IO.File.Exists(path))
            {
                // 常态化 BGR (3 通道)
                _OriginalMat = Cv2.ImRead(path, ImreadModes.Color);
            }
        }

        private void SetupUI()
        {
            _IsInit = false; // 暂停实时预览

            if (_CurrentMode == EditorMode.ColorAdjust)
            {
                TxtTitle.Text = Tr.T("ImgEditor_ColorAdjust");
                PanelColor.Visibility = Visibility.Visible;
                PanelEffect.Visibility = Visibility.Collapsed;

                // 同步初始值到 UI
                SldBright.Value = _Params.Brightness;
                SldContrast.Value = _Params.Contrast;
                SldSat.Value = _Params.Saturation;
                SldHue.Value = _Params.Hue;
                SldGamma.Value = _Params.Gamma;
                SldExposure.Value = _Params.Exposure;
                ChkInvert.IsChecked = _Params.Invert;
            }
            else // 滤镜与边缘 或 艺术设计（UI 控件与控制逻辑按类型一致）
            {
                PanelColor.Visibility = Visibility.Collapsed;
                PanelEffect.Visibility = Visibility.Visible;
                // The panel and the row map are rebuilt from scratch, so calling SetupUI again
                // after reset does not duplicate rows.
                PanelEffectList.Children.Clear();
                _EffectRows.Clear();

                if (_CurrentMode == EditorMode.FilterAndEdge)
                {
                    TxtTitle.Text = Tr.T("ImgEditor_FilterAndEdge");
                    AddEffectRow(Tr.T("ImgEditor_FilterGradient"), ImageEffectType.Filter_Gradient);
                    AddEffectRow(Tr.T("ImgEditor_FilterSobel"), ImageEffectType.Filter_Sobel);
                    AddEffectRow(Tr.T("ImgEditor_FilterPrewitt"), ImageEffectType.Filter_Prewitt);
                    AddEffectRow(Tr.T("ImgEditor_FilterHarmonize"), ImageEffectType.Filter_Harmonize);
                    AddEffectRow(Tr.T("ImgEditor_FilterShiftContrast"), ImageEffectType.Filter_ShiftContrast);
                    AddEffectRow(Tr.T("ImgEditor_FilterThinning"), ImageEffectType.Filter_Thinning);
                }
                else
                {
                    TxtTitle.Text = Tr.T("ImgEditor_Artistic");
                    AddEffectRow(Tr.T("ImgEditor_ArtOilPaint"), ImageEffectType.Art_OilPaint);
                    AddEffectRow(Tr.T("ImgEditor_ArtMosaic"), ImageEffectType.Art_Mosaic);
                    AddEffectRow(Tr.T("ImgEditor_ArtNoise"), ImageEffectType.Art_Noise);
                    AddEffectRow(Tr.T("ImgEditor_ArtFence"), ImageEffectType.Art_Fence);
                    AddEffectRow(Tr.T("ImgEditor_ArtMean"), ImageEffectType.Art_Mean);
                    AddEffectRow(Tr.T("ImgEditor_ArtMedian"), ImageEffectType.Art_Median);
                    AddEffectRow(Tr.T("ImgEditor_ArtSharpen"), ImageEffectType.Art_Sharpen);
                    AddEffectRow(Tr.T("ImgEditor_ArtTexture"), ImageEffectType.Art_Texture);
                    AddEffectRow(Tr.T("ImgEditor_ArtEdgeEnhance"), ImageEffectType.Art_EdgeEnhance);
                }
            }

            // The flag is restored before the single render, so the preview reflects the values
            // just synced.
            _IsInit = true; // 恢复实时预览
            UpdatePreview(); // 首次预览
        }

        /// <summary>
        /// Builds one horizontal row: a checkbox to enable the effect, a slider for an integer
        /// intensity from 1 to 50, and a text box mirroring the slider. Its initial state comes
        /// from, or is created in, _Params.EffectParams.
        /// </summary>
        private void AddEffectRow(string name, ImageEffectType type)
        {
            ImageEffectParam param = GetOrCreateEffectParam(type);

            var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 4) };

            // Initial values are set before any handler is attached, so they do not reach
            // OnParamChanged.
            var chk = new CheckBox { Content = name, Width = 150, IsChecked = param.IsEnabled, VerticalAlignment = VerticalAlignment.Center };

            // WPF coerces Value into the range, so a stored intensity of 80 displays as 50. The
            // parameter itself changes only when ApplyUIParams runs.
            var sld = new Slider
            {
                Minimum = 1,
                Maximum = 50,
                Value = param.Intensity,
                TickFrequency = 1,
                IsSnapToTickEnabled = true,
                Width = 100,
                Margin = new Thickness(10, 0, 0, 0)
            };

            // 强度数值显示（微调）
            var txt = new TextBox
            {
                Width = 35,
                Margin = new Thickness(6, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            // These are stable automation IDs per effect type, e.g. ImageEffect_Art_Mosaic.
            AutomationProperties.SetAutomationId(chk, $"ImageEffect_{type}");
            AutomationProperties.SetAutomationId(sld, $"ImageEffectIntensity_{type}");
            AutomationProperties.SetAutomationId(txt, $"ImageEffectValue_{type}");
            // The text is committed to the slider only on lost focus and is shown with no decimals
            // (e.g. 12). Text that cannot convert is flagged as a validation error, and the slider
            // keeps its value.
            txt.SetBinding(TextBox.TextProperty, new Binding("Value")
            {
                Source = sld,
                Mode = BindingMode.TwoWay,
                UpdateSourceTrigger = UpdateSourceTrigger.LostFocus,
                StringFormat = "N0",
                ValidatesOnExceptions = true,
                NotifyOnValidationError = true
            });

            // All three events funnel into OnParamChanged, which re-reads every row, not just the
            // sender.
            chk.Checked += OnParamChanged;
            chk.Unchecked += OnParamChanged;
            sld.ValueChanged += OnParamChanged;

            panel.Children.Add(chk);
            panel.Children.Add(sld);
            panel.Children.Add(txt);
            PanelEffectList.Children.Add(panel);

            _EffectRows[type] = new EffectRow { Type = type, CheckBox = chk, Slider = sld };
        }

        /// <summary>
        /// Returns the first non-null entry of this type, otherwise appends a new one. A new entry
        /// is seeded from the single EffectType/EffectIntensity fields when they name this type
        /// (enabled, same intensity); otherwise it is disabled with intensity 10.
        /// </summary>
        private ImageEffectParam GetOrCreateEffectParam(ImageEffectType type)
        {
            // A null list becomes empty so both the lookup and the Add below work.
            _Params.EffectParams ??= new List<ImageEffectParam>();

            foreach (ImageEffectParam param in _Params.EffectParams)
            {
                if (param != null && param.EffectType == type)
                    return param;
            }

            ImageEffectParam created = new ImageEffectParam
            {
                EffectType = type,
                Intensity = _Params.EffectType == type ? _Params.EffectIntensity : 10.0,
                IsEnabled = _Params.EffectType == type
            };
            _Params.EffectParams.Add(created);
            return created;
        }

        private void OnParamChanged(object sender, RoutedEventArgs e)
        {
            if (!_IsInit) return; // 拦截未初始化完成的事件
            ApplyUIParams();
            UpdatePreview();
        }

        /// <summary>
        /// In colour mode the slider values are copied directly. In effect modes every row is
        /// written back, then EffectType/EffectIntensity mirror the first enabled non-None entry in
        /// list order. For example, if Sobel precedes Prewitt in the list and both are checked,
        /// EffectType becomes Sobel.
        /// </summary>
        private void ApplyUIParams()
        {
            if (_CurrentMode == EditorMode.ColorAdjust)
            {
                _Params.Brightness = SldBright.Value;
                _Params.Contrast = SldContrast.Value;
                _Params.Saturation = SldSat.Value;
                _Params.Hue = SldHue.Value;
                _Params.Gamma = SldGamma.Value;
                _Params.Exposure = SldExposure.Value;
                _Params.Invert = ChkInvert.IsChecked == true;
            }
            else
            {
                _Params.EffectParams ??= new List<ImageEffectParam>();

                foreach (EffectRow row in _EffectRows.Values)
                {
                    ImageEffectParam param = GetOrCreateEffectParam(row.Type);
                    param.IsEnabled = row.CheckBox.IsChecked == true;
                    param.Intensity = row.Slider.Value;
                }

                ImageEffectParam active = null;
                foreach (ImageEffectParam param in _Params.EffectParams)
                {
                    if (param != null && param.IsEnabled && param.EffectType != ImageEffectType.None)
                    {
                        active = param;
                        break;
                    }
                }

                if (active != null)
                {
                    _Params.EffectType = active.EffectType;
                    _Params.EffectIntensity = active.Intensity;
                }
                else
                {
                    // EffectIntensity keeps its previous value when nothing is enabled.
                    _Params.EffectType = ImageEffectType.None;
                }
            }
        }

        /// <summary>
        /// The processed Mat is disposed once converted to a BitmapSource. If processing throws,
        /// the previous preview stays shown.
        /// </summary>
        private void UpdatePreview()
        {
            if (_OriginalMat == null) return;
            try
            {
                using var res = ImageProcessor.Execute(_OriginalMat, _Params);
                ImgPreview.Source = res.ToBitmapSource();
            }
            catch { }
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            // The working object itself is handed out, not a copy.
            FinalParams = _Params;
            DialogResult = true;
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void BtnReset_Click(object sender, RoutedEventArgs e)
        {
            // This resets every parameter to its default, including those belonging to panels not
            // currently shown.
            _Params = new ImageProcessParams();
            SetupUI(); // 重置UI
        }

        protected override void OnClosed(EventArgs e)
        {
            // Releases the native image memory held by the Mat.
            _OriginalMat?.Dispose();
            base.OnClosed(e);
        }

        /// <summary>将当前参数同步到颜色调节控件</summary>
        private void InitControls()
        {
            _IsInit = false; // 暂停实时预览
            SldBright.Value = _Params.Brightness;
            SldContrast.Value = _Params.Contrast;
            SldSat.Value = _Params.Saturation;
            SldHue.Value = _Params.Hue;
            SldGamma.Value = _Params.Gamma;
            SldExposure.Value = _Params.Exposure;
            ChkInvert.IsChecked = _Params.Invert;
            // Unlike SetupUI, this does not render a preview after re-enabling.
            _IsInit = true; // 恢复实时预览
        }
    }
}
