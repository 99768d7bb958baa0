/*
 * A WPF panel that copies a ConfigParametersSettings into text boxes and checkboxes in Load and
 * back into the settings in Save. It also shows lifetime processing statistics and the document
 * storage timer status. The two speed boxes are checked when they lose focus, and an invalid entry
 * reverts to the last accepted value kept in the two rollback fields. Save parses every numeric
 * box leniently and keeps a setting's old value when its text is not a finite number.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using TELVIBEX.Core;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window
{
    public partial class OtherParametersView : UserControl
    {
        // 上一次合法的值，用于校验失败后回滚（仅速度参数支持回滚）
        // Last valid values for rollback (only for speed parameters)
        private double _lastValidMaxSpeed = 10000.0;
        /// <summary>
        /// These defaults apply only until Load replaces them with the loaded speeds.
        /// </summary>
        private double _lastValidMinSpeed = 1.0;

        public OtherParametersView()
        {
            InitializeComponent();
            // Both speed boxes share one handler, which tells them apart by reference.
            MaxSpeedBox.LostFocus += OnSpeedBoxLostFocus;
            MinSpeedBox.LostFocus += OnSpeedBoxLostFocus;
        }

        /// <summary>
        /// Load seeds the rollback fields with the loaded speeds, so a first invalid entry reverts
        /// to them. Speeds are shown in invariant F3 format, so 12.5 appears as "12.500".
        /// </summary>
        public void Load(ConfigParametersSettings s)
        {
            StartDelayBox.Text = s.StartMarkDelayMs.ToString(CultureInfo.InvariantCulture);
            EndDelayBox.Text = s.EndMarkDelayMs.ToString(CultureInfo.InvariantCulture);
            MaxSpeedBox.Text = s.MaxSpeedMmPerS.ToString("F3", CultureInfo.InvariantCulture);
            MinSpeedBox.Text = s.MinSpeedMmPerS.ToString("F3", CultureInfo.InvariantCulture);
            _lastValidMaxSpeed = s.MaxSpeedMmPerS;
            _lastValidMinSpeed = s.MinSpeedMmPerS;
            ShowStartDlgCheck.IsChecked = s.ShowStartMarkDialog;
            AutoResetCountCheck.IsChecked = s.AutoResetPartCount;
            DisableAfterTargetCheck.IsChecked = s.LimitProcessingByTargetCount;
            UpdateStorageStatus();
            // A fresh LifetimeStatistics is used when there is no current context or nothing is
            // stored.
            var stats = AppContext.Current?.LoadLocalSettings<LifetimeStatistics>(
                    nameof(LifetimeStatistics))
                ?? new LifetimeStatistics();
            TotalTimeBox.Text = stats.TotalProcessingTimeMs.ToString(
                CultureInfo.InvariantCulture);
            TotalPartsBox.Text = stats.TotalProcessedPartCount.ToString(
                CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Save applies only ParseD's finite-number check. The positive-speed rule is enforced only
        /// by the focus-out handler.
        /// </summary>
        public void Save(ConfigParametersSettings s)
        {
            s.StartMarkDelayMs = ParseD(StartDelayBox.Text, s.StartMarkDelayMs);
            s.EndMarkDelayMs = ParseD(EndDelayBox.Text, s.EndMarkDelayMs);
            s.MaxSpeedMmPerS = ParseD(MaxSpeedBox.Text, s.MaxSpeedMmPerS);
            s.MinSpeedMmPerS = ParseD(MinSpeedBox.Text, s.MinSpeedMmPerS);
            // A checkbox that is unchecked or in the null (indeterminate) state saves as false.
            s.ShowStartMarkDialog = ShowStartDlgCheck.IsChecked ?? false;
            s.AutoResetPartCount = AutoResetCountCheck.IsChecked ?? false;
            s.LimitProcessingByTargetCount = DisableAfterTargetCheck.IsChecked ?? false;
        }

        /// <summary>
        /// Selects the status text: off when the effective timer's first item is false, otherwise
        /// on, with separate texts for shared and legacy timer settings.
        /// </summary>
        private void UpdateStorageStatus()
        {
            var context = CoreContext.Current;
            var preferences = context?.StoragePreferences ?? new DocumentStoragePreferences();
            var timer = preferences.EffectiveTimer(context?.Workspace);
            StorageStatus.Text = Tr.T(timer.Item1
                ? (preferences.UseSharedTimerSettings
                    ? "Storage_TimerOn" : "Storage_LegacyTimerOn")
                : "Storage_TimerOff");
        }

        private void OpenStorageSettings_OnClick(object sender, RoutedEventArgs e)
        {
            SystemParametersDialog.ShowIfAllowed(
                System.Windows.Window.GetWindow(this), showStorage: true);
            // Refreshes the status after the dialog closes, so changes made in it are shown.
            UpdateStorageStatus();
        }

        /// <summary>
        /// Parses with invariant culture and Float style, so "1e3" gives 1000, while "1,5", NaN and
        /// infinity fall back to the old value.
        /// </summary>
        private static double ParseD(string? text, double fallback)
            => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
               && double.IsFinite(v) ? v : fallback;

        /// <summary>
        /// 速度参数文本框失焦时严格校验：非数值、非正数或越界时弹窗提示并回滚为上一次合法值。
        /// On focus-out validation of speed textboxes: reject non-numeric or out-of-range values with a warning and revert.
        /// </summary>
        private void OnSpeedBoxLostFocus(object sender, RoutedEventArgs e)
        {
            var box = (TextBox)sender;
            if (!double.TryParse(box.Text, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var value) || !double.IsFinite(value))
            {
                RevertAndNotify(box, Tr.T("Other_InvalidNumber"));
                return;
            }
            // Zero is rejected as well as negative values.
            if (value <= 0)
            {
                RevertAndNotify(box, Tr.T("Other_SpeedPositive"));
                return;
            }
            // Only an accepted value updates the matching rollback field.
            if (box == MaxSpeedBox) _lastValidMaxSpeed = value;
            else _lastValidMinSpeed = value;
        }

        /// <summary>
        /// Shows the warning first, then restores the box to its last accepted speed in F3 format.
        /// </summary>
        private void RevertAndNotify(TextBox box, string message)
        {
            MessageBox.Show(System.Windows.Window.GetWindow(this), message,
                Tr.T("Other_InputError"), MessageBoxButton.OK, MessageBoxImage.Warning);
            var fallback = box == MaxSpeedBox ? _lastValidMaxSpeed : _lastValidMinSpeed;
            box.Text = fallback.ToString("F3", CultureInfo.InvariantCulture);
        }
    }
}
