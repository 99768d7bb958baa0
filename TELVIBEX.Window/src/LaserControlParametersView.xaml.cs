/*
 * Binds a laser-parameters page to a ConfigParametersSettings object: Load copies settings into
 * the controls and Save parses them back, falling back to the previous value when a box does not
 * parse. The detected board model can lock the laser-type radio buttons, and it chooses a wiring
 * thumbnail that opens a zoomable dialog on double-click. Choosing a laser type switches which
 * sections are visible. Fiber and non-fiber layouts each keep their own PWM and MO-delay boxes,
 * and their text is copied across when the type changes. Device-state changes re-run the lock and
 * wiring logic on the UI thread while the view is loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;       
using TELVIBEX.Core.Laser;
using TELVIBEX.Laser.Protocol.CC3D;           

namespace TELVIBEX.Window
{
    public partial class LaserControlParametersView : UserControl
    {
        /// <summary>
        /// Set while code changes radio buttons or the combo itself, so LaserType_OnChanged and
        /// FiberType_OnChanged return at once instead of reacting to programmatic changes.
        /// </summary>
        private bool _suppress = false;
        /// <summary>
        /// Together with _sharedEditorsAreFiber, records which of the two duplicated editor sets
        /// (fiber or non-fiber PWM/MO delay boxes) currently holds the value the user is editing.
        /// </summary>
        private bool _sharedEditorsInitialized = false;
        private bool _sharedEditorsAreFiber = false;
        /// <summary>
        /// Only set by Load; until then RefreshBoardModelBinding, the mapping and test buttons do
        /// nothing.
        /// </summary>
        private ConfigParametersSettings? _settings;   // ← 缓存引用，供按钮事件使用
        /// <summary>
        /// Working copies of the DA1/DA2 voltage mappings, edited through the mapping dialog and
        /// written back to the settings only by Save.
        /// </summary>
        private List<double>? _da1Voltages;
        private List<double>? _da2Voltages;

        // ── 接线图缩略图 → 双击弹窗 ─────────────────────────────────────
        private string? _currentWiringUri;   // 当前显示的 pack:// 地址 (null=无文件)

        // ★ 可选型号列表：顺序必须与 FiberTypeCombo 的下拉项一致。
        private static readonly FiberLaserModel[] FiberModelOptions = new[]
        {
            FiberLaserModel.IPG_YLP, FiberLaserModel.IPG_YLPM, FiberLaserModel.RAYCUS,
            FiberLaserModel.QUANTEL_M20HF, FiberLaserModel.QUANTEL_M20,
            FiberLaserModel.MANLIGHT_PL, FiberLaserModel.VGEN_YPFL,
            FiberLaserModel.JPT, FiberLaserModel.EO,
            FiberLaserModel.QUANTEL_M20EG, FiberLaserModel.QUANTEL_M30EG, FiberLaserModel.HFB, FiberLaserModel.Orion_Laser,
        };

        /// <summary>
        /// Subscription to device-state changes is tied to Loaded/Unloaded rather than to the
        /// constructor, so an unloaded view is not refreshed by the shared event.
        /// </summary>
        public LaserControlParametersView()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        // ★ 设备状态变化后整页重绑，确保锁定/提示/可见性与设备实际一致。
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Removing before adding keeps exactly one subscription if Loaded is raised again for
            // the same instance.
            LaserDeviceState.Changed -= OnLaserDeviceStateChanged;
            LaserDeviceState.Changed += OnLaserDeviceStateChanged;
            RefreshBoardModelBinding();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
            => LaserDeviceState.Changed -= OnLaserDeviceStateChanged;

        /// <summary>
        /// The event may come from any thread; BeginInvoke queues the refresh asynchronously on the
        /// UI dispatcher instead of touching controls off-thread.
        /// </summary>
        private void OnLaserDeviceStateChanged()
        {
            if (Dispatcher.CheckAccess())
                RefreshBoardModelBinding();
            else
                Dispatcher.BeginInvoke(RefreshBoardModelBinding);
        }

        /// <summary>
        /// Does nothing before Load because the lock step writes the laser type into _settings.
        /// </summary>
        internal void RefreshBoardModelBinding()
        {
            if (_settings == null) return;
            ApplyBoardModelLock();    // 先改型号锁定/可见性
            _ApplyModelWiring();      // 再按锁定后的型号选图
        }

        /// <summary>
        /// Load runs the population under _suppress, and the finally block clears it even if a
        /// control assignment throws; the visibility, enablement, lock and wiring passes run
        /// afterwards, once every control holds its loaded value.
        /// </summary>
        public void Load(ConfigParametersSettings s)
        {
            _settings = s;               // ← 保存
            // Load also mutates the passed settings: pulse-width setting is forced on, as Save
            // does.
            s.EnablePulseWidthSetting = true;
            // Resetting this makes the next SynchronizeSharedParameterEditors call only record the
            // loaded layout, so no stale text is copied over freshly loaded values.
            _sharedEditorsInitialized = false;
            _suppress = true;
            try
            {
                switch (s.LaserType)
                {
                    case LaserDeviceType.CO2: LaserCO2.IsChecked = true; break;
                    case LaserDeviceType.YAG:
                    // UV has no radio of its own and is shown as the YAG option.
                    case LaserDeviceType.UV: LaserYAG.IsChecked = true; break;
                    default: LaserFiber.IsChecked = true; break;
                }

                EnablePwmCheck.IsChecked = s.EnablePwmOutput;
                MaxPwmBox.Text = Fmt(s.MaxPwmKHz);
                MinPwmBox.Text = Fmt(s.MinPwmKHz);
                // Both editor sets get the same loaded values; Save later reads only the set
                // matching the fiber radio.
                FiberMaxPwmBox.Text = Fmt(s.MaxPwmKHz);
                FiberMinPwmBox.Text = Fmt(s.MinPwmKHz);
                NoLaserFeedbackCheck.IsChecked = s.NoLaserFeedback;
                LeakageHandlingCheck.IsChecked = s.LeakageHandling;
                MoOpenDelayBox.Text = Fmt(s.MoOpenDelayMs);
                FiberMoOpenDelayBox.Text = Fmt(s.MoOpenDelayMs);
                FiberPrrHighWidthBox.Text = Fmt(s.FiberPrrHighWidthUs, "F3");
                Cc3dFiberPrrContinuousCheck.IsChecked = s.Cc3dFiberPrrContinuous;
                FiberPrrHighWidthBox.IsEnabled = !s.Cc3dFiberPrrContinuous;
                Cc3dFiberPowerLatchBox.Text = Fmt(s.Cc3dFiberPowerLatchUs);
                Cc3dFiberFirstPulseSuppressionCheck.IsChecked = s.Cc3dFiberFirstPulseSuppressionEnabled;
                Cc3dFiberFirstPulseSuppressionBox.Text = Fmt(s.Cc3dFiberFirstPulseSuppressionUs);
                Cc3dAnalogEnabled.IsChecked = s.Cc3dFiberAnalogOutputEnabled;
                // ToList copies the lists, so edits made through the mapping dialog stay out of
                // the settings until Save.
                _da1Voltages = s.Cc3dDa1VoltageMapping?.ToList();
                _da2Voltages = s.Cc3dDa2VoltageMapping?.ToList();
                var (da1Code, da2Code) = CC3DAnalogPowerOutput.ResolveSavedEndpoints(
                    s.Cc3dDa1CodeAt4V,
                    s.Cc3dDa2CodeAt4V);
                // A resolved code of 0 or less is shown as an empty box; for example code 512
                // displays as 512*4/1023 = "2.002".
                Cc3dDa1VoltageBox.Text = AnalogEndpointVoltageText(da1Code);
                Cc3dDa2VoltageBox.Text = AnalogEndpointVoltageText(da2Code);
                Cc3dDa1FullScaleBox.Text = Fmt(s.Cc3dDa1FullScaleVolts, "F3");
                Cc3dDa2FullScaleBox.Text = Fmt(s.Cc3dDa2FullScaleVolts, "F3");
                // IndexOf returns -1 for a model missing from FiberModelOptions, which leaves the
                // combo without a selection; Save then keeps the stored FiberModel.
                FiberTypeCombo.SelectedIndex = FiberModelToComboIndex(s.FiberModel);

                EnablePreIonCheck.IsChecked = s.EnablePreIonization;
                PreIonPwBox.Text = Fmt(s.PreIonPulseWidthUs);
                PreIonFreqBox.Text = Fmt(s.PreIonPulseFreqKHz, "F3");
                EnablePowerRampCheck.IsChecked = s.EnablePowerRamp;
                StartPowerBox.Text = Fmt(s.StartPowerPercent, "F1");
                PowerIncrementBox.Text = Fmt(s.PowerIncrementPercent, "F1");

                EnableVioletCheck.IsChecked = s.EnableVioletFirstPulseSuppression;
                FirstPulseSuppressBox.Text = Fmt(s.FirstPulseSuppressUs);
                OpenQAfterSuppressCheck.IsChecked = s.OpenQSwitchAfterSuppress;
                InvertPulseWidthCheck.IsChecked = s.InvertPulseWidth;
                UvSimulateRedCheck.IsChecked = s.UvSimulateRedMode;

                MinQPulseBox.Text = Fmt(s.MinQPulseWidthUs);
                MaxQPulseBox.Text = Fmt(s.MaxQPulseWidthUs);
            }
            finally { _suppress = false; }

            SynchronizeSharedParameterEditors();
            ApplyLaserTypeVisibility();
            ApplyEnablement();
            ApplyBoardModelLock();   // ★ 型号决定：锁定激光类型、按型号给出接线图
            _ApplyModelWiring();
        }

        // ======================================================================
        //  ★★★ 主板型号决定激光类型（锁定单选 + 按型号给出接线图）
        // ======================================================================
        private void ApplyBoardModelLock()
        {
            // When the board code locks the type, the settings object is updated first and the
            // radio set under _suppress, so LaserType_OnChanged does not re-enter; shared editors,
            // visibility and enablement are then refreshed explicitly here instead.
            var code = LaserDeviceState.BoardModelCode;

            // An unlocked code re-enables all three radios, undoing an earlier lock from a
            // previous board.
            if (!BoardModelInfo.LocksLaserType(code))
            {
                // 未识别/老固件：保留原有人工选择能力
                LaserCO2.IsEnabled = LaserYAG.IsEnabled = LaserFiber.IsEnabled = true;
                LaserLockHint.Visibility = Visibility.Collapsed;
                return;
            }

            // 型号决定 → 强制单选 + 灰掉另外两项
            if (_settings != null)
                _settings.SynchronizeLaserTypeFromBoardModel(code);

            _suppress = true;
            try
            {
                // No default branch: a kind other than these three leaves the current radio
                // selection unchanged while the radios are still disabled below.
                switch (BoardModelInfo.LaserKindOf(code))
                {
                    case BoardModelInfo.LaserKind.Fiber: LaserFiber.IsChecked = true; break;
                    case BoardModelInfo.LaserKind.YAG:   LaserYAG.IsChecked = true; break;
                    case BoardModelInfo.LaserKind.CO2:   LaserCO2.IsChecked = true; break;
                }
            }
            finally { _suppress = false; }
            SynchronizeSharedParameterEditors();

            LaserCO2.IsEnabled = LaserYAG.IsEnabled = LaserFiber.IsEnabled = false;

            var laserLabel = BoardModelInfo.Laser(code);
            var model = LaserDeviceState.BoardModel;          // 例如 CS2DCO2（用于说明是哪块板）
            // Without a reported model name a generic board phrase is used in the hint; otherwise
            // the name is formatted into the localized text.
            var board = string.IsNullOrEmpty(model)
                ? TELVIBEX.Resources.Localization.Tr.T("LaserCtl_ThisBoard")
                : string.Format(TELVIBEX.Resources.Localization.Tr.T("LaserCtl_ThisBoardModel"), model);
            LaserLockHint.Text = string.Format(TELVIBEX.Resources.Localization.Tr.T("LaserCtl_LockHint"), board, laserLabel);
            LaserLockHint.Visibility = Visibility.Visible;

            ApplyLaserTypeVisibility();   // 锁定类型后让激光相关分区正确隐藏/显示
            ApplyEnablement();
        }
        // ======================================================================

        public void Save(ConfigParametersSettings s)
        {
            // The laser type comes only from the radios: CO2, then YAG, otherwise Fiber.
            s.SetLaserTypePreservingOptics(LaserCO2.IsChecked == true ? LaserDeviceType.CO2
                                      : LaserYAG.IsChecked == true ? LaserDeviceType.YAG
                                                                    : LaserDeviceType.Fiber);

            s.EnablePwmOutput = EnablePwmCheck.IsChecked == true;

            // Selects which duplicated editor set is authoritative for PWM range and MO delay.
            var fiber = LaserFiber.IsChecked == true;
            s.Cc3dFiberAnalogOutputEnabled = Cc3dAnalogEnabled.IsChecked == true;
            s.Cc3dDa1VoltageMapping = _da1Voltages?.ToList();
            s.Cc3dDa2VoltageMapping = _da2Voltages?.ToList();
            s.Cc3dDa1CodeAt4V = ParseAnalogEndpointVoltage(Cc3dDa1VoltageBox.Text);
            s.Cc3dDa2CodeAt4V = ParseAnalogEndpointVoltage(Cc3dDa2VoltageBox.Text);
            // A blank or unparsable full-scale box stores NaN rather than keeping the old value.
            s.Cc3dDa1FullScaleVolts = ParseD(Cc3dDa1FullScaleBox.Text, double.NaN);
            s.Cc3dDa2FullScaleVolts = ParseD(Cc3dDa2FullScaleBox.Text, double.NaN);
            s.MaxPwmKHz = fiber ? ParseD(FiberMaxPwmBox.Text, s.MaxPwmKHz) : ParseD(MaxPwmBox.Text, s.MaxPwmKHz);
            s.MinPwmKHz = fiber ? ParseD(FiberMinPwmBox.Text, s.MinPwmKHz) : ParseD(MinPwmBox.Text, s.MinPwmKHz);
            // Reversed bounds are swapped only when both are positive, e.g. min 50 and max 20
            // become min 20 and max 50; a zero bound is never swapped.
            if (s.MinPwmKHz > 0 && s.MaxPwmKHz > 0 && s.MinPwmKHz > s.MaxPwmKHz)
                (s.MinPwmKHz, s.MaxPwmKHz) = (s.MaxPwmKHz, s.MinPwmKHz);
            s.NoLaserFeedback = NoLaserFeedbackCheck.IsChecked == true;
            s.LeakageHandling = LeakageHandlingCheck.IsChecked == true;
            s.MoOpenDelayMs = fiber ? ParseD(FiberMoOpenDelayBox.Text, s.MoOpenDelayMs) : ParseD(MoOpenDelayBox.Text, s.MoOpenDelayMs);
            // When no combo item is selected the existing FiberModel is kept.
            if (TryGetSelectedFiberModel(out var fm))
                s.FiberModel = fm;
            // 光纤 PRR 脉冲高电平：限制在 1/48us ~ 1ms。
            s.FiberPrrHighWidthUs = Math.Min(1000.0,
                Math.Max(0.020833333333333332,
                         ParseD(FiberPrrHighWidthBox.Text, s.FiberPrrHighWidthUs)));
            // Clamped example: typing 5000 stores 1000.0, and typing 0 stores the lower limit.
            s.Cc3dFiberPrrContinuous = Cc3dFiberPrrContinuousCheck.IsChecked == true;
            s.Cc3dFiberPowerLatchUs = ParseD(Cc3dFiberPowerLatchBox.Text, s.Cc3dFiberPowerLatchUs);
            s.Cc3dFiberFirstPulseSuppressionEnabled = Cc3dFiberFirstPulseSuppressionCheck.IsChecked == true;
            s.Cc3dFiberFirstPulseSuppressionUs = ParseD(Cc3dFiberFirstPulseSuppressionBox.Text,
                s.Cc3dFiberFirstPulseSuppressionUs);

            s.EnablePreIonization = EnablePreIonCheck.IsChecked == true;
            s.PreIonPulseWidthUs = ParseD(PreIonPwBox.Text, s.PreIonPulseWidthUs);
            s.PreIonPulseFreqKHz = ParseD(PreIonFreqBox.Text, s.PreIonPulseFreqKHz);
            s.EnablePowerRamp = EnablePowerRampCheck.IsChecked == true;
            // Start power is held to 0..100 percent; the increment to -100..100, so "150" saves as
            // 100.
            s.StartPowerPercent = Math.Max(0, Math.Min(100, ParseD(StartPowerBox.Text, s.StartPowerPercent)));
            s.PowerIncrementPercent = Math.Max(-100, Math.Min(100, ParseD(PowerIncrementBox.Text, s.PowerIncrementPercent)));

            s.EnableVioletFirstPulseSuppression = EnableVioletCheck.IsChecked == true;
            s.FirstPulseSuppressUs = ParseD(FirstPulseSuppressBox.Text, s.FirstPulseSuppressUs);
            s.OpenQSwitchAfterSuppress = OpenQAfterSuppressCheck.IsChecked == true;
            s.InvertPulseWidth = InvertPulseWidthCheck.IsChecked == true;
            s.EnablePulseWidthSetting = true;
            s.UvSimulateRedMode = UvSimulateRedCheck.IsChecked == true;
            s.MinQPulseWidthUs = ParseD(MinQPulseBox.Text, s.MinQPulseWidthUs);
            s.MaxQPulseWidthUs = ParseD(MaxQPulseBox.Text, s.MaxQPulseWidthUs);
        }

        // ---------------- 联动显隐 ----------------
        private void LaserType_OnChanged(object sender, RoutedEventArgs e)
        {
            // Ignores changes made by Load or ApplyBoardModelLock; only user clicks trigger the
            // refresh chain, which ends with the wiring picture since its choice depends on the
            // radio.
            if (_suppress) return;
            SynchronizeSharedParameterEditors();
            ApplyLaserTypeVisibility();
            ApplyEnablement();
            _ApplyModelWiring();
        }

        /// <summary>
        /// On the first call after Load it only records which layout is active. On a real switch it
        /// copies the three values from the layout being left to the one being entered, e.g. going
        /// from fiber to CO2 copies FiberMaxPwmBox into MaxPwmBox, so typed values follow the user
        /// across layouts.
        /// </summary>
        private void SynchronizeSharedParameterEditors()
        {
            var fiber = LaserFiber.IsChecked == true;
            if (!_sharedEditorsInitialized)
            {
                _sharedEditorsInitialized = true;
                _sharedEditorsAreFiber = fiber;
                return;
            }

            if (_sharedEditorsAreFiber == fiber)
                return;

            if (_sharedEditorsAreFiber)
            {
                MaxPwmBox.Text = FiberMaxPwmBox.Text;
                MinPwmBox.Text = FiberMinPwmBox.Text;
                MoOpenDelayBox.Text = FiberMoOpenDelayBox.Text;
            }
            else
            {
                FiberMaxPwmBox.Text = MaxPwmBox.Text;
                FiberMinPwmBox.Text = MinPwmBox.Text;
                FiberMoOpenDelayBox.Text = MoOpenDelayBox.Text;
            }

            _sharedEditorsAreFiber = fiber;
        }

        /// <summary>
        /// Converts a 0..1023 code to volts over a 4 V window with three decimals.
        /// </summary>
        private static string AnalogEndpointVoltageText(int code)
        {
            if (code <= 0) return "";
            return Fmt(code * 4.0 / 1023.0, "F3");
        }

        /// <summary>
        /// Inverse of AnalogEndpointVoltageText: blank, non-finite, negative or above-4 V input
        /// gives 0, which then displays as an empty box; "2.5" gives 2.5*1023/4 = 639.375, rounded
        /// to 639, which shows again as "2.499".
        /// </summary>
        private static int ParseAnalogEndpointVoltage(string text)
        {
            var volts = ParseD(text, double.NaN);
            const double window = 4.0;
            if (!double.IsFinite(volts) || volts < 0 || volts > window)
                return 0;
            return (int)Math.Round(volts
                * 1023.0 / window,
                MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Fiber shows its own full panel and the analog panel and returns before the per-type
        /// controls of the main body are set, since that body is collapsed.
        /// </summary>
        private void ApplyLaserTypeVisibility()
        {
            bool co2 = LaserCO2.IsChecked == true;
            bool fiber = LaserFiber.IsChecked == true;
            bool yag = LaserYAG.IsChecked == true;   // YAG 与 UV 共用同一选项

            MainBodyGrid.Visibility = fiber ? Visibility.Collapsed : Visibility.Visible;
            FiberFullPanel.Visibility = fiber ? Visibility.Visible : Visibility.Collapsed;
            Cc3dAnalogPanel.Visibility = fiber ? Visibility.Visible : Visibility.Collapsed;

            if (fiber)
                return;

            EnablePwmCheck.Visibility = fiber ? Visibility.Collapsed : Visibility.Visible;
            // PWM power mapping and pre-ionisation/power ramp are CO2-only here; Q-switch groups
            // and the UV simulate-red option follow the YAG radio.
            PwmPowerMappingButton.Visibility = co2 || fiber ? Visibility.Visible : Visibility.Collapsed;
            PreIonPanel.Visibility = co2 ? Visibility.Visible : Visibility.Collapsed;
            EnablePowerRampCheck.Visibility = co2 ? Visibility.Visible : Visibility.Collapsed;
            PowerRampFieldsPanel.Visibility = co2 ? Visibility.Visible : Visibility.Collapsed;

            SwitchGroup.Visibility = (yag || fiber) ? Visibility.Visible : Visibility.Collapsed;
            QPulseGroup.Visibility = (yag || fiber) ? Visibility.Visible : Visibility.Collapsed;
            UvSimulateRedCheck.Visibility = yag ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ApplyEnablement()
        {
            // PWM counts as on when its checkbox is not visible, so fields are not greyed out for
            // layouts that hide that switch.
            bool pwmOn = EnablePwmCheck.Visibility != Visibility.Visible || EnablePwmCheck.IsChecked == true;
            MaxPwmBox.IsEnabled = pwmOn;
            MinPwmBox.IsEnabled = pwmOn;
            PwmPowerMappingButton.IsEnabled = pwmOn;

            EnablePreIonCheck.IsEnabled = pwmOn;
            bool preOn = pwmOn && EnablePreIonCheck.IsChecked == true;
            PreIonPwBox.IsEnabled = preOn;
            PreIonFreqBox.IsEnabled = preOn;

            // Power-ramp fields depend on PWM and the ramp checkbox only for CO2; for other types
            // they are left enabled, though ApplyLaserTypeVisibility hides them.
            if (LaserCO2.IsChecked == true)
            {
                EnablePowerRampCheck.IsEnabled = pwmOn;
                bool rampOn = pwmOn && EnablePowerRampCheck.IsChecked == true;
                StartPowerBox.IsEnabled = rampOn;
                PowerIncrementBox.IsEnabled = rampOn;
            }
            else
            {
                EnablePowerRampCheck.IsEnabled = true;
                StartPowerBox.IsEnabled = true;
                PowerIncrementBox.IsEnabled = true;
            }

            FirstPulseSuppressBox.IsEnabled = EnableVioletCheck.IsChecked == true;
            // Null check guards the case where this runs before the fiber suppression box has been
            // created.
            if (Cc3dFiberFirstPulseSuppressionBox != null)
                Cc3dFiberFirstPulseSuppressionBox.IsEnabled = Cc3dFiberFirstPulseSuppressionCheck.IsChecked == true;
        }

        private void Pwm_OnToggled(object sender, RoutedEventArgs e) => ApplyEnablement();
        private void PreIon_OnToggled(object sender, RoutedEventArgs e) => ApplyEnablement();
        private void PowerRamp_OnToggled(object sender, RoutedEventArgs e) => ApplyEnablement();
        private void VioletFirstPulse_OnToggled(object sender, RoutedEventArgs e) => ApplyEnablement();

        /// <summary>
        /// The same button opens the DA voltage mapping for fiber and the percent power mapping
        /// otherwise; the percent dialog's result is not read here.
        /// </summary>
        private void PowerMapping_OnClick(object sender, RoutedEventArgs e)
        {
            if (LaserFiber.IsChecked == true)
            {
                AnalogMapping_OnClick(sender, e);
                return;
            }

            if (_settings == null) return;
            var dlg = new PowerMappingDialog(_settings.PowerMappingPercents) { Owner = System.Windows.Window.GetWindow(this) };
            dlg.ShowDialog();
        }

        private void AnalogMapping_OnClick(object sender, RoutedEventArgs e)
        {
            EditVoltageMapping(dialog => dialog.ShowDialog());
        }

        /// <summary>
        /// The delegate decides how the dialog is shown and its return value is the dialog result;
        /// the working lists are replaced only when it returns true, and ToList keeps them separate
        /// from the dialog's lists.
        /// </summary>
        internal void EditVoltageMapping(Func<Cc3dVoltageMappingDialog, bool?> showDialog)
        {
            var dlg = new Cc3dVoltageMappingDialog(_da1Voltages, _da2Voltages) { Owner = System.Windows.Window.GetWindow(this) };
            if (showDialog(dlg) == true)
            {
                _da1Voltages = dlg.Da1Voltages?.ToList();
                _da2Voltages = dlg.Da2Voltages?.ToList();
            }
        }

        // ======================================================================
        //  ★★★ 接线缩略图：随 (板卡型号 × UI 语言) 自适应 ★★★
        //    CS 系列按型号自带的激光后缀选图，CC 系列按当前激光类型选项选图。
        // ======================================================================
        private string? _ModelWiringUri(int code)
        {
            // 非 CS/CC 系列直接不显示接线图
            var series = BoardModelInfo.Series(code);
            // CS boards take the laser suffix from the model code itself; CC boards take it from
            // the selected radio, so a CC diagram changes when the user switches type.
            if (series != "CS" && series != "CC") return null;
            var board = series == "CS" ? "CS2D" : "CC2D";
            var suffix = series == "CS" ? BoardModelInfo.LaserSuffix(code) : _SelectedLaserSuffix();
            // A null or empty suffix means no diagram.
            if (string.IsNullOrEmpty(suffix)) return null;
            return LaserWiringGuideView.BuildDiagramUri(
                TELVIBEX.Resources.Localization.LangManager.CurrentPackId, board, suffix);
        }

        /// <summary>CC2D 型号本身不含激光波长，沿用同一个激光类型选项派生文件后缀。</summary>
        private string? _SelectedLaserSuffix()
        {
            if (LaserCO2.IsChecked == true) return "CO2";
            // The YAG radio maps to the "UV" diagram suffix.
            if (LaserYAG.IsChecked == true) return "UV";
            if (LaserFiber.IsChecked == true) return "Fiber";
            return null;
        }

        private void _ApplyModelWiring()
        {
            var code = LaserDeviceState.BoardModelCode;
            var uri = _ModelWiringUri(code);
            // 组标题带上板卡型号名
            var header = string.Format(TELVIBEX.Resources.Localization.Tr.T("LaserCtl_WiringHeader"), BoardModelInfo.ModelName(code));
            // Cleared first so that, if every section ends up hidden, a double-click opens
            // nothing; _SetWiring sets it again for the section that loads.
            _currentWiringUri = null;          // 初始无图，双击不弹窗
            bool co2 = LaserCO2.IsChecked == true, yag = LaserYAG.IsChecked == true, fiber = LaserFiber.IsChecked == true;
            // The one URI is passed only to the section of the checked laser type; the other two
            // sections receive null and collapse.
            _SetWiring(ModelWiringGroup, WiringThumb, co2 ? uri : null, header);
            _SetWiring(YagWiringGroup, YagWiringThumb, yag ? uri : null, header);
            _SetWiring(FiberWiringGroup, FiberWiringThumb, fiber ? uri : null, header);
        }

        /// <summary>按 uri 设置某个分区的缩略图：可见性 + 标题 + 缓存可点击目标；加载失败或无 uri 则隐藏 GroupBox。</summary>
        private void _SetWiring(GroupBox? group, Image? img, string? uri, string label)
        {
            // A null group is skipped; a null uri collapses the section.
            if (group == null) return;
            if (uri == null)
            {
                group.Visibility = Visibility.Collapsed;
                return;
            }
            try
            {
                // Any exception here, including a malformed URI, collapses the section and leaves
                // _currentWiringUri unchanged.
                img!.Source = new BitmapImage(new Uri(uri, UriKind.Absolute));
                group.Header = label;
                group.Visibility = Visibility.Visible;
                _currentWiringUri = uri;
            }
            catch (Exception)
            {
                // 资源丢失时不弹异常，直接隐藏该分区
                group.Visibility = Visibility.Collapsed;
            }
        }

        // ★ 打开可自由缩放/平移的接线图查看弹窗
        private void _OpenWiringDialog()
        {
            // Nothing opens until some section has loaded its image.
            if (string.IsNullOrEmpty(_currentWiringUri)) return;

            var dlg = LaserWiringDialog.ForImage(_currentWiringUri);
            dlg.Owner = System.Windows.Window.GetWindow(this);
            dlg.ShowDialog();
        }

        /// <summary>缩略图外壳 Border（Cursor=Hand）双击触发；图自身 IsHitTestVisible=False 不遮挡。</summary>
        private void ViewWiring_OnThumbDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // ClickCount is 2 or more on a double-click, so single clicks on the thumbnail are
            // ignored.
            if (e.ClickCount >= 2) _OpenWiringDialog();
        }

        private void FiberType_OnChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skipped during Load so that loading settings does not push a fiber model into the
            // runtime device state.
            if (_suppress) return;
            // The model written to the settings comes from the selected index via
            // FiberModelOptions, while the runtime state gets the item's displayed text.
            if (FiberTypeCombo.SelectedItem is not ComboBoxItem item) return;
            var name = item.Content?.ToString();
            if (string.IsNullOrEmpty(name)) return;
            if (_settings != null && TryGetSelectedFiberModel(out var fm))
                _settings.FiberModel = fm;
            // ★ 即时写入运行态
            if (_settings != null && TryGetSelectedFiberModel(out var fm2))
                _settings.FiberModel = fm2;
            LaserDeviceState.CurrentFiberModel = name;
        }

        /// <summary>
        /// -1 when the model is not in the option list.
        /// </summary>
        private static int FiberModelToComboIndex(FiberLaserModel model)
        {
            return Array.IndexOf(FiberModelOptions, model);
        }

        private bool TryGetSelectedFiberModel(out FiberLaserModel model)
        {
            // The null-conditional tolerates a call before the combo exists; any index outside the
            // option array returns false with IPG_YLP as a placeholder that callers ignore.
            var index = FiberTypeCombo?.SelectedIndex ?? -1;
            if (index >= 0 && index < FiberModelOptions.Length)
            {
                model = FiberModelOptions[index];
                return true;
            }

            model = FiberLaserModel.IPG_YLP;
            return false;
        }

        private void TestAnalog_OnClick(object sender, RoutedEventArgs e)
        {
            // Save runs first so the dialog works on the values currently typed; this commits them
            // into the cached settings even if the dialog is cancelled.
            if (_settings == null) return;
            Save(_settings);
            var dlg = new TestLaserDialog(_settings, analogOnly: true) { Owner = System.Windows.Window.GetWindow(this) };
            if (dlg.ShowDialog() == true)
            {
                // After a true result, the full-scale boxes are refreshed from _settings so values
                // changed there while the dialog was open appear in the view.
                Cc3dDa1FullScaleBox.Text = Fmt(_settings.Cc3dDa1FullScaleVolts, "F3");
                Cc3dDa2FullScaleBox.Text = Fmt(_settings.Cc3dDa2FullScaleVolts, "F3");
            }
        }

        /// <summary>「测试当前选中的激光」——实机出光验证（含光纤）。
        /// 模拟量单路电压/标刻参数仍走 TestAnalog_OnClick。</summary>
        private void TestLaser_OnClick(object sender, RoutedEventArgs e)
        {
            if (_settings == null) return;
            Save(_settings);
            var dlg = new TestLaserDialog(_settings, analogOnly: false) { Owner = System.Windows.Window.GetWindow(this) };
            if (dlg.ShowDialog() == true)
            {
                // Only a fiber laser type refreshes the boxes afterwards, adding the PRR width and
                // continuous flag to the full-scale values.
                if (_settings.LaserType == LaserDeviceType.Fiber)
                {
                    Cc3dDa1FullScaleBox.Text = Fmt(_settings.Cc3dDa1FullScaleVolts, "F3");
                    Cc3dDa2FullScaleBox.Text = Fmt(_settings.Cc3dDa2FullScaleVolts, "F3");
                    FiberPrrHighWidthBox.Text = Fmt(_settings.FiberPrrHighWidthUs, "F3");
                    Cc3dFiberPrrContinuousCheck.IsChecked = _settings.Cc3dFiberPrrContinuous;
                }
            }
        }

        /// <summary>
        /// Continuous PRR mode makes the high-level width irrelevant, so its box is disabled; the
        /// null check covers calls before the box exists.
        /// </summary>
        private void FiberPrrMode_OnChanged(object sender, RoutedEventArgs e)
        {
            if (FiberPrrHighWidthBox != null)
                FiberPrrHighWidthBox.IsEnabled = Cc3dFiberPrrContinuousCheck.IsChecked != true;
        }

        /// <summary>
        /// Invariant culture keeps a dot decimal separator regardless of UI language, matching
        /// ParseD.
        /// </summary>
        private static string Fmt(double v, string format = "G") => v.ToString(format == "G" ? "G" : format, System.Globalization.CultureInfo.InvariantCulture);
        /// <summary>
        /// NumberStyles.Float allows a sign, decimals and an exponent but no thousands separators,
        /// so "1,5" fails; infinity and NaN are also rejected, and the fallback is returned.
        /// </summary>
        private static double ParseD(string text, double fallback)
            => double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double v) && double.IsFinite(v) ? v : fallback;
    }
}
