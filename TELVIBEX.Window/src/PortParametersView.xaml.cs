/*
 * Edits which physical I/O bit serves each laser signal role in a ConfigParametersSettings object,
 * plus the stop-input, pulse-width and filter settings. Load copies the settings into combo boxes,
 * level toggles, tri-state check boxes and text boxes while _suppress is set, and Save writes the
 * controls back into a settings object. The port lists come from the I/O masks filtered by the
 * board's I/O map, and ports already assigned to a role are always kept in them. Duplicate ports
 * are rejected as they are picked in PortCombo_OnSelectionChanged and again in the static
 * TryValidateSettings, which can take an explicit board map. Each stop input maps its check box
 * state onto one bit in two polarity masks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using TELVIBEX.Core.Laser;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window;

public partial class PortParametersView
{
    /// <summary>
    /// True while this code changes selections itself, so PortCombo_OnSelectionChanged ignores
    /// those changes and raises no conflict warnings for them.
    /// </summary>
    private bool _suppress;
    private ConfigParametersSettings? _settings;

    public PortParametersView() => InitializeComponent();

    /// <summary>
    /// Order matters: masks are migrated before the port lists are built from them, and the lists
    /// are assigned to the combos before _LoadPortRole searches those lists for each stored index.
    /// </summary>
    public void Load(ConfigParametersSettings s)
    {
        _settings = s;
        _suppress = true;
        try
        {
            _MigrateLegacyIoMasks(s);
            // The live hardware service's board code is used when there is one, otherwise the
            // stored device state; a negative code means the board is unknown, and then no
            // "unavailable" suffix is added to labels.
            var boardCode = LaserHardwareServiceFactory.InstanceOrNull?.BoardModelCode
                            ?? LaserDeviceState.BoardModelCode;
            var boardKnown = boardCode >= 0;
            BoardIoMap ioMap = BoardIoMap.ForBoardCode(boardCode);

            // Ports already assigned to a role are forced into the lists, even when the mask or
            // board excludes them, so that _LoadPortRole can select them instead of falling back
            // to NULL, which Save would then store.
            var inputConfigured = _ConfiguredPorts(
                s.DoorInput, s.PauseSignalInput,
                s.LaserReadyInput, s.RedLightInput, s.StartMarkInput);

            var outputConfigured = _ConfiguredPorts(
                s.StopAckOutput, s.LaserPowerOutput, s.RedLightOutput, s.MarkingOutput,
                s.MarkEndOutput1, s.LaserReadyOutput);

            var inputItems = _BuildItems(
                s.InputIoMask, ioMap.AllowsInput, inputConfigured, boardKnown,
                b => ioMap.InputNameForBit(b) ?? $"bit{b}");

            var outputItems = _BuildItems(
                s.OutputIoMask, ioMap.AllowsOutput, outputConfigured, boardKnown,
                b => ioMap.OutputNameForBit(b) ?? $"idx{b}");

            // All combos of one direction share a single item list, so each of them offers every
            // port, and the selection handler catches duplicates.
            foreach (var cb in _InputCombos())
                cb.ItemsSource = inputItems;
            foreach (var cb in _OutputCombos())
                cb.ItemsSource = outputItems;

            StopBit0Label.Text = ioMap.InputNameForBit(0) ?? "0";
            StopBit1Label.Text = ioMap.InputNameForBit(1) ?? "1";
            StopBit2Label.Text = ioMap.InputNameForBit(2) ?? "2";

            // StopIo tri-state
            var checks = _StopIgnoreChecks();
            var textboxes = _StopMsgBoxes();
            // Only stop bits 0 to 2 have rows; a missing or null message entry shows as an empty
            // box.
            for (int i = 0; i < 3; i++)
            {
                checks[i].IsChecked = _GetTriState(s, i);
                textboxes[i].Text = i < s.StopIoMessages.Length ? s.StopIoMessages[i] ?? "" : "";
            }

            // Called explicitly because setting IsChecked to the value it already has raises no
            // state-change event, which would leave the row visuals stale.
            _UpdateStopRowVisuals();

            _LoadPortRole(StopAckPortCombo, StopAckLevelToggle, s.StopAckOutput);
            // Written with the invariant culture so that _ParseInt in Save reads it back the same
            // way.
            StopAckPulseBox.Text = s.StopAckOutput.PulseWidthMs.ToString(CultureInfo.InvariantCulture);

            _LoadPortRole(DoorPortCombo, DoorLevelToggle, s.DoorInput);

            EnablePauseModeCheck.IsChecked = s.EnablePauseMode;
            _LoadPortRole(PausePortCombo, PauseLevelToggle, s.PauseSignalInput);

            _LoadPortRole(LaserReadyOutCombo, LaserReadyOutLevelToggle, s.LaserReadyOutput);
            _LoadPortRole(LaserReadyInCombo, LaserReadyInLevelToggle, s.LaserReadyInput);

            _LoadPortRole(LaserPowerOutCombo, LaserPowerOutLevelToggle, s.LaserPowerOutput);
            _LoadPortRole(RedLightOutCombo, RedLightOutLevelToggle, s.RedLightOutput);
            _LoadPortRole(RedLightInCombo, RedLightInLevelToggle, s.RedLightInput);
            _LoadPortRole(MarkingOutCombo, MarkingOutLevelToggle, s.MarkingOutput);

            _LoadPortRole(MarkEndOutCombo, MarkEndOutLevelToggle, s.MarkEndOutput1);
            MarkEndPulseBox.Text = s.MarkEndOutput1.PulseWidthMs.ToString(CultureInfo.InvariantCulture);

            _LoadPortRole(StartMarkInCombo, StartMarkInLevelToggle, s.StartMarkInput);
            StartMarkPulseModeCheck.IsChecked = s.StartMarkPulseMode;

            FilterTimeBox.Text = s.FilterTimeMs.ToString(CultureInfo.InvariantCulture);
        }
        finally
        {
            // Reset in finally, so an exception during loading cannot leave the selection handler
            // muted for good.
            _suppress = false;
        }
    }

    /// <summary>
    /// Rewrites exact mask values only: output mask 3 (bits 0,1) becomes 0b1100_0011 (bits
    /// 0,1,6,7), and input mask 7 (bits 0 to 2) becomes 0xF (bits 0 to 3). Any other value is left
    /// alone. It also clears output roles that point at index 2 or 3, and leaves input roles
    /// untouched.
    /// </summary>
    internal static void _MigrateLegacyIoMasks(ConfigParametersSettings s)
    {
        if (s.OutputIoMask == 3)
            s.OutputIoMask = 0b1100_0011;
        if (s.InputIoMask == 7)
            s.InputIoMask = 0xF;

        foreach (var role in new[]
                 {
                     s.StopAckOutput, s.MarkEndOutput1, s.MarkingOutput,
                     s.RedLightOutput, s.LaserReadyOutput, s.LaserPowerOutput
                 })
        {
            if (role?.PortIndex is 2 or 3)
                role.PortIndex = null;
        }
    }

    /// <summary>
    /// Array positions match stop bits, so element i belongs to stop bit i in every loop below.
    /// </summary>
    private CheckBox[] _StopIgnoreChecks() => new[] { StopIgnore0Check, StopIgnore1Check, StopIgnore2Check };
    private TextBox[] _StopMsgBoxes() => new[] { StopMsg0Box, StopMsg1Box, StopMsg2Box };
    private TextBlock[] _StopIgnoreLabels() => new[] { StopMsg0IgnoreLabel, StopMsg1IgnoreLabel, StopMsg2IgnoreLabel };

    /// <summary>
    /// The stop masks start from their stored values, so any bit above 2 is kept; only bits 0 to 2
    /// are rewritten from the check boxes.
    /// </summary>
    public void Save(ConfigParametersSettings s)
    {
        ushort hi = s.StopIoHighMask;
        ushort lo = s.StopIoLowMask;

        var checks = _StopIgnoreChecks();
        var textboxes = _StopMsgBoxes();
        // A short message array, which Load accepts, is grown to three entries so every box is kept.
        if (s.StopIoMessages.Length < 3)
        {
            var messages = s.StopIoMessages;
            // Array.Resize pads with nulls, which the loop below then overwrites; an array longer
            // than three keeps its extra entries.
            Array.Resize(ref messages, 3);
            s.StopIoMessages = messages;
        }
        for (int i = 0; i < 3; i++)
        {
            _ApplyTriState(ref hi, ref lo, i, checks[i].IsChecked);
            s.StopIoMessages[i] = textboxes[i].Text ?? "";
        }

        s.StopIoHighMask = hi;
        s.StopIoLowMask = lo;

        _SavePortRole(StopAckPortCombo, StopAckLevelToggle, s.StopAckOutput);
        // Text that does not parse keeps the previous width; out-of-range values are stored as
        // typed and are caught only by TryValidateSettings.
        s.StopAckOutput.PulseWidthMs = _ParseInt(StopAckPulseBox.Text, s.StopAckOutput.PulseWidthMs);

        _SavePortRole(DoorPortCombo, DoorLevelToggle, s.DoorInput);

        s.EnablePauseMode = EnablePauseModeCheck.IsChecked ?? false;
        _SavePortRole(PausePortCombo, PauseLevelToggle, s.PauseSignalInput);

        _SavePortRole(LaserReadyOutCombo, LaserReadyOutLevelToggle, s.LaserReadyOutput);
        _SavePortRole(LaserReadyInCombo, LaserReadyInLevelToggle, s.LaserReadyInput);

        _SavePortRole(LaserPowerOutCombo, LaserPowerOutLevelToggle, s.LaserPowerOutput);
        _SavePortRole(RedLightOutCombo, RedLightOutLevelToggle, s.RedLightOutput);
        _SavePortRole(RedLightInCombo, RedLightInLevelToggle, s.RedLightInput);
        _SavePortRole(MarkingOutCombo, MarkingOutLevelToggle, s.MarkingOutput);

        _SavePortRole(MarkEndOutCombo, MarkEndOutLevelToggle, s.MarkEndOutput1);
        s.MarkEndOutput1.PulseWidthMs = _ParseInt(MarkEndPulseBox.Text, s.MarkEndOutput1.PulseWidthMs);

        _SavePortRole(StartMarkInCombo, StartMarkInLevelToggle, s.StartMarkInput);
        s.StartMarkPulseMode = StartMarkPulseModeCheck.IsChecked ?? false;

        s.FilterTimeMs = _ParseInt(FilterTimeBox.Text, s.FilterTimeMs);
    }

    /// <summary>
    /// When the user picks a port that another combo of the same direction already uses, this combo
    /// is reset to NULL and a warning is shown. For example, with Door on bit 3, picking bit 3 for
    /// Pause puts Pause back to NULL. A Tag other than "Input" means the combo is an output.
    /// </summary>
    private void PortCombo_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppress)
            return;
        if (sender is not ComboBox cb)
            return;
        var selectedIndex = _GetPortIndex(cb);
        // NULL or no selection (-1) can never conflict.
        if (selectedIndex < 0)
            return;

        var isInput = cb.Tag as string == "Input";
        foreach (var other in isInput ? _InputCombos() : _OutputCombos())
        {
            if (ReferenceEquals(other, cb))
                continue;
            if (_GetPortIndex(other) != selectedIndex)
                continue;

            // Suppressed so that the reset below does not re-enter this handler.
            _suppress = true;
            try
            {
                cb.SelectedIndex = 0;
            }
            finally
            {
                _suppress = false;
            }

            var msg = isInput
                ? Strings.Port_Err_InputConflict ?? "Input port conflict"
                : Strings.Port_Err_OutputConflict ?? "Output port conflict";
            MessageBox.Show(
                System.Windows.Window.GetWindow(this),
                msg,
                Strings.CfgParam_Title ?? "Config",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }
    }

    public bool TryValidate(ConfigParametersSettings s, out List<string> errors)
        => TryValidateSettings(s, out errors);

    /// <summary>
    /// Collects every error instead of stopping at the first, and returns true only when the list
    /// is empty. It checks ranges, duplicate indices in each direction, board support, stop
    /// polarity, stop bits on the board, and stop bits against the other inputs.
    /// </summary>
    internal static bool TryValidateSettings(
        ConfigParametersSettings s,
        out List<string> errors,
        BoardIoMap? boardMap = null)
    {
        errors = new List<string>();

        if (s.FilterTimeMs < 0 || s.FilterTimeMs > 1000)
            errors.Add(Strings.Port_Err_FilterRange ?? "Filter time out of range");
        // Both pulse widths must be in 1..10000 ms and share one message.
        if (s.StopAckOutput.PulseWidthMs < 1 || s.StopAckOutput.PulseWidthMs > 10000
            || s.MarkEndOutput1.PulseWidthMs < 1 || s.MarkEndOutput1.PulseWidthMs > 10000)
            errors.Add(Strings.Port_Err_PulseRange ?? "Pulse width out of range");

        // Board-independent: same index cannot serve two roles.
        _ValidateUniqueRoles(errors, Strings.Port_Err_InputConflict ?? "Input port conflict",
            ("DoorInput", s.DoorInput),
            ("PauseSignalInput", s.PauseSignalInput),
            ("LaserReadyInput", s.LaserReadyInput),
            ("RedLightInput", s.RedLightInput),
            ("StartMarkInput", s.StartMarkInput));

        // Enabled laser-alarm outputs join the regular outputs, so an alarm cannot share a bit
        // with them; disabled or null alarms are left out.
        var outputRoles = new List<(string Name, PortRole Role)>
        {
            ("StopAckOutput", s.StopAckOutput),
            ("LaserPowerOutput", s.LaserPowerOutput),
            ("RedLightOutput", s.RedLightOutput),
            ("MarkingOutput", s.MarkingOutput),
            ("MarkEndOutput", s.MarkEndOutput1),
            ("LaserReadyOutput", s.LaserReadyOutput),
        };
        if (s.LaserAlarms != null)
        {
            for (var i = 0; i < s.LaserAlarms.Count; i++)
            {
                var a = s.LaserAlarms[i];
                if (a?.Enabled == true)
                    outputRoles.Add(($"LaserAlarm[{i}].Output", a.Output));
            }
        }

        _ValidateUniqueRoles(errors, Strings.Port_Err_OutputConflict ?? "Output port conflict",
            outputRoles.ToArray());

        // Board must physically support the selected direction.
        if (boardMap == null)
        {
            // With no map passed in, the current board is looked up; an unknown board (negative
            // code) leaves the map null, and every board-specific check is skipped.
            var boardCode = LaserHardwareServiceFactory.InstanceOrNull?.BoardModelCode
                            ?? LaserDeviceState.BoardModelCode;
            if (boardCode >= 0)
                boardMap = BoardIoMap.ForBoardCode(boardCode);
        }

        if (boardMap != null)
        {
            _ValidateBoardRoles(errors, boardMap, isInput: true,
                ("DoorInput", s.DoorInput),
                ("PauseSignalInput", s.PauseSignalInput),
                ("LaserReadyInput", s.LaserReadyInput),
                ("RedLightInput", s.RedLightInput),
                ("StartMarkInput", s.StartMarkInput));
            _ValidateBoardRoles(errors, boardMap, isInput: false,
                outputRoles.ToArray());
        }

        // A bit set in both masks would be high- and low-active at once. For example, high 0x0001
        // and low 0x0003 give 0x0001. Save never produces this, because _ApplyTriState clears both
        // masks before setting one.
        var stopPolarityConflict = (ushort)(s.StopIoHighMask & s.StopIoLowMask);
        if (stopPolarityConflict != 0)
            errors.Add($"Stop input polarity conflict: mask 0x{stopPolarityConflict:X4}");

        var stopMask = (ushort)(s.StopIoHighMask | s.StopIoLowMask);
        if (boardMap != null)
        {
            ushort stopAllowed = 0;
            foreach (var p in boardMap.Inputs)
                stopAllowed |= (ushort)(1 << p.Bit);
            // Example: stop mask 0x0007 on a board whose inputs are bits 0 and 1 gives allowed
            // 0x0003 and unusable 0x0004.
            var unusable = (ushort)(stopMask & ~stopAllowed);
            if (unusable != 0)
            {
                errors.Add(Tr.F(
                    "Port_CurrentBoardNoStopInputs",
                    boardMap.Series, unusable));
            }
        }

        // Stop inputs cannot share the same physical index as other inputs.
        foreach (var (name, role) in new[]
                 {
                     ("DoorInput", s.DoorInput),
                     ("PauseSignalInput", s.PauseSignalInput),
                     ("LaserReadyInput", s.LaserReadyInput),
                     ("RedLightInput", s.RedLightInput),
                     ("StartMarkInput", s.StartMarkInput),
                 })
        {
            // Null or out-of-range indices are skipped here; _ValidateUniqueRoles has already
            // reported out-of-range input indices.
            if (role?.PortIndex is not { } idx || idx < 0 || idx > 15)
                continue;
            if ((stopMask & (1 << idx)) != 0)
                errors.Add($"{Strings.Port_Err_InputConflict ?? "Input port conflict"}: " +
                           $"StopInput / {name} (bit {idx})");
        }

        return errors.Count == 0;
    }

    /// <summary>
    /// The first role to claim an index owns it, and each later claim adds one error naming the
    /// pair. For example, Door=3, RedLight=3 and StartMark=3 give two errors: Door/RedLight and
    /// Door/StartMark. Unassigned roles are skipped, and indices outside 0..15 are reported and not
    /// recorded.
    /// </summary>
    private static void _ValidateUniqueRoles(
        List<string> errors,
        string message,
        params (string Name, PortRole Role)[] roles)
    {
        var seen = new Dictionary<int, string>();
        foreach (var (name, role) in roles)
        {
            if (role?.PortIndex is not { } idx)
                continue;
            if (idx < 0 || idx > 15)
            {
                errors.Add($"Port index out of range: {name} ({idx})");
                continue;
            }

            if (seen.TryGetValue(idx, out var other))
                errors.Add($"{message}: {other} / {name} (bit {idx})");
            else
                seen[idx] = name;
        }
    }

    /// <summary>
    /// Every assigned index is passed to the board map unchanged; unassigned roles are skipped.
    /// </summary>
    private static void _ValidateBoardRoles(
        List<string> errors,
        BoardIoMap boardMap,
        bool isInput,
        params (string Name, PortRole Role)[] roles)
    {
        foreach (var (name, role) in roles)
        {
            if (role?.PortIndex is not { } idx)
                continue;
            var allowed = isInput
                ? boardMap.AllowsInput(idx)
                : boardMap.AllowsOutput(idx);
            if (!allowed)
            {
                errors.Add(Tr.F(
                    "Port_CurrentBoardNoRole",
                    boardMap.Series,
                    isInput ? Tr.T("Port_Input") : Tr.T("Port_Output"),
                    name,
                    idx));
            }
        }
    }

    private IEnumerable<ComboBox> _InputCombos() => new[]
    {
        DoorPortCombo, PausePortCombo, LaserReadyInCombo, RedLightInCombo,
        StartMarkInCombo
    };

    private IEnumerable<ComboBox> _OutputCombos() => new[]
    {
        StopAckPortCombo, LaserPowerOutCombo, RedLightOutCombo, MarkingOutCombo,
        MarkEndOutCombo, LaserReadyOutCombo
    };

    /// <summary>
    /// Item 0 is always NULL with Bit -1, which is why setting SelectedIndex to 0 means
    /// "unassigned". Bit i is listed when the mask and the board both allow it, or when a role
    /// already uses it. Example: mask 0x000F, a board allowing 0 and 1, and Door on 5 give NULL, 0,
    /// 1 and 5 with the unavailable suffix.
    /// </summary>
    private static List<PortItem> _BuildItems(
        ushort mask,
        Func<int, bool> boardAllows,
        HashSet<int> mustInclude,
        bool boardKnown,
        Func<int, string> nameFor)
    {
        var list = new List<PortItem>
        {
            new() { Bit = -1, Label = Strings.Port_NullValue ?? "NULL" },
        };
        for (int i = 0; i < 16; i++)
        {
            var enabled = boardAllows(i);
            var inMask = (mask & (1 << i)) != 0;
            if (!(inMask && enabled) && !mustInclude.Contains(i))
                continue;

            var name = nameFor(i);
            if (boardKnown && !enabled)
                name += Tr.T("Port_UnavailableOnCurrentBoardSuffix");

            list.Add(new PortItem { Bit = i, Label = name });
        }

        return list;
    }

    /// <summary>
    /// Null roles, unassigned indices and indices outside 0..15 are ignored.
    /// </summary>
    private static HashSet<int> _ConfiguredPorts(params PortRole[] roles)
    {
        var set = new HashSet<int>();
        foreach (var role in roles)
        {
            if (role?.PortIndex is { } idx && idx >= 0 && idx <= 15)
                set.Add(idx);
        }

        return set;
    }

    /// <summary>
    /// Returns -1 both for no selection and for the NULL item.
    /// </summary>
    private static int _GetPortIndex(ComboBox cb)
    {
        if (cb.SelectedItem is not PortItem item)
            return -1;
        return item.Bit;
    }

    /// <summary>
    /// High polarity maps to unchecked (false), low to checked (true), and neither to indeterminate
    /// (null, ignored). If both bits are set, high wins.
    /// </summary>
    private static bool? _GetTriState(ConfigParametersSettings s, int bit)
    {
        int b = 1 << bit;
        bool isHigh = (s.StopIoHighMask & b) != 0;
        bool isLow = (s.StopIoLowMask & b) != 0;
        if (isHigh) return false;
        if (isLow) return true;
        return null;
    }

    /// <summary>
    /// Clears the bit in both masks, then sets it in at most one, the inverse of _GetTriState, so a
    /// row never ends up in both masks.
    /// </summary>
    private static void _ApplyTriState(ref ushort hi, ref ushort lo, int bit, bool? state)
    {
        ushort bitmask = (ushort)(1 << bit);
        hi = (ushort)(hi & ~bitmask);
        lo = (ushort)(lo & ~bitmask);
        if (state == false) hi = (ushort)(hi | bitmask);
        else if (state == true) lo = (ushort)(lo | bitmask);
    }

    private void LevelToggle_LevelChanged(object sender, RoutedEventArgs e)
    {
        if (sender is ToggleButton t)
        {
            t.ToolTip = t.IsChecked == true
                ? Strings.Port_Level_High ?? Tr.T("Port_HighActive")
                : Strings.Port_Level_Low ?? Tr.T("Port_LowActive");
        }
    }

    private void StopIgnore_OnStateChanged(object sender, RoutedEventArgs e)
    {
        // Returns while the message boxes are not yet assigned, as can happen when check boxes
        // raise events during XAML initialization.
        if (StopMsg0Box == null || StopMsg1Box == null || StopMsg2Box == null)
            return;
        _UpdateStopRowVisuals();
    }

    private void _UpdateStopRowVisuals()
    {
        var checks = _StopIgnoreChecks();
        var textboxes = _StopMsgBoxes();
        var ignoreLabels = _StopIgnoreLabels();
        for (int i = 0; i < 3; i++)
        {
            // The indeterminate state means "ignored": the message box is hidden and the ignore
            // label is shown in its place.
            bool isIgnored = checks[i].IsChecked == null;
            textboxes[i].Visibility = isIgnored ? Visibility.Collapsed : Visibility.Visible;
            ignoreLabels[i].Visibility = isIgnored ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Defaults to NULL; a stored index that is not in the combo's list also leaves NULL selected.
    /// A checked toggle means active high.
    /// </summary>
    private void _LoadPortRole(ComboBox cb, ToggleButton tb, PortRole r)
    {
        cb.SelectedIndex = 0;
        if (r.PortIndex is { } idx && idx >= 0 && idx <= 15)
        {
            for (int i = 0; i < cb.Items.Count; i++)
            {
                if (cb.Items[i] is PortItem p && p.Bit == idx)
                {
                    cb.SelectedIndex = i;
                    break;
                }
            }
        }

        tb.IsChecked = r.ActiveHigh;
    }

    /// <summary>
    /// Mirror of _LoadPortRole: NULL or no selection stores null, and an indeterminate toggle
    /// counts as active low.
    /// </summary>
    private static void _SavePortRole(ComboBox cb, ToggleButton tb, PortRole r)
    {
        var idx = _GetPortIndex(cb);
        r.PortIndex = idx >= 0 ? idx : (int?)null;
        r.ActiveHigh = tb.IsChecked == true;
    }

    /// <summary>
    /// Uses the invariant culture with an optional sign; text that is null or does not parse
    /// returns the fallback.
    /// </summary>
    private static int _ParseInt(string? text, int fallback)
        => int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : fallback;

    /// <summary>
    /// Does nothing unless the view is hosted in a ConfigParametersDialog.
    /// </summary>
    private void LaserAlarmButton_OnClick(object sender, RoutedEventArgs e)
        => (System.Windows.Window.GetWindow(this) as ConfigParametersDialog)?.OpenLaserAlarmPortDialog();

    private void IoTestButton_OnClick(object sender, RoutedEventArgs e)
        => IoStateWindow.ShowOrActivate(System.Windows.Window.GetWindow(this));

    /// <summary>
    /// ToString returns Label, which is what a ComboBox shows when no template or display path is
    /// set.
    /// </summary>
    private sealed class PortItem
    {
        /// <summary>
        /// -1 marks the NULL entry; 0..15 is a physical bit index.
        /// </summary>
        public int Bit;
        public string Label = "";

        public override string ToString() => Label;
    }
}
