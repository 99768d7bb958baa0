/*
 * Edits red-light settings in a WPF control. Load copies a settings object into the combo, text
 * and check boxes and keeps it as a baseline. Save parses those controls back into a given
 * settings object, keeping the old value wherever text fails to parse. The nudge buttons shift the
 * X or Y offset text by the preview step. Preview builds a fresh settings object from the UI and
 * runs the preview helper with a callback that starts an elapsed-time timer; the timer stops when
 * the call returns or throws.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace TELVIBEX.Window
{
    /// <summary>Red-light style, offset and scale settings with a preview; bind via <see cref="Load"/> / <see cref="Save"/>.</summary>
    public partial class RedLightParametersView : UserControl
    {
        /// <summary>Last loaded settings, used as the baseline for the preview.</summary>
        private ConfigParametersSettings _settings;
        /// <summary>
        /// Created on the first start and reused afterwards.
        /// </summary>
        private DispatcherTimer _previewTimer;
        /// <summary>
        /// UTC start time that every tick measures against.
        /// </summary>
        private DateTime _previewStart;

        public RedLightParametersView()
        {
            InitializeComponent();
        }

        /// <summary>Push config values into the UI.</summary>
        /// <param name="s">Source settings.</param>
        public void Load(ConfigParametersSettings s)
        {
            // Keeping s is what lets Preview run; until Load is called, Preview does nothing.
            _settings = s;
            // The enum is cast straight to an index here and back in Save, so the combo's item
            // order must match RedLightStyle's numeric values.
            StyleCombo.SelectedIndex = (int)s.RedLightStyle;
            // Invariant culture keeps this text readable by ParseD whatever the machine locale is.
            SpeedBox.Text = s.RedLightSpeedMmPerSec.ToString(CultureInfo.InvariantCulture);
            PreviewStepBox.Text = s.RedLightPreviewStepMm.ToString(CultureInfo.InvariantCulture);
            PreviewStepError.Visibility = Visibility.Collapsed;
            OffsetXBox.Text = s.RedLightOffsetXMm.ToString("F4", CultureInfo.InvariantCulture);
            OffsetYBox.Text = s.RedLightOffsetYMm.ToString("F4", CultureInfo.InvariantCulture);
            ScaleXBox.Text = s.RedLightScaleX.ToString("F4", CultureInfo.InvariantCulture);
            ScaleYBox.Text = s.RedLightScaleY.ToString("F4", CultureInfo.InvariantCulture);
            BuiltinModeCheck.IsChecked = s.BuiltinRedLightMode;
            AlwaysOnCheck.IsChecked    = s.AlwaysOnRedLight;
            NoRedLightDuringMarkCheck.IsChecked = s.NoRedLightDuringMarking;
            TimerText.Text = "00:00:00.000";
        }

        /// <summary>Write UI values back to the settings object.</summary>
        /// <param name="s">Destination settings.</param>
        public void Save(ConfigParametersSettings s)
        {
            // SelectedIndex is -1 when nothing is selected, and the stored style is then left
            // unchanged.
            if (StyleCombo.SelectedIndex >= 0)
            {
                s.RedLightStyle = (RedLightStyle)StyleCombo.SelectedIndex;
            }

            // Passing the current value as the fallback means unparseable text leaves the setting
            // as it was; no range is checked, so text such as "-5" is stored.
            s.RedLightSpeedMmPerSec = ParseD(SpeedBox.Text, s.RedLightSpeedMmPerSec);
            double step = ParseD(PreviewStepBox.Text, s.RedLightPreviewStepMm);
            // "0" or "-2" parse successfully, so this check keeps non-positive or non-finite steps
            // out of the settings.
            if (double.IsFinite(step) && step > 0)
            {
                s.RedLightPreviewStepMm = step;
            }

            s.RedLightOffsetXMm = ParseD(OffsetXBox.Text, s.RedLightOffsetXMm);
            s.RedLightOffsetYMm = ParseD(OffsetYBox.Text, s.RedLightOffsetYMm);
            s.RedLightScaleX = ParseD(ScaleXBox.Text, s.RedLightScaleX);
            s.RedLightScaleY = ParseD(ScaleYBox.Text, s.RedLightScaleY);
            // IsChecked is a nullable bool, and an indeterminate state counts as false.
            s.BuiltinRedLightMode = BuiltinModeCheck.IsChecked == true;
            s.AlwaysOnRedLight    = AlwaysOnCheck.IsChecked == true;
            s.NoRedLightDuringMarking = NoRedLightDuringMarkCheck.IsChecked == true;
        }

        /// <summary>Preview nudge buttons: move one step in the chosen direction.</summary>
        private void NudgePreview_OnClick(object sender, RoutedEventArgs e)
        {
            // A NaN fallback makes empty or bad text fail the check below rather than silently
            // reusing a stored step.
            double step = ParseD(PreviewStepBox.Text, double.NaN);
            bool valid = double.IsFinite(step) && step > 0;
            PreviewStepError.Visibility = valid ? Visibility.Collapsed : Visibility.Visible;
            if (!valid)
            {
                PreviewStepBox.Focus();
                PreviewStepBox.SelectAll();
                return;
            }

            // Left and Right move X, while Up and Down move Y; Left and Down subtract. For
            // example, X "1.0000" with step 0.5 and Left gives 0.5.
            TextBox target = (sender == PreviewLeft || sender == PreviewRight) ? OffsetXBox : OffsetYBox;
            double sign = (sender == PreviewLeft || sender == PreviewDown) ? -1.0 : 1.0;
            // An unparseable target gives NaN, so after is NaN and the guard below catches it, as
            // it does overflow such as 1e308 + 1e308.
            double before = ParseD(target.Text, double.NaN);
            double after = before + sign * step;
            if (!double.IsFinite(after))
            {
                // Refuse to commit a NaN/Inf offset; leave the box untouched and select it.
                target.Focus();
                target.SelectAll();
                return;
            }

            // G15 drops the F4 padding that Load uses, so after a nudge the box may show a
            // different number of decimals.
            target.Text = after.ToString("G15", CultureInfo.InvariantCulture);
        }

        /// <summary>Run the preview with the current UI values and show the elapsed time.</summary>
        private void Preview_OnClick(object sender, RoutedEventArgs e)
        {
            if (_settings == null)
            {
                return;
            }

            // This copy lets the preview use unsaved edits without touching _settings. Fields not
            // set in it, such as the preview step, keep whatever a new ConfigParametersSettings
            // holds.
            ConfigParametersSettings previewSettings = CloneSettingsFromUi(_settings);
            System.Windows.Window owner = System.Windows.Window.GetWindow(this);
            TimeSpan elapsed;
            try
            {
                elapsed = RedLightPreviewHelper.LaunchPreview(owner, previewSettings, StartPreviewTimer);
            }
            finally
            {
                // Stops the timer even when LaunchPreview throws; the exception still propagates,
                // and TimerText keeps its last tick.
                StopPreviewTimer();
            }

            // A zero or negative result resets the display.
            TimerText.Text = elapsed > TimeSpan.Zero
                ? FormatElapsed(elapsed)
                : "00:00:00.000";
        }

        private void StartPreviewTimer()
        {
            _previewStart = DateTime.UtcNow;
            TimerText.Text = "00:00:00.000";
            // The Tick handler is attached only once, so repeated starts add no duplicate
            // handlers.
            if (_previewTimer == null)
            {
                // 33 ms gives roughly 30 display updates per second.
                _previewTimer = new DispatcherTimer(DispatcherPriority.Normal)
                {
                    Interval = TimeSpan.FromMilliseconds(33),
                };
                _previewTimer.Tick += OnPreviewTimerTick;
            }

            _previewTimer.Start();
        }

        private void StopPreviewTimer()
        {
            if (_previewTimer != null && _previewTimer.IsEnabled)
            {
                _previewTimer.Stop();
            }
        }

        private void OnPreviewTimerTick(object sender, EventArgs e)
        {
            // Elapsed time is measured from the clock rather than counted in ticks, so late ticks
            // cause no drift.
            TimeSpan elapsed = DateTime.UtcNow - _previewStart;
            TimerText.Text = FormatElapsed(elapsed);
        }

        private static string FormatElapsed(TimeSpan elapsed)
        {
            if (elapsed < TimeSpan.Zero)
            {
                elapsed = TimeSpan.Zero;
            }

            // Truncated TotalHours lets durations past a day keep counting: 1 day 1 h 3 min 4.5 s
            // shows as "25:03:04.500".
            int hours = (int)elapsed.TotalHours;
            return $"{hours:D2}:{elapsed.Minutes:D2}:{elapsed.Seconds:D2}.{elapsed.Milliseconds:D3}";
        }

        private ConfigParametersSettings CloneSettingsFromUi(ConfigParametersSettings baseline)
        {
            return new ConfigParametersSettings
            {
                RedLightStyle = StyleCombo.SelectedIndex >= 0
                    ? (RedLightStyle)StyleCombo.SelectedIndex
                    : baseline.RedLightStyle,
                RedLightSpeedMmPerSec = ParseD(SpeedBox.Text, baseline.RedLightSpeedMmPerSec),
                RedLightOffsetXMm = ParseD(OffsetXBox.Text, baseline.RedLightOffsetXMm),
                RedLightOffsetYMm = ParseD(OffsetYBox.Text, baseline.RedLightOffsetYMm),
                RedLightScaleX = ParseD(ScaleXBox.Text, baseline.RedLightScaleX),
                RedLightScaleY = ParseD(ScaleYBox.Text, baseline.RedLightScaleY),
                BuiltinRedLightMode = BuiltinModeCheck.IsChecked == true,
                AlwaysOnRedLight    = AlwaysOnCheck.IsChecked == true,
                NoRedLightDuringMarking = NoRedLightDuringMarkCheck.IsChecked == true,
            };
        }

        /// <summary>
        /// NumberStyles.Float accepts a sign, a decimal point, an exponent and surrounding
        /// whitespace, but no thousands separators, so "1,5" returns the fallback. The invariant
        /// "NaN" and "Infinity" symbols also parse, which is why callers check IsFinite.
        /// </summary>
        private static double ParseD(string text, double fallback)
        {
            return double.TryParse(
                text,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out double v)
                ? v
                : fallback;
        }
    }
}
