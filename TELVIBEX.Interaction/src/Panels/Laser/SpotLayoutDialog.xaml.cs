/*
 * Holds three laser parameters, each kept within a range, and redraws a preview canvas whenever
 * one changes or the canvas is resized. The constructor writes the backing fields directly, so
 * nothing is notified or drawn until Loaded raises all three notifications and draws once. The
 * preview places circles one spot wide along a dashed centre line, spaced by the distance
 * travelled between pulses. OK and Cancel set DialogResult and close, after which the caller reads
 * the properties.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using TELVIBEX.Presentation;

namespace TELVIBEX.Interaction.Panels.Laser
{
    /// <summary>
    /// “光斑摆布与震镜计算器”对话框。
    /// 左侧参数输入 + 右侧实时示意图（红色虚线参照 + 离散黑色圆点）。
    /// 通过构造函数传入目前配方的默认值，关闭后再读取属性结果。
    /// </summary>
    public partial class SpotLayoutDialog : Dialog, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        private double _SpotSize;
        public double SpotSize
        {
            get => _SpotSize;
            set
            {
                // The comparison uses the raw value before the 0.001 floor, whereas Speed and
                // FrequencyHz compare their already clamped value.
                if (_SpotSize == value)
                {
                    return;
                }

                _SpotSize = Math.Max(0.001, value);
                RaisePropertyChanged();
                _Redraw();
            }
        }

        private double _Speed;
        public double Speed
        {
            get => _Speed;
            set
            {
                // Clamping first means an out-of-range input that clamps to the current value
                // returns without notifying or redrawing.
                var VALUE_2 = Math.Clamp(value, 1.0, 10000.0);
                if (_Speed == VALUE_2)
                {
                    return;
                }

                _Speed = VALUE_2;
                RaisePropertyChanged();
                _Redraw();
            }
        }

        private double _FrequencyHz;
        public double FrequencyHz
        {
            get => _FrequencyHz;
            set
            {
                var VALUE_2 = Math.Clamp(value, 1.0, 200000.0);
                if (_FrequencyHz == VALUE_2)
                {
                    return;
                }

                _FrequencyHz = VALUE_2;
                RaisePropertyChanged();
                _Redraw();
            }
        }

        public SpotLayoutDialog(double spotSize, double speedMmPerSec, double freqHz)
            : base(owner: null)
        {
            // A non-positive spot size falls back to 0.05 here, while the setter would only raise
            // it to 0.001.
            _SpotSize = spotSize <= 0.0 ? 0.05 : spotSize;
            _Speed = Math.Clamp(speedMmPerSec, 1.0, 10000.0);
            _FrequencyHz = Math.Clamp(freqHz, 1.0, 200000.0);

            InitializeComponent();

            // The canvas has no size before loading, so _Redraw would return early; this handler
            // draws the first preview and notifies listeners of the initial values.
            Loaded += (_, _) =>
            {
                RaisePropertyChanged(nameof(SpotSize));
                RaisePropertyChanged(nameof(Speed));
                RaisePropertyChanged(nameof(FrequencyHz));
                _Redraw();
            };
        }

        private void OnCanvasSizeChanged(object sender, SizeChangedEventArgs e)
        {
            _Redraw();
        }

        private void _Redraw()
        {
            var CANVAS = PreviewCanvas;
            // Returns until the canvas has been measured; later size changes arrive through
            // OnCanvasSizeChanged.
            if (CANVAS is null || CANVAS.ActualWidth <= 0 || CANVAS.ActualHeight <= 0)
            {
                return;
            }

            CANVAS.Children.Clear();

            var WIDTH = CANVAS.ActualWidth;
            var HEIGHT = CANVAS.ActualHeight;

            // 虚线在屏幕中线
            var CENTER_Y = HEIGHT / 2.0;
            var CENTER_X = WIDTH / 2.0;

            // Distance between pulses in mm, for example 1000 mm/s at 20000 Hz gives 0.05 mm.
            var STEP_MM = _Speed / _FrequencyHz;
            var SPOT_MM = _SpotSize;

            // scale: canvas pixels per mm. We use a dot diameter of 40% canvas height.
            var DOT_PX = HEIGHT * 0.4;
            // Pixels per mm, chosen so one spot diameter fills 40% of the canvas height: at 100 px
            // height with a 0.05 mm spot the dot is 40 px and the scale 800 px/mm, so a 0.05 mm
            // step becomes a 40 px pitch and the circles just touch.
            var SCALE = SPOT_MM > 0 ? DOT_PX / SPOT_MM : 0;
            if (SCALE <= 0) return;

            var PITCH_PX = STEP_MM * SCALE;

            var RED = new SolidColorBrush(Color.FromRgb(0xC6, 0x28, 0x28));
            var REF_LINE = new Line
            {
                X1 = 4,
                Y1 = CENTER_Y,
                X2 = WIDTH - 4,
                Y2 = CENTER_Y,
                Stroke = RED,
                StrokeThickness = 1,
                StrokeDashArray = new DoubleCollection { 4, 4 }
            };
            CANVAS.Children.Add(REF_LINE);

            // vertical center line
            var VERT_LINE = new Line
            {
                X1 = CENTER_X,
                Y1 = 4,
                X2 = CENTER_X,
                Y2 = HEIGHT - 4,
                Stroke = RED,
                StrokeThickness = 1,
                StrokeDashArray = new DoubleCollection { 4, 4 }
            };
            CANVAS.Children.Add(VERT_LINE);

            // Render circles (central + both sides)
            var COUNT_PER_SIDE = PITCH_PX > 0.5 ? (int)Math.Ceiling(WIDTH / 2.0 / PITCH_PX) + 1 : 0;
            for (int i = -COUNT_PER_SIDE; i <= COUNT_PER_SIDE; i++)
            {
                var CX = CENTER_X + i * PITCH_PX;
                var CIRCLE = new Ellipse
                {
                    Width = DOT_PX,
                    Height = DOT_PX,
                    Stroke = Brushes.Black,
                    StrokeThickness = 1.2,
                    Fill = Brushes.Transparent
                };
                // Canvas positions by top-left corner, so half the diameter is subtracted to
                // centre each circle on the reference line.
                Canvas.SetLeft(CIRCLE, CX - DOT_PX / 2.0);
                Canvas.SetTop(CIRCLE, CENTER_Y - DOT_PX / 2.0);
                CANVAS.Children.Add(CIRCLE);
            }
        }

        private void OnOk_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void OnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void RaisePropertyChanged([CallerMemberName] string name = "")
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
