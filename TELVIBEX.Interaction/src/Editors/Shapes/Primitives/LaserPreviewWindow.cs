/*
 * A WPF window that previews a laser toolpath as a 3D view with time-based playback. Points come
 * either as a list, applied on load by ApplyData, or from a JSON file that LoadData deserializes
 * and downsamples on a worker thread before returning to the UI thread. Both paths hand the points
 * to LaserPathViewer and set the progress slider's range to the total time in milliseconds. During
 * playback the per-frame rendering handler moves the slider forward. Every slider change, from a
 * drag or from playback, goes through OnProgressChanged, which turns the time into a count of
 * points to draw and refreshes the dynamic focus panel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Editors.Shapes.Primitives
{
    /// <summary>
    /// Window built entirely in code, with no XAML; the public properties below are read when data
    /// is applied, so set them before loading finishes or before calling UpdateData.
    /// </summary>
    public class LaserPreviewWindow : Window
    {
        /// <summary>
        /// Copied to the viewer in ApplyData together with the other cylinder settings.
        /// </summary>
        public bool CylinderAxisIsX { get; set; } = true;
        
        /// <summary>
        /// One trajectory point as it appears in the JSON, with short property names; the points
        /// must be ordered by non-decreasing TimeMs for the time search in OnProgressChanged to
        /// work.
        /// </summary>
        public class LaserPointDto
        {
            [JsonPropertyName("x")] public double X { get; set; }
            [JsonPropertyName("y")] public double Y { get; set; }
            [JsonPropertyName("z")] public double Z { get; set; }
            /// <summary>
            /// Compared with "MARK" throughout; any other value, including null, is treated as a
            /// jump.
            /// </summary>
            [JsonPropertyName("type")] public string Type { get; set; }
            [JsonPropertyName("t")] public double TimeMs { get; set; }
            [JsonPropertyName("rot")] public double? RotaryAngleDeg { get; set; }

            [JsonPropertyName("baseFocusS")] public long? BaseFocusDac { get; set; }
            [JsonPropertyName("fieldFocusDeltaS")] public int? FieldFocusDeltaDac { get; set; }
            /// <summary>
            /// A point takes part in the dynamic focus summary only when this has a value.
            /// </summary>
            [JsonPropertyName("focusS")] public int? FocusDac { get; set; }
            [JsonPropertyName("focusHeightClamped")] public bool FocusHeightClamped { get; set; }
        }

        public sealed class ProtocolEchoRow
        {
            public int Sequence { get; set; }
            public string Operation { get; set; }
            public string OpcodeHex { get; set; }
            public string Mnemonic { get; set; }
            public double? SourceXMm { get; set; }
            public double? SourceYMm { get; set; }
            public double? DesignZMm { get; set; }
            public int? XDac { get; set; }
            public int? YDac { get; set; }
            public int? WireZDac { get; set; }
            public string ZDacSource { get; set; }
            public long? BaseFocusDac { get; set; }
            public int? FieldFocusDeltaDac { get; set; }
            public int? FinalFocusDac { get; set; }
            public string ProtocolMeaning { get; set; }
            public string FrameHex { get; set; }
            public string DeliveryStatus { get; set; }

            /// <summary>
            /// Shows how the final focus value is made up; for example base 1000, delta -20 and
            /// final 980 give "1000 + -20 = 980", a missing base or delta prints as 0, and a
            /// missing final value gives an empty string.
            /// </summary>
            public string FocusEquation
            {
                get
                {
                    if (!FinalFocusDac.HasValue)
                    {
                        return string.Empty;
                    }

                    return $"{BaseFocusDac.GetValueOrDefault()} + {FieldFocusDeltaDac.GetValueOrDefault()} = {FinalFocusDac.Value}";
                }
            }
        }

        private LaserPathViewer _Viewer;
        private TextBlock _InfoText;
        private Slider _ProgressSlider;
        private Button _PlayButton;
        private ComboBox _SpeedComboBox;
        private bool _IsPlaying;
        /// <summary>
        /// Set from the speed box and multiplied into each frame's elapsed time during playback.
        /// </summary>
        private double _SpeedMultiplier = 1.0;
        /// <summary>
        /// Points currently on screen, searched by time on every slider change.
        /// </summary>
        private List<LaserPointDto> _ViewPoints;
        /// <summary>
        /// Upper bound of the slider; starts at 1.0 so the range is never zero before data arrives.
        /// </summary>
        private double _TotalTimeMs = 1.0;
        
        
        private TextBlock _TimeLabel; // Display time X/Y

        private Border _FocusInfoBorder;
        private TextBlock _FocusInfoText;
        /// <summary>
        /// Built once per data set and used as the prefix of every focus panel update.
        /// </summary>
        private string _FocusSummaryText = string.Empty;

        
        public double TotalMarkDistance { get; set; }
        public double TotalJumpDistance { get; set; }
        /// <summary>
        /// When positive this takes priority over the last point's timestamp as the playback
        /// length.
        /// </summary>
        public double TotalTimeMs { get; set; }
        public bool IsRotaryMode { get; set; }
        public double CylinderRadius { get; set; }
        public double CylinderLength { get; set; }
        
        // Shape Overlay support
        public List<double[]> ShapeWireframe { get; set; }
        public double AxisCenter { get; set; }              // Travel axis position (Y or X)
        public string PreviewTitle { get; set; }
        /// <summary>
        /// Controls whether the focus panel is shown and whether any focus text is built.
        /// </summary>
        public bool IsDynamicFocusMode { get; set; }
        public double DynamicFocusFieldSizeMm { get; set; }
        public string DynamicFocusHeightMapping { get; set; }
        public bool DynamicFocusPlaneCompensationActive { get; set; }
        public bool DynamicFocusSaturationDetected { get; set; }
        public string DynamicFocusCorrectionOwner { get; set; }
        public string ProtocolEchoHash { get; set; }
        public string ProtocolEchoPhase { get; set; }
        public List<ProtocolEchoRow> ProtocolEchoRows { get; set; }
        /// <summary>
        /// Loading waits for Loaded, so properties assigned after construction are already set when
        /// the data is processed.
        /// </summary>
        public LaserPreviewWindow(string jsonPath)
        {
            InitializeWindow();
            Loaded += (_, _) => LoadData(jsonPath);
        }

        /// <summary>
        /// ApplyData also waits for Loaded, so settings such as IsRotaryMode or PreviewTitle given
        /// in an object initializer are in place when it reads them.
        /// </summary>
        public LaserPreviewWindow(List<LaserPointDto> data)
        {
            InitializeWindow();
            Loaded += (_, _) => ApplyData(data);
        }

        /// <summary>
        /// Before the window has loaded, each call adds another Loaded handler; the handlers run in
        /// the order they were added, so the data from the last call is applied last and stays on
        /// screen.
        /// </summary>
        public void UpdateData(List<LaserPointDto> data)
        {
            if (IsLoaded)
            {
                ApplyData(data);
            }
            else
            {
                // Wait for load
                Loaded += (s, e) => ApplyData(data);
            }
        }

        /// <summary>
        /// Order matters here: the summary text and _ViewPoints are set before the slider value
        /// changes, because that change triggers OnProgressChanged, which reads both.
        /// </summary>
        private void ApplyData(List<LaserPointDto> data)
        {
            _InfoText.Text = "Loading...";
            
            Title = string.IsNullOrWhiteSpace(PreviewTitle)
                ? "加工轨迹预览"
                : OperatorErrorText.ForDisplay(PreviewTitle);
            // Stop playback if running
            if (_IsPlaying) TogglePlay(null, null); 

            var points = data;
            
            _ViewPoints = points;
            _TotalTimeMs = ResolveTotalTimeMs(points);

            // Jumps are counted as everything that is not "MARK".
            int markCount = points.Count(p => p.Type == "MARK");
            int jumpCount = points.Count - markCount;
            
            _InfoText.Text = $"Points: {points.Count} | Marks: {markCount} | Jumps: {jumpCount}\n" +
                                $"Mark: {TotalMarkDistance:F2} mm  Jump: {TotalJumpDistance:F2} mm\n" +
                                $"Est. Time: {_TotalTimeMs / 1000.0:F2} s";
            
            _Viewer.IsRotaryMode = IsRotaryMode;
            _Viewer.CylinderRadius = CylinderRadius;
            _Viewer.CylinderLength = CylinderLength;
            _Viewer.CylinderAxisIsX = CylinderAxisIsX;
            _Viewer.ShapeWireframe = ShapeWireframe;
            _Viewer.AxisCenter = AxisCenter;

            _Viewer.SetData(points);
            _FocusSummaryText = BuildFocusSummary(points);
            if (_FocusInfoBorder != null)
            {
                _FocusInfoBorder.Visibility = IsDynamicFocusMode ? Visibility.Visible : Visibility.Collapsed;
            }
            
            // Maximum is set before Value; otherwise the slider would clamp the new value to the
            // old maximum.
            _ProgressSlider.Minimum = 0;
            _ProgressSlider.Maximum = _TotalTimeMs;
            // Placing the slider at the end shows the whole path at first.
            _ProgressSlider.Value = _TotalTimeMs;
            _Viewer.CurrentTimeMs = _TotalTimeMs;
            
            // Set directly as well, because ValueChanged does not fire when the slider was already
            // at this value.
            if (_TimeLabel != null) _TimeLabel.Text = $"{_TotalTimeMs/1000.0:F2}s / {_TotalTimeMs/1000.0:F2}s";
            // With an empty list this passes -1, which shows the before-start message.
            UpdateFocusInfo(points.Count - 1);
        }

        /// <summary>
        /// Prefers the supplied TotalTimeMs, then the last point's timestamp. For example,
        /// TotalTimeMs 0 and a last point at t=2500 gives 2500 ms, shown as "2.50 s". Falls back to
        /// 1.0 when neither is positive, so the slider range and the time label never work from
        /// zero.
        /// </summary>
        private double ResolveTotalTimeMs(List<LaserPointDto> points)
        {
            var totalTimeMs = TotalTimeMs > 0 ? TotalTimeMs : (points.Count > 0 ? points[points.Count - 1].TimeMs : 1.0);
            if (totalTimeMs <= 0) totalTimeMs = 1.0;
            return totalTimeMs;
        }

        /// <summary>
        /// Row 0 stacks the viewer and its overlays in one cell, and row 1 holds the playback
        /// toolbar; the overlays ignore hit testing so mouse input reaches the viewer.
        /// </summary>
        private void InitializeWindow()
        {
            Title = "加工轨迹预览";
            Width = 900;
            Height = 700;
            Background = new SolidColorBrush(Color.FromRgb(30, 30, 30));
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            // Layout: Main Grid
            var mainGrid = new Grid();
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // Toolbar
            Content = mainGrid;

            // Viewer
            _Viewer = new LaserPathViewer();
            Grid.SetRow(_Viewer, 0);
            mainGrid.Children.Add(_Viewer);

            // Info Overlay
            _InfoText = new TextBlock
            {
                Foreground = Brushes.White,
                Margin = new Thickness(10),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                IsHitTestVisible = false,
                FontFamily = new FontFamily("Consolas")
            };
            Grid.SetRow(_InfoText, 0);
            mainGrid.Children.Add(_InfoText);

            _FocusInfoText = new TextBlock
            {
                Foreground = Brushes.White,
                FontFamily = new FontFamily("Consolas"),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap
            };
            _FocusInfoBorder = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(218, 22, 31, 43)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(55, 161, 190)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(10, 8, 10, 8),
                Margin = new Thickness(10),
                MaxWidth = 470,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Visibility = Visibility.Collapsed,
                IsHitTestVisible = false,
                Child = _FocusInfoText
            };
            Grid.SetRow(_FocusInfoBorder, 0);
            mainGrid.Children.Add(_FocusInfoBorder);
            
            var helpText = new TextBlock
            {
                Text = "LMB: Rotate | RMB: Pan | Wheel: Zoom",
                Foreground = Brushes.Gray,
                Margin = new Thickness(10),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                IsHitTestVisible = false
            };
            Grid.SetRow(helpText, 0);
            mainGrid.Children.Add(helpText);

            // Playback Toolbar
            var toolbar = new Grid();
            // Columns hold, in order, the play button, the speed box, an auto-sized column, the
            // slider that fills the remaining width, and the time label added further down.
            toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); // Speed
            toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            toolbar.Background = new SolidColorBrush(Color.FromArgb(200, 40, 40, 40));
            Grid.SetRow(toolbar, 1);
            mainGrid.Children.Add(toolbar);

            // Play Button
            _PlayButton = new Button { Content = "▶", Width = 40, Margin = new Thickness(5) };
            _PlayButton.Click += TogglePlay;
            Grid.SetColumn(_PlayButton, 0);
            toolbar.Children.Add(_PlayButton);

            // Speed ComboBox
            _SpeedComboBox = new ComboBox { Width = 55, Margin = new Thickness(5, 5, 0, 5), VerticalAlignment = VerticalAlignment.Center };
            _SpeedComboBox.ItemsSource = new[] { "1x", "2x", "5x", "10x", "50x" };
            _SpeedComboBox.SelectedIndex = 0;
            // For example "10x" loses its trailing x, parses to 10 and takes effect on the next
            // frame.
            _SpeedComboBox.SelectionChanged += (s, e) =>
            {
                if (_SpeedComboBox.SelectedItem is string str && double.TryParse(str.TrimEnd('x'), out double val))
                {
                    _SpeedMultiplier = val;
                }
            };
            Grid.SetColumn(_SpeedComboBox, 1);
            toolbar.Children.Add(_SpeedComboBox);

            // Slider
            _ProgressSlider = new Slider { Margin = new Thickness(5), VerticalAlignment = VerticalAlignment.Center };
            // All progress updates go through this handler, whether the slider is dragged or moved
            // by playback.
            _ProgressSlider.ValueChanged += OnProgressChanged;
            Grid.SetColumn(_ProgressSlider, 3); 
            toolbar.Children.Add(_ProgressSlider);
            
            // Fifth column, needed by the time label placed at column index 4.
            toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            
            // Time Label
             _TimeLabel = new TextBlock 
            { 
                Text = "--s / --s", 
                Foreground = Brushes.White, 
                Width = 130, 
                Margin = new Thickness(5), 
                VerticalAlignment = VerticalAlignment.Center,
                FontFamily = new FontFamily("Consolas"),
                FontSize = 11
            };
            Grid.SetColumn(_TimeLabel, 4);
            toolbar.Children.Add(_TimeLabel);
            
            // Frame Update
            CompositionTarget.Rendering += OnCompositionTargetRendering;
            Closed += (_, _) => CompositionTarget.Rendering -= OnCompositionTargetRendering;
        }

        /// <summary>
        /// Also called with null arguments from ApplyData and from the frame handler to stop
        /// playback.
        /// </summary>
        private void TogglePlay(object sender, RoutedEventArgs e)
        {
            _IsPlaying = !_IsPlaying;
            if (_IsPlaying)
            {
                // Starting from the end rewinds to zero, so pressing play after a full run replays
                // the path.
                if (_ProgressSlider.Value >= _ProgressSlider.Maximum) _ProgressSlider.Value = 0;
                _PlayButton.Content = "⏸";
                // Zero marks that there is no previous frame, so the first frame after starting
                // only records its time; without this the paused interval would be counted as
                // elapsed time.
                _LastRenderTime = TimeSpan.Zero; // Reset time tracking
            }
            else
            {
                _PlayButton.Content = "▶";
            }
        }

        private TimeSpan _LastRenderTime;

        /// <summary>
        /// Runs once per rendered frame; the slider moves by real elapsed time times the speed, for
        /// example a 16.7 ms frame at 5x moves it 83.5 ms.
        /// </summary>
        private void OnCompositionTargetRendering(object sender, EventArgs e)
        {
            if (!_IsPlaying) return;
            
            // WPF passes RenderingEventArgs for this event, and its RenderingTime gives the frame
            // timestamp.
            var args = (RenderingEventArgs)e;
            if (_LastRenderTime == TimeSpan.Zero)
            {
                _LastRenderTime = args.RenderingTime;
                return;
            }

            double deltaMs = (args.RenderingTime - _LastRenderTime).TotalMilliseconds;
            _LastRenderTime = args.RenderingTime;

            // Cap deltaMs to avoid jumps if lag occurs
            if (deltaMs > 200) deltaMs = 200;
            
            double advanceMs = deltaMs * _SpeedMultiplier;

            double newVal = _ProgressSlider.Value + advanceMs;
            // In rotary mode playback wraps to zero and keeps running; otherwise it stops exactly
            // at the end.
            if (newVal >= _ProgressSlider.Maximum)
            {
                if (IsRotaryMode)
                {
                    // Infinite loop for rotary mode
                    newVal = 0;
                }
                else
                {
                    newVal = _ProgressSlider.Maximum;
                    TogglePlay(null, null); // Stop
                }
            }
            _ProgressSlider.Value = newVal;
        }

        /// <summary>
        /// Maps a time to the number of points drawn and updates the label and focus panel to
        /// match.
        /// </summary>
        private void OnProgressChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            double currentTime = e.NewValue;
            
            // Update Time Label
            if (_TimeLabel != null) _TimeLabel.Text = $"{currentTime/1000.0:F2}s / {_TotalTimeMs/1000.0:F2}s";

            // Translate Time -> Index
            if (_ViewPoints == null || _ViewPoints.Count == 0) return;
            
            // Binary search for the number of points with T <= currentTime
            int low = 0;
            // Finds how many points have TimeMs at or below the current time; for example with
            // times 0, 10, 20, 30 and a current time of 15, the search checks index 1 (10, so 2
            // points so far), then index 2 (20 is too late), and ends with 2, so points 0 and 1
            // are drawn.
            int high = _ViewPoints.Count - 1;
            int resultIndex = 0;
            while (low <= high)
            {
                int mid = (low + high) / 2;
                if (_ViewPoints[mid].TimeMs <= currentTime)
                {
                    resultIndex = mid + 1;
                    low = mid + 1;
                }
                else
                {
                    high = mid - 1;
                }
            }

            _Viewer.CurrentTimeMs = currentTime;
            _Viewer.DrawLimit = resultIndex; // DrawLimit is exclusive (draw [0, limit))
            // Passes the last drawn point; when nothing is drawn this is -1 and the panel shows
            // the before-start message.
            UpdateFocusInfo(resultIndex - 1);
        }

        /// <summary>
        /// Summarises the design height range, whether focus output changes, plane compensation and
        /// clamping, using only points that have a focus value.
        /// </summary>
        private string BuildFocusSummary(List<LaserPointDto> points)
        {
            if (!IsDynamicFocusMode || points == null)
            {
                return string.Empty;
            }

            var focusPoints = points.Where(point => point.FocusDac.HasValue).ToList();
            if (focusPoints.Count == 0)
            {
                return "动态聚焦预览：暂无可显示的轨迹。";
            }

            var minDesignZ = focusPoints.Min(point => point.Z);
            var maxDesignZ = focusPoints.Max(point => point.Z);
            var minFocus = focusPoints.Min(point => point.FocusDac!.Value);
            var maxFocus = focusPoints.Max(point => point.FocusDac!.Value);
            var clampedCount = focusPoints.Count(point => point.FocusHeightClamped);
            // The heights count as flat when their whole range is within 1e-9 mm.
            var flat = Math.Abs(maxDesignZ - minDesignZ) <= 0.000000001;
            // Chooses the state text and the color legend line below.
            var focusChanges = minFocus != maxFocus;
            var focusStateText = focusChanges ? "随轨迹调整" : "本轨迹保持不变";
            var planeCompensationText = DynamicFocusPlaneCompensationActive ? "已启用" : "未启用";
            var focusColorText = focusChanges
                ? "青色到橙色表示聚焦输出由低到高。"
                : "绿色表示聚焦输出保持不变。";

            return $"动态聚焦预览\n" +
                   $"幅面: {DynamicFocusFieldSizeMm:0.###} mm\n" +
                   $"设计高度: {minDesignZ:0.###}～{maxDesignZ:0.###} mm\n" +
                   $"聚焦状态: {focusStateText}\n" +
                   $"高度校正: {OperatorErrorText.ForDisplay(DynamicFocusHeightMapping)}\n" +
                   $"幅面聚焦补偿: {planeCompensationText}\n" +
                   $"{focusColorText}" +
                   (flat && !focusChanges && !DynamicFocusPlaneCompensationActive
                       ? "\n尚未启用幅面聚焦补偿，请确认校正设置后加工。"
                       : string.Empty) +
                   (clampedCount > 0
                       ? $"\n{clampedCount} 个点超出已校正的高度范围，请调整高度或补充校正。"
                       : string.Empty) +
                   (DynamicFocusSaturationDetected
                       ? "\n聚焦调整已达到设备范围，请复核高度和幅面校正后加工。"
                       : string.Empty);
        }

        /// <summary>
        /// Shows the summary followed by the point at pointIndex, numbered from 1; indexes outside
        /// the list show the before-start message instead.
        /// </summary>
        private void UpdateFocusInfo(int pointIndex)
        {
            if (_FocusInfoText == null || !IsDynamicFocusMode)
            {
                return;
            }

            if (_ViewPoints == null || pointIndex < 0 || pointIndex >= _ViewPoints.Count)
            {
                _FocusInfoText.Text = _FocusSummaryText + "\n\n当前: 起点前";
                return;
            }

            var point = _ViewPoints[pointIndex];
            var moveText = point.Type == "MARK" ? "加工" : "空移";
            var pointText = $"当前点 {pointIndex + 1}: {moveText}\n" +
                            $"X/Y: {point.X:0.###}, {point.Y:0.###} mm\n" +
                            $"设计高度: {point.Z:0.###} mm" +
                            (point.FocusHeightClamped ? "\n此点超出已校正的高度范围。" : string.Empty);
            _FocusInfoText.Text = _FocusSummaryText + "\n\n" + pointText;
        }

        // Legacy path-based loader
        private void LoadData(string path)
        {
            try
            {
                // A missing file is reported in the info text instead of throwing.
                if (!File.Exists(path))
                {
                    _InfoText.Text = "File not found.";
                    return;
                }

                _InfoText.Text = "Loading...";
                
                var json = File.ReadAllText(path);
                
                Task.Run(() =>
                {
                    try
                    {
                        // Worker-thread failures are caught by the inner handler; the outer
                        // handler only sees errors from the file check and read.
                        var rawPoints = System.Text.Json.JsonSerializer.Deserialize<List<LaserPointDto>>(json);
                        if (rawPoints != null)
                        {
                            // Keeps the viewer at about 50000 points; the result can be larger
                            // because type changes are also kept.
                            var optimized = OptimizeData(rawPoints, 50000); // 50k cap for smooth rendering
                            
                            Dispatcher.Invoke(() =>
                            {
                                var markCount = optimized.Count(p => p.Type == "MARK");
                                var jumpCount = optimized.Count - markCount;
                                
                                _InfoText.Text = $"Total: {rawPoints.Count} | View: {optimized.Count}\nMarks: {markCount} | Jumps: {jumpCount}";
                                _Viewer.SetData(optimized);
                                
                                // Set before the slider value changes, so OnProgressChanged
                                // searches the downsampled list.
                                _ViewPoints = optimized;
                                _TotalTimeMs = ResolveTotalTimeMs(optimized);
                                _ProgressSlider.Minimum = 0;
                                // The range here is the total time, as in ApplyData.
                                _ProgressSlider.Maximum = _TotalTimeMs;
                                _ProgressSlider.Value = _TotalTimeMs;
                                _Viewer.CurrentTimeMs = _TotalTimeMs;
                            });
                        }
                    }
                    catch(Exception ex)
                    {
                         Dispatcher.Invoke(() => _InfoText.Text = OperatorErrorText.Format(ex));
                    }
                });
            }
            catch (Exception ex)
            {
                _InfoText.Text = OperatorErrorText.Format(ex);
            }
        }

        /// <summary>
        /// Keeps every step-th point, the first and last points, and each point whose type differs
        /// from the last point kept, in their original order, so TimeMs stays sorted for the time
        /// search.
        /// </summary>
        private List<LaserPointDto> OptimizeData(List<LaserPointDto> data, int targetCount)
        {
            int total = data.Count;
            // At or under the cap the same list is returned unchanged.
            if (total <= targetCount) return data;

            // For example 120000 points with a target of 50000 give a step of ceil(2.4) = 3,
            // keeping indexes 0, 3, 6 and so on.
            int step = (int)Math.Ceiling((double)total / targetCount);
            var result = new List<LaserPointDto>();
            string lastType = null;

            // Always add start and end, sample with step, but ensure we capture Type transitions
            for (int i = 0; i < total; i++)
            {
                var p = data[i];
                var type = p.Type;
                
                bool isStart = (i == 0);
                bool isEnd = (i == total - 1);
                // This compares with the type of the last kept point, not the previous point, so
                // the first point of a new run is kept even when it falls between samples.
                bool isTypeChange = (lastType != null && type != lastType);
                bool isStepSample = (i % step == 0);

                if (isStart || isEnd || isTypeChange || isStepSample)
                {
                    result.Add(p);
                    lastType = type;
                }
            }

            return result;
        }
    }
}
