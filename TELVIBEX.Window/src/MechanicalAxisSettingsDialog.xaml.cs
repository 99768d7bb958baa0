/*
 * Builds a form for the XY axis, reference, positioning, arrival and optional native Z parameters
 * from a private copy of the given TiledMarkingSettings, and reads the form back into fresh,
 * validated copies. Each generated input is registered under a name and stored in _numbers, _flags
 * or _referenceChoices. TryPrepareSave, ReadAxis, ReadReference and ReadZ look inputs up by those
 * names, and CreateTiledInlineContent uses the same names to move the controls into grids in
 * another panel. A save runs TryPrepareSave to fill EditedSettings and EditedZSettings, or to put
 * the error into Status, and then TryAcceptSave invokes CommitPreparedSettings. The calibration
 * wizard gets one workflow per axis built from the current form, and accepting it writes the
 * results back into _source and into the inputs. Machine presets fill the inputs through Populate,
 * and UpdatePresetProvenance compares the form with the applied preset after each edit.
 */
using System.IO;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using TELVIBEX.Laser.Protocol.CC3D;
using TELVIBEX.Presentation;

namespace TELVIBEX.Window;

/// <summary>
/// Edits the XY axis, reference, positioning and arrival settings and, when a Z draft is given, the native Z motion parameters.
/// The same inputs can also be hosted inline in the tiled marking panel.
/// </summary>
public partial class MechanicalAxisSettingsDialog : Dialog
{
    /// <summary>
    /// Callback that reads the machine position; it is handed unchanged to every calibration
    /// workflow created here and may be null.
    /// </summary>
    private readonly Func<TiledMarkingSettings, CancellationToken, Task<CC3DXYPosition>>? _calibrationRead;
    /// <summary>
    /// Jog callback, taking settings, two numbers and a token; like the read callback it is only
    /// passed on to the calibration workflows and may be null.
    /// </summary>
    private readonly Func<TiledMarkingSettings, double, double, CancellationToken, Task<CC3DXYPosition>>? _calibrationJog;
    /// <summary>
    /// One calibration workflow per axis, keyed by true for X and false for Y. Reopening the wizard
    /// reuses the same workflow and only refreshes its settings, so its state survives between
    /// wizard windows.
    /// </summary>
    private readonly Dictionary<bool, MechanicalXYCalibrationWorkflow> _calibrationDrafts = new();
    /// <summary>
    /// Reference choice combo boxes by registered name. ReadReferenceChoice reads from this, and
    /// FindInlineField uses it when a name is in neither _numbers nor _flags.
    /// </summary>
    private readonly Dictionary<string, ComboBox> _referenceChoices = new();
    /// <summary>
    /// Names of inline speed inputs that the operator typed into. SyncUntouchedSpeed never
    /// overwrites these, and ApplyTiledInlinePreset clears the set.
    /// </summary>
    private readonly HashSet<string> _inlineEditedSpeeds = new();
    /// <summary>
    /// When set, supplies the base settings for a calibration draft of the given axis, and
    /// ReadCalibrationSettings first copies that axis's values into the form inputs.
    /// </summary>
    internal Func<bool, TiledMarkingSettings>? CalibrationBasics { get; set; }
    /// <summary>
    /// Invoked after AcceptCalibration has updated _source and the inputs, with the axis flag and
    /// the workflow's draft.
    /// </summary>
    internal Action<bool, TiledMarkingSettings>? CalibrationAccepted { get; set; }
    /// <summary>
    /// Supplies the owner window for the calibration wizard; when null or returning null, this
    /// dialog is used.
    /// </summary>
    internal Func<System.Windows.Window?>? CalibrationOwner { get; set; }
    /// <summary>
    /// Becomes true once any accepted workflow asks to pause block compensation, because
    /// AcceptCalibration ORs the flag in; nothing here resets it.
    /// </summary>
    internal bool PauseTileCompensationRequested { get; private set; }
    /// <summary>
    /// True while code itself writes speed text, so the TextChanged handlers added in
    /// CreateTiledInlineContent do not record those writes as operator edits.
    /// </summary>
    private bool _inlineSyncSpeeds;

    /// <summary>Working copy of the settings; the inputs are read back into a fresh copy when saving.</summary>
    private readonly TiledMarkingSettings _source;
    /// <summary>
    /// Set by TryPrepareSave on success. It is null after a failed prepare or after Cancel.
    /// </summary>
    internal TiledMarkingSettings EditedSettings { get; private set; }

    // Copy of the caller's Z draft, so edits never reach the original object.
    private readonly MechanicalZAxisDraft _zSource;
    /// <summary>
    /// Set together with EditedSettings; it is null when no Z draft was given or when preparing
    /// failed.
    /// </summary>
    internal MechanicalZAxisDraft EditedZSettings { get; private set; }
    /// <summary>
    /// Run by TryAcceptSave only after TryPrepareSave succeeded; an exception from it is shown in
    /// Status and the save is refused.
    /// </summary>
    internal Action CommitPreparedSettings { get; set; }

    // Inputs by their registered name.
    private readonly Dictionary<string, TextBox> _numbers = new();
    /// <summary>
    /// Check boxes by registered name, filled by AddFlag; the names follow the same axis-prefix
    /// scheme as _numbers.
    /// </summary>
    private readonly Dictionary<string, CheckBox> _flags = new();
    /// <summary>
    /// Fixed at construction: it selects the quick-plus-advanced layout in BuildXyFields and turns
    /// on the soft-limit travel check in ReadAxis.
    /// </summary>
    private readonly bool _xyOnly;
    /// <summary>
    /// Set by ShowZOnly. From then on TryPrepareSave reads only Z, ReadZ always reads its inputs,
    /// and the preset handlers return at once.
    /// </summary>
    private bool _zOnly;
    /// <summary>
    /// Item 0 is "no end position" and item i+1 is Pi, so the stored WorkEndPreset is SelectedIndex
    /// minus one, a value from -1 to 9.
    /// </summary>
    private ComboBox _workEndPreset;
    /// <summary>
    /// Folder where ConfirmSavePreset writes user presets; the constructor falls back to
    /// TiledMachinePreset.UserDirectory.
    /// </summary>
    private readonly string _userPresetDirectory;
    /// <summary>
    /// Loaded presets in list order. MachinePreset items are offset by one because item 0 is the
    /// "none" entry.
    /// </summary>
    private readonly List<TiledMachinePreset> _presets = new();
    /// <summary>
    /// Preset last applied, saved, or matched by name at start; used for the provenance text and
    /// written as MachinePresetName on save.
    /// </summary>
    private TiledMachinePreset _appliedPreset;
    /// <summary>
    /// True while code fills the preset combo or the inputs, so the selection handler and
    /// UpdatePresetProvenance skip their work.
    /// </summary>
    private bool _presetSync;
    // Initial Z inputs, compared in ReadZ to detect edits.
    private readonly Dictionary<string, string> _originalZNumbers = new();
    /// <summary>
    /// Initial IsChecked of each Z check box, keyed by its name.
    /// </summary>
    private readonly Dictionary<string, bool?> _originalZFlags = new();
    /// <summary>
    /// Channel hint tips keyed "X" and "Y"; UpdateChannelHints rewrites their text and the inline
    /// content moves them into the arrival section.
    /// </summary>
    private readonly Dictionary<string, AxisSettingsHelpTip> _channelHints = new();

    /// <summary>
    /// The suffix keeps the registered names distinct, e.g. "XCalibration" in the dialog and
    /// "XCalibrationInline" in the inline content, since a WPF name scope rejects a second
    /// registration of the same name.
    /// </summary>
    private Button CreateCalibrationButton(bool isX, string suffix = "")
    {
        var button = new Button
        {
            Content = TELVIBEX.Resources.Localization.AxisSettingsText.T("CalibrationTitle"),
            Name = (isX ? "X" : "Y") + "Calibration" + suffix,
            HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 6, 0, 8)
        };
        RegisterName(button.Name, button);
        button.Click += (_, _) =>
        {
            // A new wizard is built per click. The owner is only assigned when visible because WPF
            // refuses an Owner that has never been shown. Any error, including a form value that
            // ReadCalibrationSettings rejects, ends up in Status instead of escaping the click.
            try { var dialog = CreateCalibrationWizard(isX); var owner = CalibrationOwner?.Invoke() ?? this; if (owner.IsVisible) dialog.Owner = owner; dialog.ShowDialog(); }
            catch (Exception ex) { Status.Text = TELVIBEX.Resources.Localization.OperatorErrorText.Format(ex); }
        };
        return button;
    }

    /// <summary>
    /// The wizard receives a factory instead of a workflow, so each request re-reads the form for
    /// whichever axis it asks about, and AcceptCalibration as its accept step.
    /// </summary>
    internal MechanicalXYCalibrationWizard CreateCalibrationWizard(bool isX) => new(
        wizardIsX => GetCalibrationWorkflow(wizardIsX), AcceptCalibration, isX);

    /// <summary>
    /// Reads the current form into a draft (this throws on invalid input), then refreshes the
    /// stored workflow for the axis or creates and stores one on first use.
    /// </summary>
    internal MechanicalXYCalibrationWorkflow GetCalibrationWorkflow(bool isX)
    {
        var draft = ReadCalibrationSettings(isX);
        if (_calibrationDrafts.TryGetValue(isX, out var existing)) existing.UpdateSettings(draft);
        else _calibrationDrafts[isX] = existing = new MechanicalXYCalibrationWorkflow(draft, isX, _calibrationRead, _calibrationJog);
        return existing;
    }

    internal TiledMarkingSettings ReadCalibrationSettings(bool isX)
    {
        // The base comes from CalibrationBasics when set; otherwise it is a copy of the dialog's
        // working settings, so the draft never changes _source.
        var draft = CalibrationBasics?.Invoke(isX) ?? Clone(_source);
        var axis = isX ? "X" : "Y";
        // Calibration moves are based on the machine's real size, not on the temporary running limits in the main settings.
        if (CalibrationBasics != null)
        {
            // The basis values are written into the inputs so that the ReadAxis call below picks
            // them up and the form shows the limits the calibration will use.
            var basis = isX ? draft.XAxis : draft.YAxis;
            _numbers[axis + "Pulses"].Text = Number(basis.PulsesPerMm);
            _numbers[axis + "Speed"].Text = Number(basis.SpeedMmPerSecond);
            _numbers[axis + "Minimum"].Text = Number(basis.MinimumMm);
            _numbers[axis + "Maximum"].Text = Number(basis.MaximumMm);
            _flags[axis + "Reverse"].IsChecked = basis.Reverse;
            _flags[axis + "SoftLimits"].IsChecked = basis.SoftLimitsEnabled;
        }
        // validateCalibration is false, so an existing position calibration that would fail
        // validation does not stop a draft from being built.
        var local = ReadAxis(axis, isX ? draft.XAxis : draft.YAxis, false);
        if (isX) draft.XAxis = local; else draft.YAxis = local;
        // The axis's reference is passed with the pulses per mm just read; AcceptCalibration later
        // copies this reference's DriveCalibrationFactor into _source.
        MechanicalXYCalibrationWorkflow.UpdateDriveFactor(isX ? draft.XReference : draft.YReference, local.PulsesPerMm);
        // The swap choice comes from the form because it decides which native channel each axis
        // uses in the calibration check below.
        draft.Positioning.SwapAxes = FirstAxis.SelectedIndex == 1;
        var partner = isX ? draft.YAxis : draft.XAxis;
        // The other axis is not read from the form. Its stored values are serialized so
        // SuspendMismatchedCalibration can switch off its position calibration if it no longer
        // fits the current swap. The JSON round trip then gives a new axis object for the draft.
        var partnerValues = JsonSerializer.SerializeToNode(partner)!.AsObject();
        SuspendMismatchedCalibration(partnerValues, !isX, draft.Positioning.SwapAxes);
        if (isX) draft.YAxis = JsonSerializer.Deserialize<CC3DXYAxisSettings>(partnerValues)!;
        else draft.XAxis = JsonSerializer.Deserialize<CC3DXYAxisSettings>(partnerValues)!;
        // Jog direction, arrival checks and timing come from the current form.
        draft.JogReverseX = JogReverseX.IsChecked == true;
        draft.JogReverseY = JogReverseY.IsChecked == true;
        // The arrival checks come from the current form, like the jog directions.
        draft.RequireEncoderFeedback = EncoderVerification.IsChecked == true;
        draft.RequireExternalInPosition = ExternalInPosition.IsChecked == true;
        // Settle must be a whole number of ms from 0 to 30000, and the timeout, typed in seconds,
        // must be 1 to 600 s. Here the cast truncates a fractional millisecond, e.g. 2.5 s becomes
        // 2500 ms.
        var settle = ParseNumber(Settle.Text, "Settle");
        var timeout = ParseNumber(MoveTimeout.Text, "Timeout") * 1000;
        if (settle < 0 || settle > 30_000 || settle != Math.Truncate(settle) || timeout < 1000 || timeout > 600_000)
            throw new ArgumentException(TELVIBEX.Resources.Localization.AxisSettingsText.T("CalibrationTimingInvalid"));
        draft.SettleMilliseconds = (int)settle;
        draft.MaximumMoveTimeoutMilliseconds = (int)timeout;
        // A pending program origin is taken only when it parses in the current or invariant
        // culture and is finite; otherwise the draft keeps its stored origin instead of failing.
        var originText = _numbers["ProgramOrigin" + axis].Text;
        if ((double.TryParse(originText, NumberStyles.Float, CultureInfo.CurrentCulture, out var pending) ||
             double.TryParse(originText, NumberStyles.Float, CultureInfo.InvariantCulture, out pending)) && double.IsFinite(pending))
        {
            if (isX) draft.Positioning.ProgramOriginX = pending; else draft.Positioning.ProgramOriginY = pending;
        }
        return draft;
    }

    /// <summary>
    /// Rejects a workflow that is still busy. It copies the axis, its program origin, the
    /// compensation switch and the drive factor into _source, then rewrites the matching inputs.
    /// </summary>
    internal void AcceptCalibration(MechanicalXYCalibrationWorkflow workflow)
    {
        if (workflow.IsBusy)
            throw new InvalidOperationException(TELVIBEX.Resources.Localization.AxisSettingsText.T("CalibrationBusy"));
        var axis = workflow.IsX ? "X" : "Y";
        var draft = workflow.Draft;
        // ORed, so an earlier request is never cleared by a later workflow that did not ask for a
        // pause.
        PauseTileCompensationRequested |= workflow.PauseBlockCompensation;
        if (workflow.IsX) { _source.XAxis = draft.XAxis; _source.Positioning.ProgramOriginX = draft.Positioning.ProgramOriginX; }
        else { _source.YAxis = draft.YAxis; _source.Positioning.ProgramOriginY = draft.Positioning.ProgramOriginY; }
        // The compensation switch is shared by both axes, so accepting either axis overwrites it.
        _source.Split.CompensationEnabled = draft.Split.CompensationEnabled;
        (workflow.IsX ? _source.XReference : _source.YReference).DriveCalibrationFactor = (workflow.IsX ? draft.XReference : draft.YReference).DriveCalibrationFactor;
        // TryPrepareSave rebuilds the axis from the input text, so without rewriting these inputs
        // the old text would override the calibrated pulses, limits and origin on the next save.
        // Speed and the check boxes are left as typed.
        _numbers[axis + "Pulses"].Text = Number(workflow.Axis.PulsesPerMm);
        _numbers[axis + "Minimum"].Text = Number(workflow.Axis.MinimumMm);
        _numbers[axis + "Maximum"].Text = Number(workflow.Axis.MaximumMm);
        _numbers["ProgramOrigin" + axis].Text = Number(workflow.IsX ? draft.Positioning.ProgramOriginX : draft.Positioning.ProgramOriginY);
        CalibrationAccepted?.Invoke(workflow.IsX, draft);
        // Only the status changes here; the values reach the stored settings through the caller's
        // save.
        Status.Text = TELVIBEX.Resources.Localization.AxisSettingsText.T("CalibrationDraftSaved");
    }

    /// <summary>
    /// Sets PositionCalibrationEnabled to false in the JSON values when the stored calibration's
    /// basis (pulses per mm, reverse flag or native axis index) differs from the current axis. The
    /// calibration data itself is kept. The expected index is 0 for X and 1 for Y, flipped when
    /// swap is set; e.g. X with swap expects 1. The comparison is exact, so pulses changed from 80
    /// to 80.001 already suspend it.
    /// </summary>
    internal static void SuspendMismatchedCalibration(JsonObject values, bool isX, bool swap)
    {
        var local = JsonSerializer.Deserialize<CC3DXYAxisSettings>(values)!;
        var position = local.PositionCalibration;
        var expectedNativeAxis = (!isX ^ swap) ? 1 : 0;
        if (position is not null && (local.PulsesPerMm != position.BasisPulsesPerMm ||
                                     local.Reverse != position.BasisReverse ||
                                     position.NativeAxisIndex != expectedNativeAxis))
            values["PositionCalibrationEnabled"] = false;
    }

    /// <summary>
    /// Builds a collapsed expander with timing, signal, home and external-input sections. The names
    /// axis+"Ref..." used here are the ones ReadReference and the inline ReferenceGroup rows look
    /// up.
    /// </summary>
    private void BuildReferenceFields(Panel parent, string axis, MechanicalXYReferenceParameters reference)
    {
        var content = new StackPanel();
        // The header tip is registered as e.g. "XReferenceHint" through Heading's helpName.
        var expander = new Expander { Name = axis + "ReferenceParameters", Header = Heading("ReferenceParameters", "ReferenceParametersHint", axis + "ReferenceHint"), Content = content, IsExpanded = false, Margin = new Thickness(0, 4, 0, 8) };
        RegisterName(expander.Name, expander);
        AutomationProperties.SetAutomationId(expander, expander.Name);
        parent.Children.Add(expander);
        var timing = Section(content, "ReferenceTiming");
        AddNumber(timing, axis + "RefAccelDecelTime", "ReferenceAccelDecelTime", reference.AccelDecelTimeSeconds);
        AddNumber(timing, axis + "RefBacklash", "ReferenceBacklash", reference.BacklashMm);
        AddNumber(timing, axis + "RefPositioningTimeout", "ReferencePositioningTimeout", reference.PositioningTimeoutSeconds);
        AddNumber(timing, axis + "RefPositioningDelay", "ReferencePositioningDelay", reference.PositioningDelaySeconds);
        AddNumber(timing, axis + "RefIndexDelay", "ReferenceIndexDelay", reference.IndexDelaySeconds);
        var signal = Section(content, "ReferenceSignals");
        AddReferenceLevel(signal, axis + "RefLimitLevel", "ReferenceLimitLevel", reference.LimitActiveLevel);
        AddReferenceLevel(signal, axis + "RefHomeLevel", "ReferenceHomeLevel", reference.HomeActiveLevel);
        AddReferenceLevel(signal, axis + "RefIndexLevel", "ReferenceIndexLevel", reference.IndexActiveLevel);
        AddReferenceLevel(signal, axis + "RefInPositionLevel", "ReferenceInPositionLevel", reference.InPositionActiveLevel);
        // Index direction stores -1, 0 or 1; each item's Tag carries the integer written back on
        // save.
        AddReferenceChoice(signal, axis + "RefIndexDirection", "ReferenceIndexDirection", reference.IndexDirection, [(-1, TELVIBEX.Resources.Localization.AxisSettingsText.T("ReferenceIndexUnused")), (0, TELVIBEX.Resources.Localization.AxisSettingsText.T("ReferenceIndexForward")), (1, TELVIBEX.Resources.Localization.AxisSettingsText.T("ReferenceIndexReverse"))]);
        AddReferenceChoice(signal, axis + "RefLimitStopMode", "ReferenceLimitStopMode", reference.LimitStopMode, [(0, "0"), (1, "1")]);
        var home = Section(content, "ReferenceHome");
        AddNumber(home, axis + "RefHomeDepartureSpeed", "ReferenceHomeDepartureSpeed", reference.HomeDepartureSpeedMmPerSecond);
        AddNumber(home, axis + "RefHomeOffset", "ReferenceHomeOffset", reference.HomeOffsetMm);
        AddReferenceChoice(home, axis + "RefHomeMode", "ReferenceHomeMode", reference.HomeMode, [(0, "0"), (1, "1")]);
        AddFlag(home, axis + "RefHomeReverse", "ReferenceHomeReverse", reference.HomeReverse);
        // Home end preset stores -1 for no end position and 0 to 9 for P0 to P9, the same range as
        // the work end preset.
        var presets = new List<(int Value, string Text)> { (-1, TELVIBEX.Resources.Localization.AxisSettingsText.T("NoEndPosition")) };
        for (var i = 0; i < 10; i++) presets.Add((i, "P" + i));
        AddReferenceChoice(home, axis + "RefHomeEndPreset", "ReferenceHomeEndPreset", reference.HomeEndPreset, presets);
        // Each of these inputs may be left blank, which reads back as null.
        var inputs = Section(content, "ReferenceExternalInputs", "ReferenceOptionalInputHint");
        AddOptionalReferenceInput(inputs, axis + "RefExternalHome", "ReferenceExternalHome", reference.ExternalHomeInput);
        AddOptionalReferenceInput(inputs, axis + "RefExternalPositiveJog", "ReferenceExternalPositiveJog", reference.ExternalPositiveJogInput);
        AddOptionalReferenceInput(inputs, axis + "RefExternalNegativeJog", "ReferenceExternalNegativeJog", reference.ExternalNegativeJogInput);
    }

    /// <summary>
    /// Level choices store 0 for low and 1 for high.
    /// </summary>
    private void AddReferenceLevel(Panel parent, string name, string key, int value) => AddReferenceChoice(parent, name, key, value, [(0, TELVIBEX.Resources.Localization.AxisSettingsText.T("ReferenceLowLevel")), (1, TELVIBEX.Resources.Localization.AxisSettingsText.T("ReferenceHighLevel"))]);

    /// <summary>
    /// The combo's Tag keeps the localization key for error messages, and each item's Tag keeps its
    /// integer. A stored value that matches no option leaves nothing selected, and
    /// ReadReferenceChoice then rejects the form until one is picked.
    /// </summary>
    private void AddReferenceChoice(Panel parent, string name, string key, int value, IEnumerable<(int Value, string Text)> options)
    {
        var row = new StackPanel { Margin = new Thickness(8, 0, 8, 0) };
        row.Children.Add(new TextBlock { Text = TELVIBEX.Resources.Localization.AxisSettingsText.T(key), TextWrapping = TextWrapping.Wrap });
        var combo = new ComboBox { Name = name, Tag = key, Margin = new Thickness(0, 4, 0, 8), Padding = new Thickness(6, 4, 6, 4) };
        foreach (var option in options)
        {
            var item = new ComboBoxItem { Content = option.Text, Tag = option.Value };
            combo.Items.Add(item);
            if (option.Value == value) combo.SelectedItem = item;
        }
        RegisterName(name, combo);
        AutomationProperties.SetAutomationId(combo, name);
        // Dictionary.Add throws on a duplicate name, like RegisterName above.
        _referenceChoices.Add(name, combo);
        row.Children.Add(combo);
        parent.Children.Add(row);
    }

    /// <summary>
    /// AddNumber needs a number, so 0 is passed and then replaced by empty text when the value is
    /// null; blank therefore means not set.
    /// </summary>
    private void AddOptionalReferenceInput(Panel parent, string name, string key, int? value)
    {
        AddNumber(parent, name, key, value ?? 0);
        _numbers[name].Text = value?.ToString(CultureInfo.CurrentCulture) ?? "";
        _numbers[name].ToolTip = TELVIBEX.Resources.Localization.AxisSettingsText.T("ReferenceOptionalInputHint");
    }

    /// <summary>
    /// Returns the integer in the selected item's Tag; with no selection the error names the
    /// combo's label key.
    /// </summary>
    private int ReadReferenceChoice(string name)
    {
        var combo = _referenceChoices[name];
        if (combo.SelectedItem is not ComboBoxItem { Tag: int value }) throw new ArgumentException(TELVIBEX.Resources.Localization.AxisSettingsText.F("InputError", TELVIBEX.Resources.Localization.AxisSettingsText.T((string)combo.Tag)));
        return value;
    }

    /// <summary>
    /// Blank text gives null. Otherwise the value must be a whole number from 1 to 16: "3" gives 3,
    /// while "0", "17" and "2.5" are rejected (the last by ReadInteger).
    /// </summary>
    private int? ReadOptionalReferenceInput(string name)
    {
        if (string.IsNullOrWhiteSpace(_numbers[name].Text)) return null;
        var value = ReadInteger(name);
        if (value is < 1 or > 16) throw new ArgumentException(TELVIBEX.Resources.Localization.AxisSettingsText.F("InputError", TELVIBEX.Resources.Localization.AxisSettingsText.T((string)_numbers[name].Tag)));
        return value;
    }

    /// <summary>
    /// Works on a clone of the stored reference, so fields without an input are kept. Timing and
    /// delay values may be zero but not negative, and the home offset may have any sign.
    /// </summary>
    private MechanicalXYReferenceParameters ReadReference(string axis, MechanicalXYReferenceParameters source)
    {
        var reference = source.Clone();
        // Travel is the size of the machine's only travel range and must be positive.
        reference.TravelMm = Read(axis + "Travel", true);
        reference.AccelDecelTimeSeconds = Read(axis + "RefAccelDecelTime", false, true);
        reference.BacklashMm = Read(axis + "RefBacklash", false, true);
        // Positioning timeout and home departure speed must be above zero.
        reference.PositioningTimeoutSeconds = Read(axis + "RefPositioningTimeout", true);
        reference.PositioningDelaySeconds = Read(axis + "RefPositioningDelay", false, true);
        reference.IndexDelaySeconds = Read(axis + "RefIndexDelay", false, true);
        reference.LimitActiveLevel = ReadReferenceChoice(axis + "RefLimitLevel");
        reference.HomeActiveLevel = ReadReferenceChoice(axis + "RefHomeLevel");
        reference.IndexActiveLevel = ReadReferenceChoice(axis + "RefIndexLevel");
        reference.InPositionActiveLevel = ReadReferenceChoice(axis + "RefInPositionLevel");
        reference.IndexDirection = ReadReferenceChoice(axis + "RefIndexDirection");
        reference.LimitStopMode = ReadReferenceChoice(axis + "RefLimitStopMode");
        reference.HomeDepartureSpeedMmPerSecond = Read(axis + "RefHomeDepartureSpeed", true);
        reference.HomeOffsetMm = Read(axis + "RefHomeOffset");
        reference.HomeMode = ReadReferenceChoice(axis + "RefHomeMode");
        reference.HomeReverse = _flags[axis + "RefHomeReverse"].IsChecked == true;
        reference.HomeEndPreset = ReadReferenceChoice(axis + "RefHomeEndPreset");
        reference.ExternalHomeInput = ReadOptionalReferenceInput(axis + "RefExternalHome");
        reference.ExternalPositiveJogInput = ReadOptionalReferenceInput(axis + "RefExternalPositiveJog");
        reference.ExternalNegativeJogInput = ReadOptionalReferenceInput(axis + "RefExternalNegativeJog");
        // The reference's own Validate runs last, after every input was read and checked on its
        // own.
        reference.Validate();
        return reference;
    }

    /// <summary>Moves the dialog's inputs into X/Y comparison cards for hosting inside the tiled marking panel.</summary>
    internal FrameworkElement CreateTiledInlineContent()
    {
        // The controls built by the constructor are re-parented here, so they leave the dialog
        // layout. They stay in the same dictionaries, so TryPrepareSave and
        // ReadTiledInlineSettings still read them.
        var root = new StackPanel();
        var calibration = new StackPanel { Orientation = Orientation.Horizontal };
        calibration.Children.Add(new TextBlock { Text = TELVIBEX.Resources.Localization.AxisSettingsText.T("XAxis"), VerticalAlignment = VerticalAlignment.Center });
        // The "Inline" suffix keeps these button names apart from the dialog's own calibration
        // buttons.
        calibration.Children.Add(CreateCalibrationButton(true, "Inline"));
        calibration.Children.Add(new TextBlock { Text = TELVIBEX.Resources.Localization.AxisSettingsText.T("YAxis"), Margin = new Thickness(18, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
        calibration.Children.Add(CreateCalibrationButton(false, "Inline"));
        root.Children.Add(calibration);
        root.Children.Add(ComparisonCard("MotionGroup", 4, "TiledAxisMotionSection",
            ("InitialSpeed", "XInitialSpeed", "YInitialSpeed"),
            ("Acceleration", "XAcceleration", "YAcceleration"),
            ("HomeSpeed", "XHomeSpeed", "YHomeSpeed")));
        root.Children.Add(ComparisonCard("EncoderGroup", 5, "TiledAxisEncoderSection",
            ("EncoderScale", "XEncoderScale", "YEncoderScale"),
            ("EncoderTolerance", "XEncoderTolerance", "YEncoderTolerance"),
            ("EncoderReverse", "XEncoderReverse", "YEncoderReverse")));
        var arrival = new StackPanel();
        arrival.Children.Add(InlineSingleField("FirstAxis", FirstAxis));
        var channels = new StackPanel { Orientation = Orientation.Horizontal, Margin = MachiningPanelStyle.RowMargin };
        // The channel hints are moved out of the XY tab headings, so UpdateChannelHints now
        // updates them in this section.
        foreach (var axis in new[] { "X", "Y" })
        {
            channels.Children.Add(MachiningPanelStyle.FieldLabel(TELVIBEX.Resources.Localization.AxisSettingsText.T(axis + "Axis"), false));
            DetachInlineField(_channelHints[axis]);
            channels.Children.Add(_channelHints[axis]);
        }
        arrival.Children.Add(channels);
        arrival.Children.Add(InlineSingleField("Settle", Settle));
        arrival.Children.Add(InlineSingleField("Timeout", MoveTimeout));
        // Only these four arrival check boxes move; ReverseXTravel and ReverseYTravel stay where
        // they are and are still read on save.
        foreach (var check in new[] { ExternalInPosition, EncoderVerification, JogReverseX, JogReverseY })
        {
            DetachInlineField(check);
            NormalizeInlineControl(check);
            check.Margin = MachiningPanelStyle.RowMargin;
            arrival.Children.Add(check);
        }
        root.Children.Add(MachiningPanelStyle.Section(arrival, TELVIBEX.Resources.Localization.AxisSettingsText.T("Arrival"), 6, "TiledAxisArrivalSection", null));
        var positioning = new StackPanel();
        positioning.Children.Add(ComparisonTable(("TiledProgramOriginField", "ProgramOriginX", "ProgramOriginY")));
        var speedLabel = MachiningPanelStyle.FieldLabel(TELVIBEX.Resources.Localization.AxisSettingsText.T("SpeedRange"), true);
        speedLabel.Margin = MachiningPanelStyle.RowMargin;
        positioning.Children.Add(speedLabel);
        positioning.Children.Add(InlineSingleField("MinimumPercent", _numbers["MinimumSpeedPercent"]));
        positioning.Children.Add(InlineSingleField("MaximumPercent", _numbers["MaximumSpeedPercent"]));
        positioning.Children.Add(InlineSingleField("WorkEndPreset", _workEndPreset));
        // Labels P0 to P9 are kept as written by ComparisonTable's label rule; the names match
        // those made by AddPresetNumber.
        var presetRows = new (string Label, string X, string Y)[10];
        for (var i = 0; i < presetRows.Length; i++) presetRows[i] = ("P" + i, "Preset" + i + "X", "Preset" + i + "Y");
        positioning.Children.Add(ComparisonTable(presetRows));
        root.Children.Add(MachiningPanelStyle.Section(positioning, TELVIBEX.Resources.Localization.AxisSettingsText.T("PositioningTab"), 7, "TiledAxisPositioningSection", null));
        // The row names match BuildReferenceFields, so the reference inputs are taken out of the
        // collapsed expanders and laid out side by side.
        var reference = new StackPanel();
        ReferenceGroup(reference, "ReferenceTiming",
            ("ReferenceAccelDecelTime", "XRefAccelDecelTime", "YRefAccelDecelTime"),
            ("ReferenceBacklash", "XRefBacklash", "YRefBacklash"),
            ("ReferencePositioningTimeout", "XRefPositioningTimeout", "YRefPositioningTimeout"),
            ("ReferencePositioningDelay", "XRefPositioningDelay", "YRefPositioningDelay"),
            ("ReferenceIndexDelay", "XRefIndexDelay", "YRefIndexDelay"));
        ReferenceGroup(reference, "ReferenceSignals",
            ("ReferenceLimitLevel", "XRefLimitLevel", "YRefLimitLevel"),
            ("ReferenceHomeLevel", "XRefHomeLevel", "YRefHomeLevel"),
            ("ReferenceIndexLevel", "XRefIndexLevel", "YRefIndexLevel"),
            ("ReferenceInPositionLevel", "XRefInPositionLevel", "YRefInPositionLevel"),
            ("ReferenceIndexDirection", "XRefIndexDirection", "YRefIndexDirection"),
            ("ReferenceLimitStopMode", "XRefLimitStopMode", "YRefLimitStopMode"));
        ReferenceGroup(reference, "ReferenceHome",
            ("ReferenceHomeDepartureSpeed", "XRefHomeDepartureSpeed", "YRefHomeDepartureSpeed"),
            ("ReferenceHomeOffset", "XRefHomeOffset", "YRefHomeOffset"),
            ("ReferenceHomeMode", "XRefHomeMode", "YRefHomeMode"),
            ("ReferenceHomeReverse", "XRefHomeReverse", "YRefHomeReverse"),
            ("ReferenceHomeEndPreset", "XRefHomeEndPreset", "YRefHomeEndPreset"));
        ReferenceGroup(reference, "ReferenceExternalInputs",
            ("ReferenceExternalHome", "XRefExternalHome", "YRefExternalHome"),
            ("ReferenceExternalPositiveJog", "XRefExternalPositiveJog", "YRefExternalPositiveJog"),
            ("ReferenceExternalNegativeJog", "XRefExternalNegativeJog", "YRefExternalNegativeJog"));
        var referenceSection = MachiningPanelStyle.Section(reference, TELVIBEX.Resources.Localization.AxisSettingsText.T("ReferenceParameters"), 8, "TiledAxisReferenceSection", null);
        referenceSection.ToolTip = TELVIBEX.Resources.Localization.AxisSettingsText.T("ReferenceParametersHint");
        root.Children.Add(referenceSection);
        // Speeds the operator typed are remembered so later basic-speed changes do not overwrite them.
        foreach (var name in new[] { "XInitialSpeed", "YInitialSpeed", "XHomeSpeed", "YHomeSpeed" })
            _numbers[name].TextChanged += (_, _) => { if (!_inlineSyncSpeeds) _inlineEditedSpeeds.Add(name); };
        return root;
    }

    /// <summary>
    /// Wraps one comparison table in a numbered panel section whose header is the localized key.
    /// </summary>
    private FrameworkElement ComparisonCard(string key, int number, string id, params (string Label, string X, string Y)[] rows) =>
        MachiningPanelStyle.Section(ComparisonTable(rows), TELVIBEX.Resources.Localization.AxisSettingsText.T(key), number, id, null);

    /// <summary>
    /// Adds a bold group label followed by its own comparison table, so each reference group starts
    /// on a new header row.
    /// </summary>
    private void ReferenceGroup(Panel parent, string key, params (string Label, string X, string Y)[] rows)
    {
        var label = MachiningPanelStyle.FieldLabel(TELVIBEX.Resources.Localization.AxisSettingsText.T(key), true);
        label.Margin = MachiningPanelStyle.RowMargin;
        parent.Children.Add(label);
        parent.Children.Add(ComparisonTable(rows));
    }

    /// <summary>
    /// Builds three columns: a 120-pixel label column, then X and Y. Row 0 holds the axis headers,
    /// and each tuple adds a row whose X and Y controls are detached from their current parents and
    /// placed in columns 1 and 2.
    /// </summary>
    private FrameworkElement ComparisonTable(params (string Label, string X, string Y)[] rows)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        foreach (var axis in new[] { "X", "Y" })
        {
            var header = MachiningPanelStyle.FieldLabel(TELVIBEX.Resources.Localization.AxisSettingsText.T(axis + "Axis"), true);
            header.Margin = MachiningPanelStyle.FieldMargin;
            Grid.SetColumn(header, axis == "X" ? 1 : 2);
            grid.Children.Add(header);
        }
        foreach (var row in rows)
        {
            var index = grid.RowDefinitions.Count;
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Preset rows (P0..P9) are shown as they are; other labels are localization keys.
            var label = MachiningPanelStyle.FieldLabel(row.Label.StartsWith("P", StringComparison.Ordinal) && row.Label.Length <= 3 ? row.Label : TELVIBEX.Resources.Localization.AxisSettingsText.T(row.Label), false);
            label.Margin = MachiningPanelStyle.RowMargin;
            Grid.SetRow(label, index);
            grid.Children.Add(label);
            foreach (var (name, column) in new[] { (row.X, 1), (row.Y, 2) })
            {
                var field = FindInlineField(name);
                DetachInlineField(field);
                NormalizeInlineControl(field);
                field.Margin = MachiningPanelStyle.FieldMargin;
                // The row label replaces the check box caption, so the caption is removed to avoid
                // showing the text twice.
                if (field is CheckBox check) { check.Content = null; check.VerticalAlignment = VerticalAlignment.Center; }
                Grid.SetRow(field, index); Grid.SetColumn(field, column);
                grid.Children.Add(field);
            }
        }
        return grid;
    }

    /// <summary>
    /// Two-column row: a 120-pixel localized label, then the moved control, so single fields line
    /// up with the comparison tables.
    /// </summary>
    private FrameworkElement InlineSingleField(string key, FrameworkElement field)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        var label = MachiningPanelStyle.FieldLabel(TELVIBEX.Resources.Localization.AxisSettingsText.T(key), false);
        label.Margin = MachiningPanelStyle.RowMargin;
        grid.Children.Add(label);
        DetachInlineField(field);
        NormalizeInlineControl(field);
        field.Margin = MachiningPanelStyle.FieldMargin;
        Grid.SetColumn(field, 1);
        grid.Children.Add(field);
        return grid;
    }

    /// <summary>
    /// MinWidth 0 lets the control shrink to its grid column. ClearValue removes only local values,
    /// so the font size, weight and padding set for the dialog stop applying and the host panel's
    /// styles or inherited values take over.
    /// </summary>
    private static void NormalizeInlineControl(FrameworkElement field)
    {
        field.MinWidth = 0;
        field.HorizontalAlignment = HorizontalAlignment.Stretch;
        if (field is Control control)
        {
            control.ClearValue(Control.FontSizeProperty);
            control.ClearValue(Control.FontWeightProperty);
            control.ClearValue(Control.PaddingProperty);
        }
    }

    /// <summary>
    /// Looks in numbers first, then flags, then reference choices; a name in none of them throws
    /// KeyNotFoundException.
    /// </summary>
    private FrameworkElement FindInlineField(string name)
    {
        if (_numbers.TryGetValue(name, out var number)) return number;
        if (_flags.TryGetValue(name, out var flag)) return flag;
        return _referenceChoices[name];
    }

    /// <summary>
    /// A WPF element can have only one logical parent and adding it elsewhere while attached
    /// throws, so it is first removed from a panel, decorator or content control. Other parent
    /// kinds are left untouched.
    /// </summary>
    private static void DetachInlineField(FrameworkElement field)
    {
        if (field.Parent is Panel panel) { panel.Children.Remove(field); return; }
        if (field.Parent is Decorator decorator) { decorator.Child = null; return; }
        if (field.Parent is ContentControl content) content.Content = null;
    }

    /// <summary>
    /// Populate runs with _inlineSyncSpeeds set, so its speed writes are not recorded as edits. The
    /// edit set is then cleared so every speed follows later basic changes. Replacing the _source
    /// axes makes SyncUntouchedSpeed compare against the preset's speeds.
    /// </summary>
    internal void ApplyTiledInlinePreset(TiledMarkingSettings machine)
    {
        _inlineSyncSpeeds = true;
        try { Populate(machine); }
        finally { _inlineSyncSpeeds = false; }
        _inlineEditedSpeeds.Clear();
        _source.XAxis = machine.XAxis;
        _source.YAxis = machine.YAxis;
    }

    /// <summary>
    /// Copies the basic values from basics into the inputs (pulses, speed, limits, travel and check
    /// boxes) and moves untouched speeds along. It then updates _source and runs the normal save
    /// preparation. A failure is thrown as ArgumentException carrying the Status text.
    /// </summary>
    internal TiledMarkingSettings ReadTiledInlineSettings(TiledMarkingSettings basics)
    {
        foreach (var axis in new[] { "X", "Y" })
        {
            var before = axis == "X" ? _source.XAxis : _source.YAxis;
            var after = axis == "X" ? basics.XAxis : basics.YAxis;
            // The effective speed is the explicit value or the axis speed. Example: the stored
            // speed is 50 with no initial speed and the input shows "50"; when basics brings speed
            // 80 the input becomes "80", but if the operator typed "60" it stays 60.
            SyncUntouchedSpeed(axis + "InitialSpeed", before.InitialSpeedMmPerSecond ?? before.SpeedMmPerSecond, after.InitialSpeedMmPerSecond ?? after.SpeedMmPerSecond);
            SyncUntouchedSpeed(axis + "HomeSpeed", before.HomeSpeedMmPerSecond ?? before.SpeedMmPerSecond, after.HomeSpeedMmPerSecond ?? after.SpeedMmPerSecond);
            _numbers[axis + "Pulses"].Text = Number(after.PulsesPerMm);
            _numbers[axis + "Speed"].Text = Number(after.SpeedMmPerSecond);
            _numbers[axis + "Minimum"].Text = Number(after.MinimumMm);
            _numbers[axis + "Maximum"].Text = Number(after.MaximumMm);
            _numbers[axis + "Travel"].Text = Number((axis == "X" ? basics.XReference : basics.YReference).TravelMm);
            _flags[axis + "Reverse"].IsChecked = after.Reverse;
            _flags[axis + "SoftLimits"].IsChecked = after.SoftLimitsEnabled;
        }
        // _source is updated only after the sync above, because the "before" speeds are read from
        // it.
        _source.XAxis = basics.XAxis;
        _source.YAxis = basics.YAxis;
        _source.GantryMovesHead = basics.GantryMovesHead;
        _source.XReference = basics.XReference.Clone();
        _source.YReference = basics.YReference.Clone();
        if (!TryPrepareSave()) throw new ArgumentException(Status.Text);
        // A clone is returned so the caller's object is separate from EditedSettings; the preset
        // name from basics replaces the one set from _appliedPreset.
        var settings = EditedSettings.Clone();
        settings.MachinePresetName = basics.MachinePresetName;
        return settings;
    }

    /// <summary>
    /// Skips names the operator edited and inputs whose text is not exactly Number(before). The
    /// write is flagged so the TextChanged handler does not record it as an edit.
    /// </summary>
    private void SyncUntouchedSpeed(string name, double before, double after)
    {
        if (_inlineEditedSpeeds.Contains(name) || _numbers[name].Text != Number(before)) return;
        _inlineSyncSpeeds = true;
        try { _numbers[name].Text = Number(after); }
        finally { _inlineSyncSpeeds = false; }
    }

    /// <summary>
    /// Build order matters: the XY fields fill _channelHints, which BuildPositioningFields needs
    /// for UpdateChannelHints. BuildZFields scans _numbers for "Z" names before the positioning
    /// inputs exist. Presets come last so the provenance check can read every input.
    /// </summary>
    internal MechanicalAxisSettingsDialog(
        TiledMarkingSettings source,
        MechanicalZAxisDraft zDraft = null,
        bool xyOnly = false,
        IReadOnlyList<TiledMachinePreset> presets = null,
        string userPresetDirectory = null,
        Func<TiledMarkingSettings, CancellationToken, Task<CC3DXYPosition>> readPosition = null,
        Func<TiledMarkingSettings, double, double, CancellationToken, Task<CC3DXYPosition>> jog = null)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Both inputs are copied, so edits never reach the caller's objects; a null Z draft leaves
        // _zSource null and the Z tab shows an unavailable note.
        _source = Clone(source); _zSource = zDraft?.Clone(); _xyOnly = xyOnly; _userPresetDirectory = userPresetDirectory ?? TiledMachinePreset.UserDirectory;
        _calibrationRead = readPosition; _calibrationJog = jog;
        InitializeComponent();
        if (xyOnly)
        {
            Title = TELVIBEX.Resources.Localization.AxisSettingsText.T("XYSettings");
            // The Z inputs are still built and read on save; only the tab is hidden.
            ZTab.Visibility = Visibility.Collapsed;
        }
        BuildXyFields(XFields, "X", _source.XAxis);
        BuildXyFields(YFields, "Y", _source.YAxis);
        BuildZFields();
        BuildPositioningFields();
        ExternalInPosition.IsChecked = _source.RequireExternalInPosition;
        EncoderVerification.IsChecked = _source.RequireEncoderFeedback;
        Settle.Text = Number(_source.SettleMilliseconds);
        // The timeout is stored in ms and shown in seconds, e.g. 30000 shows as "30".
        MoveTimeout.Text = Number(_source.MaximumMoveTimeoutMilliseconds / 1000d);
        JogReverseX.IsChecked = _source.JogReverseX;
        JogReverseY.IsChecked = _source.JogReverseY;
        // A table direction of -1 checks the box, and any other value leaves it clear; saving
        // writes -1 or 1.
        ReverseXTravel.IsChecked = _source.Split.TableDirectionX == -1;
        ReverseYTravel.IsChecked = _source.Split.TableDirectionY == -1;
        // The handlers are attached after the initial values are set, so filling the form does not
        // trigger provenance updates.
        foreach (var checkbox in new[] { JogReverseX, JogReverseY, ReverseXTravel, ReverseYTravel, ExternalInPosition, EncoderVerification })
        {
            checkbox.Checked += (_, _) => UpdatePresetProvenance(); checkbox.Unchecked += (_, _) => UpdatePresetProvenance();
        }
        Settle.TextChanged += (_, _) => UpdatePresetProvenance();
        MoveTimeout.TextChanged += (_, _) => UpdatePresetProvenance();
        FirstAxis.SelectionChanged += (_, _) => UpdatePresetProvenance();
        InitializePresets(presets);
    }

    /// <summary>
    /// Any failure while loading presets is swallowed, leaving the list empty when LoadAll throws.
    /// The stored preset name selects its entry, e.g. a match at _presets[2] selects item 3; no
    /// name or no match selects "none" and leaves no applied preset.
    /// </summary>
    private void InitializePresets(IReadOnlyList<TiledMachinePreset> presets)
    {
        // A given list is used as is; LoadAll is only called when none is given.
        try { _presets.AddRange(presets ?? TiledMachinePreset.LoadAll()); } catch (Exception) { }
        _presetSync = true;
        try
        {
            MachinePreset.Items.Clear();
            MachinePreset.Items.Add(TELVIBEX.Resources.Localization.AxisSettingsText.T("MachinePresetNone"));
            foreach (var preset in _presets) MachinePreset.Items.Add(preset.Name);
            var index = string.IsNullOrEmpty(_source.MachinePresetName) ? -1 : _presets.FindIndex(p => p.Name == _source.MachinePresetName);
            _appliedPreset = index >= 0 ? _presets[index] : null;
            MachinePreset.SelectedIndex = index + 1;
        }
        finally { _presetSync = false; }
        // Apply is enabled only for a real preset, never for the "none" item.
        ApplyPresetButton.IsEnabled = MachinePreset.SelectedIndex > 0;
        UpdatePresetProvenance();
    }

    /// <summary>
    /// Choosing a preset only enables the apply button; the form changes only through
    /// ApplyPreset_Click.
    /// </summary>
    private void MachinePreset_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_presetSync) return;
        ApplyPresetButton.IsEnabled = MachinePreset.SelectedIndex > 0;
    }

    /// <summary>
    /// Item positions are shifted by one to skip "none". Populate writes the axis, travel and
    /// arrival inputs; the reference parameters other than travel, the positioning inputs and Z are
    /// not changed.
    /// </summary>
    private void ApplyPreset_Click(object sender, RoutedEventArgs e)
    {
        if (_zOnly) return;
        var index = MachinePreset.SelectedIndex - 1;
        if (index < 0 || index >= _presets.Count) return;
        var preset = _presets[index];
        Populate(preset.Machine);
        // Take full copies of the preset's axes, so fields without an input also come from the preset.
        _source.XAxis = JsonSerializer.Deserialize<CC3DXYAxisSettings>(JsonSerializer.Serialize(preset.Machine.XAxis));
        _source.YAxis = JsonSerializer.Deserialize<CC3DXYAxisSettings>(JsonSerializer.Serialize(preset.Machine.YAxis));
        _appliedPreset = preset;
        // A previous error message would no longer match the form after the preset is applied, so
        // it is cleared.
        Status.Text = "";
        UpdatePresetProvenance();
    }

    /// <summary>
    /// Toggles the save panel; on opening, an empty name box is filled with the applied preset's
    /// name.
    /// </summary>
    private void SavePreset_Click(object sender, RoutedEventArgs e)
    {
        if (_zOnly) return;
        SavePresetPanel.Visibility = SavePresetPanel.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        if (SavePresetPanel.Visibility == Visibility.Visible)
        {
            if (string.IsNullOrWhiteSpace(PresetNameInput.Text)) PresetNameInput.Text = _appliedPreset?.Name ?? "";
            PresetNameInput.Focus();
        }
    }

    /// <summary>
    /// Saving the preset needs a non-blank trimmed name and a form that passes TryPrepareSave; the
    /// captured preset is built from EditedSettings.
    /// </summary>
    private void ConfirmSavePreset_Click(object sender, RoutedEventArgs e)
    {
        if (_zOnly) return;
        var name = PresetNameInput.Text?.Trim();
        if (string.IsNullOrEmpty(name)) { Status.Text = TELVIBEX.Resources.Localization.AxisSettingsText.F("InputError", TELVIBEX.Resources.Localization.AxisSettingsText.T("MachinePresetNameLabel")); return; }
        // The whole form is validated first; only valid settings are captured.
        if (!TryPrepareSave()) return;
        try
        {
            var capture = TiledMachinePreset.Capture(EditedSettings, name, "本机保存", PresetVerifiedInput.IsChecked == true);
            // The file is written before the list changes, so a failed write shown in Status
            // leaves the list and combo as they were.
            capture.Save(Path.Combine(_userPresetDirectory, TiledMachinePreset.FileNameFor(name)));
            // A user preset with the same name is replaced; a new name is appended.
            var replaceIndex = _presets.FindIndex(p => !p.IsBuiltIn && p.Name == name);
            _presetSync = true;
            try
            {
                // Combo items stay one position ahead of _presets, e.g. replacing _presets[1]
                // rewrites item 2.
                if (replaceIndex >= 0) { _presets[replaceIndex] = capture; MachinePreset.Items[replaceIndex + 1] = capture.Name; }
                else { _presets.Add(capture); MachinePreset.Items.Add(capture.Name); replaceIndex = _presets.Count - 1; }
                MachinePreset.SelectedIndex = replaceIndex + 1;
            }
            finally { _presetSync = false; }
            _appliedPreset = capture;
            SavePresetPanel.Visibility = Visibility.Collapsed;
            Status.Text = TELVIBEX.Resources.Localization.AxisSettingsText.F("MachinePresetSaved", name);
            UpdatePresetProvenance();
        }
        catch (Exception ex) { Status.Text = TELVIBEX.Resources.Localization.OperatorErrorText.Format(ex); }
    }

    /// <summary>
    /// Writes the axis, travel and arrival inputs from s inside a _presetSync block, so provenance
    /// is not recomputed for each field. Missing initial or home speeds show the axis speed.
    /// </summary>
    private void Populate(TiledMarkingSettings s)
    {
        _presetSync = true;
        try
        {
            foreach (var (axis, x, reference) in new[] { ("X", s.XAxis, s.XReference), ("Y", s.YAxis, s.YReference) })
            {
                _numbers[axis + "Pulses"].Text = Number(x.PulsesPerMm);
                _numbers[axis + "Speed"].Text = Number(x.SpeedMmPerSecond);
                _numbers[axis + "InitialSpeed"].Text = Number(x.InitialSpeedMmPerSecond ?? x.SpeedMmPerSecond);
                _numbers[axis + "Acceleration"].Text = Number(x.AccelerationMmPerSecondSquared);
                _numbers[axis + "HomeSpeed"].Text = Number(x.HomeSpeedMmPerSecond ?? x.SpeedMmPerSecond);
                _flags[axis + "Reverse"].IsChecked = x.Reverse;
                _numbers[axis + "Minimum"].Text = Number(x.MinimumMm);
                _numbers[axis + "Maximum"].Text = Number(x.MaximumMm);
                _numbers[axis + "Travel"].Text = Number(reference.TravelMm);
                _flags[axis + "SoftLimits"].IsChecked = x.SoftLimitsEnabled;
                _numbers[axis + "EncoderScale"].Text = Number(x.EncoderCountsPerMm);
                _numbers[axis + "EncoderTolerance"].Text = Number(x.EncoderToleranceCounts);
                _flags[axis + "EncoderReverse"].IsChecked = x.EncoderReverse;
            }
            FirstAxis.SelectedIndex = s.Positioning.SwapAxes ? 1 : 0;
            JogReverseX.IsChecked = s.JogReverseX;
            JogReverseY.IsChecked = s.JogReverseY;
            ReverseXTravel.IsChecked = s.Split.TableDirectionX == -1;
            ReverseYTravel.IsChecked = s.Split.TableDirectionY == -1;
            Settle.Text = Number(s.SettleMilliseconds);
            MoveTimeout.Text = Number(s.MaximumMoveTimeoutMilliseconds / 1000d);
            ExternalInPosition.IsChecked = s.RequireExternalInPosition;
            EncoderVerification.IsChecked = s.RequireEncoderFeedback;
        }
        finally { _presetSync = false; }
    }

    /// <summary>Create a complete "candidate" from the current qualified input in memory to judge whether the preset should still match.</summary>
    private TiledMarkingSettings TryReadHardwareDraft()
    {
        // Any parse or validation error returns null, and UpdatePresetProvenance then reports the
        // preset as modified. Settle and timeout are only parsed here, not range-checked.
        try
        {
            var draft = Clone(_source);
            draft.XAxis = ReadAxis("X", _source.XAxis);
            draft.YAxis = ReadAxis("Y", _source.YAxis);
            draft.Positioning.SwapAxes = FirstAxis.SelectedIndex == 1;
            draft.JogReverseX = JogReverseX.IsChecked == true;
            draft.JogReverseY = JogReverseY.IsChecked == true;
            draft.Split.TableDirectionX = ReverseXTravel.IsChecked == true ? -1 : 1;
            draft.Split.TableDirectionY = ReverseYTravel.IsChecked == true ? -1 : 1;
            draft.XReference.TravelMm = Read("XTravel", true);
            draft.YReference.TravelMm = Read("YTravel", true);
            draft.SettleMilliseconds = (int)ParseNumber(Settle.Text, "Settle");
            draft.MaximumMoveTimeoutMilliseconds = (int)(ParseNumber(MoveTimeout.Text, "Timeout") * 1000);
            draft.RequireExternalInPosition = ExternalInPosition.IsChecked == true;
            draft.RequireEncoderFeedback = EncoderVerification.IsChecked == true;
            return draft;
        }
        catch { return null; }
    }

    /// <summary>
    /// Runs after each input change. It does nothing during sync or while PresetProvenance is not
    /// yet set. With no applied preset the text is empty; otherwise it shows the preset as active
    /// with its verified state, or as modified when the form no longer matches or cannot be read.
    /// </summary>
    private void UpdatePresetProvenance()
    {
        if (_presetSync || PresetProvenance == null) return;
        if (_appliedPreset == null) { PresetProvenance.Text = ""; return; }
        var draft = TryReadHardwareDraft();
        var match = draft != null && TiledMachinePreset.HardwareEquals(draft, _appliedPreset.Machine);
        PresetProvenance.Text = match ? TELVIBEX.Resources.Localization.AxisSettingsText.F("MachinePresetActive", _appliedPreset.Name, TELVIBEX.Resources.Localization.AxisSettingsText.T(_appliedPreset.Verified ? "MachinePresetVerified" : "MachinePresetUnverified"))
                                      : TELVIBEX.Resources.Localization.AxisSettingsText.F("MachinePresetModified", _appliedPreset.Name);
    }

    /// <summary>Shows only the Z tab and hides the machine preset controls.</summary>
    internal void ShowZOnly()
    {
        // From here on TryPrepareSave keeps the XY settings as stored and reads only the Z inputs.
        _zOnly = true;
        Title = TELVIBEX.Resources.Localization.AxisSettingsText.T("ZAxis");
        MachinePresetSection.Visibility = Visibility.Collapsed;
        SavePresetPanel.Visibility = Visibility.Collapsed;
        // Every tab but Z is collapsed and Z is selected, so AxisTabs_SelectionChanged hides the
        // arrival options.
        foreach (TabItem tab in AxisTabs.Items) tab.Visibility = tab == ZTab ? Visibility.Visible : Visibility.Collapsed;
        AxisTabs.SelectedItem = ZTab;
    }

    /// <summary>
    /// Deep copy through a JSON round trip, so the dialog never edits the caller's settings
    /// objects.
    /// </summary>
    private static TiledMarkingSettings Clone(TiledMarkingSettings source) => JsonSerializer.Deserialize<TiledMarkingSettings>(JsonSerializer.Serialize(source))!;

    // Formatted in the current culture; "G" gives the shortest round-trippable text.
    // Locales using "," as decimal mark see numbers the same way they type them, consistent with ParseNumber.
    private static string Number(double value) => value.ToString("G", System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>
    /// DockPanel with an optional help tip docked right and the wrapped text filling the rest. The
    /// tip is registered only when helpName is given, so it can be found by that name.
    /// </summary>
    private Panel Heading(string key, string helpKey = null, string helpName = null)
    {
        var panel = new DockPanel { LastChildFill = true };
        if (helpKey != null)
        {
            var tip = new AxisSettingsHelpTip { Text = TELVIBEX.Resources.Localization.AxisSettingsText.T(helpKey) };
            if (helpName != null) { tip.Name = helpName; RegisterName(helpName, tip); }
            DockPanel.SetDock(tip, Dock.Right); panel.Children.Add(tip);
        }
        panel.Children.Add(new TextBlock { Text = TELVIBEX.Resources.Localization.AxisSettingsText.T(key), TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });
        return panel;
    }

    /// <summary>
    /// Adds a GroupBox around a two-column UniformGrid and returns the grid, so the inputs added to
    /// it fill two per row. compact lowers the top padding and bottom margin.
    /// </summary>
    private Panel Section(Panel parent, string key, string helpKey = null, bool compact = false)
    {
        var grid = new UniformGrid { Columns = 2 };
        parent.Children.Add(new GroupBox
        {
            Header = Heading(key, helpKey),
            Content = grid,
            BorderBrush = new SolidColorBrush(Color.FromRgb(217, 225, 235)),
            Padding = new Thickness(8, compact ? 4 : 8, 8, 0),
            Margin = new Thickness(0, 0, 0, compact ? 8 : 12)
        });
        return grid;
    }

    /// <summary>
    /// Both layouts register the same input names (travel, pulses, speeds, acceleration, limits,
    /// encoder, check boxes and reference), so the readers need no layout check. Only their
    /// grouping and labels differ.
    /// </summary>
    private void BuildXyFields(Panel parent, string axis, CC3DXYAxisSettings settings)
    {
        // The axis name, its channel hint and the calibration button share one row.
        var channelHint = new AxisSettingsHelpTip { Name = axis + "ChannelHint" }; _channelHints.Add(axis, channelHint);
        RegisterName(channelHint.Name, channelHint);
        var heading = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 0, 8, 12) };
        heading.Children.Add(new TextBlock { Text = TELVIBEX.Resources.Localization.AxisSettingsText.T(axis + "Axis"), FontSize = 18, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
        heading.Children.Add(channelHint);
        // Empty suffix: these are the dialog's own calibration buttons.
        var calibrate = CreateCalibrationButton(axis == "X", ""); calibrate.Margin = new Thickness(12, 0, 0, 0); calibrate.VerticalAlignment = VerticalAlignment.Center;
        heading.Children.Add(calibrate);
        parent.Children.Add(heading);
        if (_xyOnly)
        {
            var basics = Section(parent, "QuickSettings", "QuickSettingsHint");
            // In this layout travel is labeled as configured travel, and ReadAxis checks the
            // soft-limit span against it.
            AddNumber(basics, axis + "Travel", "ConfiguredTravel", (axis == "X" ? _source.XReference : _source.YReference).TravelMm);
            _numbers[axis + "Travel"].ToolTip = TELVIBEX.Resources.Localization.AxisSettingsText.T("ConfiguredTravelHint");
            AddNumber(basics, axis + "Pulses", "Pulses", settings.PulsesPerMm);
            AddNumber(basics, axis + "Speed", "Speed", settings.SpeedMmPerSecond);
            AddFlag(basics, axis + "Reverse", "Reverse", settings.Reverse);
            AddFlag(basics, axis + "SoftLimits", "SoftLimits", settings.SoftLimitsEnabled);
            var advanced = new StackPanel();
            var expander = new Expander { Name = axis + "AdvancedSettings", Header = Heading("Advanced"), Content = advanced, IsExpanded = false, Margin = new Thickness(0, 0, 0, 8) };
            RegisterName(expander.Name, expander);
            AutomationProperties.SetAutomationId(expander, expander.Name);
            parent.Children.Add(expander);
            var motion = Section(advanced, "MotionGroup");
            AddNumber(motion, axis + "InitialSpeed", "InitialSpeed", settings.InitialSpeedMmPerSecond ?? settings.SpeedMmPerSecond);
            AddNumber(motion, axis + "Acceleration", "Acceleration", settings.AccelerationMmPerSecondSquared);
            AddNumber(motion, axis + "HomeSpeed", "HomeSpeed", settings.HomeSpeedMmPerSecond ?? settings.SpeedMmPerSecond);
            var limits = Section(advanced, "TravelLimits");
            AddNumber(limits, axis + "Minimum", "Minimum", settings.MinimumMm);
            AddNumber(limits, axis + "Maximum", "Maximum", settings.MaximumMm);
            var encoder = Section(advanced, "EncoderGroup", "EncoderHint");
            AddNumber(encoder, axis + "EncoderScale", "EncoderScale", settings.EncoderCountsPerMm);
            AddNumber(encoder, axis + "EncoderTolerance", "EncoderTolerance", settings.EncoderToleranceCounts);
            AddFlag(encoder, axis + "EncoderReverse", "EncoderReverse", settings.EncoderReverse);
            BuildReferenceFields(advanced, axis, axis == "X" ? _source.XReference : _source.YReference);
            return;
        }
        var travel = Section(parent, "TravelGroup", compact: true);
        AddNumber(travel, axis + "Minimum", "Minimum", settings.MinimumMm);
        AddNumber(travel, axis + "Maximum", "Maximum", settings.MaximumMm);
        AddNumber(travel, axis + "Travel", "TravelReference", (axis == "X" ? _source.XReference : _source.YReference).TravelMm);
        AddFlag(travel, axis + "SoftLimits", "SoftLimits", settings.SoftLimitsEnabled);
        var motion2 = Section(parent, "MotionGroup", compact: true);
        AddNumber(motion2, axis + "Pulses", "Pulses", settings.PulsesPerMm);
        AddNumber(motion2, axis + "Speed", "Speed", settings.SpeedMmPerSecond);
        AddNumber(motion2, axis + "InitialSpeed", "InitialSpeed", settings.InitialSpeedMmPerSecond ?? settings.SpeedMmPerSecond);
        AddNumber(motion2, axis + "Acceleration", "Acceleration", settings.AccelerationMmPerSecondSquared);
        AddNumber(motion2, axis + "HomeSpeed", "HomeSpeed", settings.HomeSpeedMmPerSecond ?? settings.SpeedMmPerSecond);
        AddFlag(motion2, axis + "Reverse", "Reverse", settings.Reverse);
        var encoderPanel = Section(parent, "EncoderGroup", "EncoderHint", compact: true);
        AddNumber(encoderPanel, axis + "EncoderScale", "EncoderScale", settings.EncoderCountsPerMm);
        AddNumber(encoderPanel, axis + "EncoderTolerance", "EncoderTolerance", settings.EncoderToleranceCounts);
        AddFlag(encoderPanel, axis + "EncoderReverse", "EncoderReverse", settings.EncoderReverse);
        BuildReferenceFields(parent, axis, axis == "X" ? _source.XReference : _source.YReference);
    }

    /// <summary>
    /// Validate runs on the stored positioning before anything is shown, so invalid stored values
    /// stop the constructor. The preset grid has a 42-pixel label column, a header row and rows 1
    /// to 10 for P0 to P9, which read Presets[0] to Presets[9].
    /// </summary>
    private void BuildPositioningFields()
    {
        var positioning = _source.Positioning;
        positioning.Validate();
        FirstAxis.SelectedIndex = positioning.SwapAxes ? 1 : 0;
        var basics = Section(PositioningBasics, "ProgramOrigin", "ProgramOriginHint");
        AddNumber(basics, "ProgramOriginX", "XMillimeters", positioning.ProgramOriginX);
        AddNumber(basics, "ProgramOriginY", "YMillimeters", positioning.ProgramOriginY);
        var speed = Section(PositioningBasics, "SpeedRange");
        AddNumber(speed, "MinimumSpeedPercent", "MinimumPercent", positioning.MinimumSpeedPercent);
        AddNumber(speed, "MaximumSpeedPercent", "MaximumPercent", positioning.MaximumSpeedPercent);
        var end = new StackPanel { Margin = new Thickness(8, 4, 8, 8) };
        end.Children.Add(Heading("WorkEndPreset", "PositioningSaveHint"));
        _workEndPreset = new ComboBox { Name = "WorkEndPreset", Margin = new Thickness(0, 5, 0, 8), Padding = new Thickness(6, 4, 6, 4) };
        AutomationProperties.SetAutomationId(_workEndPreset, _workEndPreset.Name);
        RegisterName(_workEndPreset.Name, _workEndPreset);
        _workEndPreset.Items.Add(TELVIBEX.Resources.Localization.AxisSettingsText.T("NoEndPosition"));
        for (var i = 0; i < 10; i++) _workEndPreset.Items.Add("P" + i);
        // -1 selects item 0 ("no end position"); e.g. 3 selects item 4, "P3".
        _workEndPreset.SelectedIndex = positioning.WorkEndPreset + 1;
        end.Children.Add(_workEndPreset);
        PositioningBasics.Children.Add(end);
        PresetFields.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(42) });
        PresetFields.ColumnDefinitions.Add(new ColumnDefinition());
        PresetFields.ColumnDefinitions.Add(new ColumnDefinition());
        PresetFields.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        AddPresetLabel(TELVIBEX.Resources.Localization.AxisSettingsText.T("PresetLabel"), 0, 0);
        AddPresetLabel(TELVIBEX.Resources.Localization.AxisSettingsText.T("XMillimeters"), 0, 1);
        AddPresetLabel(TELVIBEX.Resources.Localization.AxisSettingsText.T("YMillimeters"), 0, 2);
        for (var i = 0; i < 10; i++)
        {
            PresetFields.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            AddPresetLabel("P" + i, i + 1, 0);
            AddPresetNumber(i, "X", positioning.Presets[i].X, 1);
            AddPresetNumber(i, "Y", positioning.Presets[i].Y, 2);
        }
        // Requires _channelHints to be filled, which BuildXyFields does first.
        UpdateChannelHints();
    }

    /// <summary>
    /// Places a text label in the given cell of PresetFields.
    /// </summary>
    private void AddPresetLabel(string text, int row, int column)
    {
        var label = new TextBlock { Text = text, Margin = new Thickness(4, 5, 4, 5), VerticalAlignment = VerticalAlignment.Center };
        Grid.SetRow(label, row); Grid.SetColumn(label, column); PresetFields.Children.Add(label);
    }

    /// <summary>
    /// Tag holds the localization key Read uses for error messages. Unlike AddNumber, no
    /// TextChanged handler is attached, so editing a preset coordinate does not refresh the
    /// provenance text.
    /// </summary>
    private void AddPresetNumber(int preset, string axis, double value, int column)
    {
        var name = "Preset" + preset + axis;
        var input = new TextBox { Name = name, Text = Number(value), Tag = axis + "Millimeters" };
        AutomationProperties.SetAutomationId(input, name);
        AutomationProperties.SetName(input, "P" + preset + " " + TELVIBEX.Resources.Localization.AxisSettingsText.T(axis + "Millimeters"));
        RegisterName(name, input); _numbers.Add(name, input);
        Grid.SetRow(input, preset + 1); Grid.SetColumn(input, column); PresetFields.Children.Add(input);
    }

    /// <summary>
    /// Rewrites the second-axis summary and each channel hint for the current first-axis choice.
    /// </summary>
    private void UpdateChannelHints()
    {
        // Shows which controller channel each axis uses for the chosen first-axis order.
        var yIsFirst = FirstAxis.SelectedIndex == 1;
        // Guarded because SecondAxisSummary may not be set yet when the hints are first updated.
        if (SecondAxisSummary != null)
            SecondAxisSummary.Text = TELVIBEX.Resources.Localization.AxisSettingsText.F("SecondAxisSummary", yIsFirst ? "X" : "Y");
        foreach (var item in _channelHints)
        {
            // Parsed as (Key == "X") == yIsFirst: X gets channel 0 and Y channel 1, swapped when Y
            // is first. This matches the native index expected by SuspendMismatchedCalibration.
            var channel = item.Key == "X" == yIsFirst ? 1 : 0;
            item.Value.Text = TELVIBEX.Resources.Localization.AxisSettingsText.F("ChannelHint", item.Key, TELVIBEX.Resources.Localization.AxisSettingsText.T(channel == 0 ? "FirstAxisShort" : "SecondAxisShort"), channel);
        }
    }

    private void FirstAxis_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateChannelHints();

    /// <summary>
    /// Shows the native Z draft in mm units. Pulses per mm is pulses per revolution times scale
    /// compensation divided by length per revolution; e.g. 10000 × 1 / 5 = 2000, so a run speed of
    /// 20000 pulses/s shows as 10 mm/s. A length per revolution of 0 or less shows 0, which ReadZ
    /// rejects if the Z inputs are edited.
    /// </summary>
    private void BuildZFields()
    {
        if (_zSource == null) { ZFields.Children.Add(new TextBlock { Text = TELVIBEX.Resources.Localization.AxisSettingsText.T("ZUnavailable"), TextWrapping = TextWrapping.Wrap }); return; }
        ZFields.Children.Add(Heading("ZAxis", "ZHint"));
        var pulsesPerMm = _zSource.LengthPerRevolution > 0 ? _zSource.PulsesPerRevolution * _zSource.ScaleCompensation / _zSource.LengthPerRevolution : 0d;
        var motion = Section(ZFields, "MotionGroup");
        AddNumber(motion, "ZPulses", "Pulses", pulsesPerMm);
        AddNumber(motion, "ZSpeed", "Speed", pulsesPerMm > 0 ? _zSource.RunSpeed / pulsesPerMm : 0);
        AddNumber(motion, "ZStartSpeed", "StartSpeed", pulsesPerMm > 0 ? _zSource.StartSpeed / pulsesPerMm : 0);
        AddNumber(motion, "ZAccelTime", "AccelTime", _zSource.AccelTime);
        AddNumber(motion, "ZDecelTime", "DecelTime", _zSource.DecelTime);
        AddFlag(motion, "ZReverse", "Reverse", _zSource.InvertDirection);
        var travel = Section(ZFields, "TravelGroup");
        AddNumber(travel, "ZMinimum", "Minimum", _zSource.MinCoord);
        AddNumber(travel, "ZMaximum", "Maximum", _zSource.MaxCoord);
        AddFlag(travel, "ZSoftLimits", "SoftLimits", _zSource.LimitEnabled);
        var relief = Section(ZFields, "ReliefMechanicalZ");
        AddFlag(relief, "ZReliefEnabled", "ReliefMechanicalZEnabled", _zSource.Cc3dMechanicalZEnabled);
        // Remember the initial Z inputs so ReadZ can tell whether they were edited.
        foreach (var item in _numbers) if (item.Key.StartsWith("Z", StringComparison.Ordinal)) _originalZNumbers.Add(item.Key, item.Value.Text);
        foreach (var item in _flags) if (item.Key.StartsWith("Z", StringComparison.Ordinal)) _originalZFlags.Add(item.Key, item.Value.IsChecked);
    }

    /// <summary>
    /// The texts are compared exactly, so retyping "10" as "10.0" counts as an edit.
    /// </summary>
    private bool ZFieldsUnchanged()
    {
        foreach (var item in _originalZNumbers) if (!string.Equals(_numbers[item.Key].Text, item.Value, StringComparison.Ordinal)) return false;
        foreach (var item in _originalZFlags) if (_flags[item.Key].IsChecked != item.Value) return false;
        return true;
    }

    /// <summary>
    /// Adds a labeled text box. The help tip key depends on the label key, and Tag keeps the label
    /// key for Read's error message. Registering a duplicate name throws, both in the name scope
    /// and in _numbers.
    /// </summary>
    private void AddNumber(Panel parent, string name, string key, double value)
    {
        var row = new StackPanel { Margin = new Thickness(8, 0, 8, 0) };
        row.Children.Add(Heading(key, key switch { "Pulses" => "PulsesHelp", "Speed" or "StartSpeed" or "InitialSpeed" => "SpeedHelp", "Minimum" or "Maximum" => "LimitsHelp", "Acceleration" => "AccelerationHelp", "HomeSpeed" => "HomeSpeedHint", "TravelReference" or "ConfiguredTravel" => "ConfiguredTravelHint", "EncoderScale" or "EncoderTolerance" => "EncoderHint", _ => null }));
        var input = new TextBox { Name = name, Text = Number(value), Tag = key };
        AutomationProperties.SetAutomationId(input, name);
        AutomationProperties.SetName(input, TELVIBEX.Resources.Localization.AxisSettingsText.T(key));
        RegisterName(name, input); _numbers.Add(name, input);
        // Every numeric input built here refreshes the preset provenance when its text changes.
        input.TextChanged += (_, _) => UpdatePresetProvenance();
        row.Children.Add(input);
        parent.Children.Add(row);
    }

    /// <summary>
    /// Adds a wrapped check box with an optional help tip docked right; both Checked and Unchecked
    /// refresh the provenance.
    /// </summary>
    private void AddFlag(Panel parent, string name, string key, bool value)
    {
        var check = new CheckBox
        {
            Name = name, IsChecked = value, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 6, 8, 12),
            Content = new TextBlock { Text = TELVIBEX.Resources.Localization.AxisSettingsText.T(key), TextWrapping = TextWrapping.Wrap }
        };
        RegisterName(name, check); _flags.Add(name, check);
        check.Checked += (_, _) => UpdatePresetProvenance(); check.Unchecked += (_, _) => UpdatePresetProvenance();
        var panel = new DockPanel();
        var hintKey = key switch { "SoftLimits" => "LimitsHelp", "Reverse" => "DirectionHelp", "EncoderReverse" => "EncoderHint", _ => null };
        if (hintKey != null)
        {
            var tip = new AxisSettingsHelpTip { Text = TELVIBEX.Resources.Localization.AxisSettingsText.T(hintKey), Margin = new Thickness(0, 0, 8, 0) };
            DockPanel.SetDock(tip, Dock.Right); panel.Children.Add(tip);
        }
        panel.Children.Add(check);
        parent.Children.Add(panel);
    }


    /// <summary>
    /// Tries the current culture, then the invariant culture, and rejects NaN and infinities. In a
    /// comma-decimal culture "1,5" gives 1.5 and "1.5" falls through to invariant parsing;
    /// NumberStyles.Float allows no group separators. The condition groups as (both parses fail) or
    /// (value not finite).
    /// </summary>
    internal static double ParseNumber(string text, string label)
    {
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out var value) &&
            !double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ||
            !double.IsFinite(value))
            throw new ArgumentException(TELVIBEX.Resources.Localization.AxisSettingsText.F("InputError", label));
        return value;
    }
    /// <summary>
    /// positive excludes zero; nonNegative allows it. The error names the input's Tag key.
    /// </summary>
    private double Read(string name, bool positive = false, bool nonNegative = false)
    {
        var input = _numbers[name]; var value = ParseNumber(input.Text, TELVIBEX.Resources.Localization.AxisSettingsText.T((string)input.Tag));
        if (positive && value <= 0 || nonNegative && value < 0) throw new ArgumentException(TELVIBEX.Resources.Localization.AxisSettingsText.F("InputError", TELVIBEX.Resources.Localization.AxisSettingsText.T((string)input.Tag)));
        return value;
    }

    /// <summary>
    /// The value must be whole, at least 0 and at most int.MaxValue; "3.0" gives 3.
    /// </summary>
    private int ReadInteger(string name)
    {
        var value = Read(name, nonNegative: true);
        if (value > int.MaxValue || value != Math.Truncate(value)) throw new ArgumentException(TELVIBEX.Resources.Localization.AxisSettingsText.F("InputError", TELVIBEX.Resources.Localization.AxisSettingsText.T((string)_numbers[name].Tag)));
        return (int)value;
    }

    /// <summary>
    /// Starts from the stored axis as JSON and overwrites only the fields that have inputs. It then
    /// suspends a stale position calibration and checks that the minimum is below the maximum
    /// before validating.
    /// </summary>
    private CC3DXYAxisSettings ReadAxis(string axis, CC3DXYAxisSettings original, bool validateCalibration = true)
    {
        // Keep the last read copy and only overwrite fields actively edited by the user.
        // Fields without an input, such as the position calibration, are kept.
        var values = JsonSerializer.SerializeToNode(original)!.AsObject();
        values["PulsesPerMm"] = Read(axis + "Pulses", true);
        var speed = Read(axis + "Speed", true);
        values["SpeedMmPerSecond"] = speed;
        var initialSpeed = Read(axis + "InitialSpeed", true);
        var homeSpeed = Read(axis + "HomeSpeed", true);
        // An initial or home speed that was unset and is typed equal to the speed stays unset, so
        // it keeps following the speed. Example: unset, speed 50, input 50 stays null; input 40
        // stores 40. A value that was set is always written.
        values["InitialSpeedMmPerSecond"] = original.InitialSpeedMmPerSecond is null && initialSpeed == speed ? null : initialSpeed;
        values["HomeSpeedMmPerSecond"] = original.HomeSpeedMmPerSecond is null && homeSpeed == speed ? null : homeSpeed;
        values["AccelerationMmPerSecondSquared"] = Read(axis + "Acceleration", true);
        values["SoftLimitsEnabled"] = _flags[axis + "SoftLimits"].IsChecked == true;
        values["Reverse"] = _flags[axis + "Reverse"].IsChecked == true;
        var minimum = Read(axis + "Minimum");
        var maximum = Read(axis + "Maximum");
        var softLimits = _flags[axis + "SoftLimits"].IsChecked == true;
        // In the quick layout with soft limits on, the span maximum minus minimum may exceed the
        // configured travel only by 0.000001 mm. Example: with travel 300, limits 0 to 301 are
        // rejected.
        if (_xyOnly && softLimits)
        {
            var configuredTravel = Read(axis + "Travel", true);
            var machineTravel = maximum - minimum;
            if (!double.IsFinite(machineTravel) || machineTravel > configuredTravel + 0.000001)
                throw new ArgumentException(TELVIBEX.Resources.Localization.AxisSettingsText.T("SoftLimitRangeMismatch"));
        }
        values["MinimumMm"] = minimum;
        values["MaximumMm"] = maximum;
        values["EncoderCountsPerMm"] = Read(axis + "EncoderScale", false, true);
        values["EncoderToleranceCounts"] = ReadInteger(axis + "EncoderTolerance");
        values["EncoderReverse"] = _flags[axis + "EncoderReverse"].IsChecked == true;
        // This runs before deserializing, so a calibration made with other pulses, another
        // direction or another swap is disabled in the returned axis.
        SuspendMismatchedCalibration(values, axis == "X", FirstAxis.SelectedIndex == 1);
        var draft = JsonSerializer.Deserialize<CC3DXYAxisSettings>(values)!;
        if (draft.MinimumMm >= draft.MaximumMm)
            throw new ArgumentException(axis + ": " + TELVIBEX.Resources.Localization.AxisSettingsText.T("LimitsError"));
        // Without calibration validation only a copy with the calibration disabled is checked; the returned axis keeps it.
        var validated = validateCalibration ? draft : MechanicalXYCalibrationWorkflow.WithCalibration(draft, draft.PositionCalibration, false);
        validated.Validate();
        return draft;
    }

    /// <summary>
    /// Converts the mm inputs back to native units. Length per revolution is pulses per revolution
    /// times scale compensation divided by pulses per mm (e.g. 10000 × 1 / 2000 = 5). Speeds become
    /// pulses/s rounded away from zero, e.g. 10 mm/s × 2000 = 20000.
    /// </summary>
    private MechanicalZAxisDraft ReadZ()
    {
        if (_zSource == null) return null;
        // Outside the Z-only view, untouched Z inputs return an unchanged copy of the original Z settings.
        if (!_zOnly && ZFieldsUnchanged()) return _zSource.Clone();
        var draft = _zSource.Clone();
        var pulses = Read("ZPulses", true);
        var speed = Read("ZSpeed", true);
        var startSpeed = Read("ZStartSpeed", true);
        var minimum = Read("ZMinimum");
        var maximum = Read("ZMaximum");
        if (minimum >= maximum) throw new ArgumentException("Z: " + TELVIBEX.Resources.Localization.AxisSettingsText.T("LimitsError"));
        // The start speed may equal the run speed but must not exceed it.
        if (startSpeed > speed) throw new ArgumentException(TELVIBEX.Resources.Localization.AxisSettingsText.F("InputError", TELVIBEX.Resources.Localization.AxisSettingsText.T("StartSpeed")));
        // A stored zero pulses per revolution is replaced by 1 so the derived length per
        // revolution can be positive.
        if (draft.PulsesPerRevolution == 0) draft.PulsesPerRevolution = 1;
        draft.LengthPerRevolution = FiniteFloat(draft.PulsesPerRevolution * draft.ScaleCompensation / pulses, "Pulses", positive: true);
        // checked makes a value beyond the uint range throw OverflowException, which
        // TryPrepareSave reports in Status.
        draft.RunSpeed = checked((uint)Math.Round(speed * pulses, MidpointRounding.AwayFromZero));
        draft.StartSpeed = checked((uint)Math.Round(startSpeed * pulses, MidpointRounding.AwayFromZero));
        // Speeds that round to 0 pulses/s are rejected; e.g. 0.0002 mm/s × 2000 = 0.4, which
        // rounds to 0.
        if (draft.RunSpeed == 0 || draft.StartSpeed == 0) throw new ArgumentException(TELVIBEX.Resources.Localization.AxisSettingsText.F("InputError", TELVIBEX.Resources.Localization.AxisSettingsText.T("Speed")));
        draft.MinCoord = FiniteFloat(minimum, "Minimum");
        draft.MaxCoord = FiniteFloat(maximum, "Maximum");
        draft.AccelTime = FiniteFloat(Read("ZAccelTime", false, true), "AccelTime");
        draft.DecelTime = FiniteFloat(Read("ZDecelTime", false, true), "DecelTime");
        draft.InvertDirection = _flags["ZReverse"].IsChecked == true;
        draft.LimitEnabled = _flags["ZSoftLimits"].IsChecked == true;
        draft.Cc3dMechanicalZEnabled = _flags["ZReliefEnabled"].IsChecked == true;
        // Relief mechanical Z is accepted only together with Z soft limits.
        if (draft.Cc3dMechanicalZEnabled && !draft.LimitEnabled) throw new ArgumentException(TELVIBEX.Resources.Localization.AxisSettingsText.T("MechanicalZNeedsLimits"));
        return draft;
    }

    /// <summary>
    /// Narrowing to float can turn a huge double into infinity (e.g. 1e39), which is then rejected
    /// like NaN; positive also rejects zero and negative results.
    /// </summary>
    private static float FiniteFloat(double value, string key, bool positive = false)
    {
        var result = (float)value;
        if (!float.IsFinite(result) || positive && result <= 0) throw new ArgumentException(TELVIBEX.Resources.Localization.AxisSettingsText.F("InputError", TELVIBEX.Resources.Localization.AxisSettingsText.T(key)));
        return result;
    }

    // Write in memory only; the caller saves this page config and the device parameters in the same push.
    internal bool TryPrepareSave()
    {
        // Both results are cleared first, so a failed prepare leaves them null.
        EditedSettings = null;
        EditedZSettings = null;
        try
        {
            // Z-only view: the XY settings are returned as stored copies without reading the XY
            // inputs.
            if (_zOnly) { EditedZSettings = ReadZ(); EditedSettings = Clone(_source); return true; }
            var settings = Clone(_source);
            settings.XAxis = ReadAxis("X", _source.XAxis);
            settings.YAxis = ReadAxis("Y", _source.YAxis);
            settings.RequireExternalInPosition = ExternalInPosition.IsChecked == true;
            settings.RequireEncoderFeedback = EncoderVerification.IsChecked == true;
            // Encoder verification needs a scale above zero on both axes; only then are the axes'
            // own encoder checks run.
            if (settings.RequireEncoderFeedback && (settings.XAxis.EncoderCountsPerMm <= 0 || settings.YAxis.EncoderCountsPerMm <= 0))
                throw new ArgumentException(TELVIBEX.Resources.Localization.AxisSettingsText.T("EncoderRequired"));
            if (settings.RequireEncoderFeedback)
            {
                settings.XAxis.ValidateEncoderFeedback();
                settings.YAxis.ValidateEncoderFeedback();
            }
            var settle = ParseNumber(Settle.Text, TELVIBEX.Resources.Localization.AxisSettingsText.T("Settle"));
            if (settle < 0 || settle > 30_000 || settle != Math.Truncate(settle))
                throw new ArgumentException(TELVIBEX.Resources.Localization.AxisSettingsText.F("InputError", TELVIBEX.Resources.Localization.AxisSettingsText.T("Settle")));
            settings.SettleMilliseconds = (int)settle;
            var timeoutMilliseconds = ParseNumber(MoveTimeout.Text, TELVIBEX.Resources.Localization.AxisSettingsText.T("Timeout")) * 1000;
            // The timeout must come to whole ms from 1000 to 600000: 1.5 s gives 1500, while 0.5 s
            // and 1.0005 s are rejected.
            if (timeoutMilliseconds < 1000 || timeoutMilliseconds > 600_000 || timeoutMilliseconds != Math.Truncate(timeoutMilliseconds))
                throw new ArgumentException(TELVIBEX.Resources.Localization.AxisSettingsText.F("InputError", TELVIBEX.Resources.Localization.AxisSettingsText.T("Timeout")));
            settings.MaximumMoveTimeoutMilliseconds = (int)timeoutMilliseconds;
            settings.JogReverseX = JogReverseX.IsChecked == true;
            settings.JogReverseY = JogReverseY.IsChecked == true;
            settings.Split.TableDirectionX = ReverseXTravel.IsChecked == true ? -1 : 1;
            settings.Split.TableDirectionY = ReverseYTravel.IsChecked == true ? -1 : 1;
            // Cloned so the positioning fields without inputs are kept while the ones below are
            // overwritten.
            settings.Positioning = _source.Positioning.Clone();
            settings.Positioning.SwapAxes = FirstAxis.SelectedIndex == 1;
            settings.Positioning.ProgramOriginX = Read("ProgramOriginX");
            settings.Positioning.ProgramOriginY = Read("ProgramOriginY");
            settings.Positioning.MinimumSpeedPercent = Read("MinimumSpeedPercent", true);
            settings.Positioning.MaximumSpeedPercent = Read("MaximumSpeedPercent", true);
            // Both percentages must be above zero, the minimum must not exceed the maximum, and
            // the maximum must not exceed 200.
            if (settings.Positioning.MinimumSpeedPercent > settings.Positioning.MaximumSpeedPercent ||
                settings.Positioning.MaximumSpeedPercent > 200)
                throw new ArgumentException(TELVIBEX.Resources.Localization.AxisSettingsText.F("InputError", TELVIBEX.Resources.Localization.AxisSettingsText.T("SpeedRange")));
            settings.Positioning.WorkEndPreset = _workEndPreset.SelectedIndex - 1;
            for (var i = 0; i < 10; i++)
            {
                settings.Positioning.Presets[i].X = Read("Preset" + i + "X");
                settings.Positioning.Presets[i].Y = Read("Preset" + i + "Y");
            }
            settings.Positioning.Validate();
            // References are read after the axes, so the drive factors below use the pulses per mm
            // just read.
            settings.XReference = ReadReference("X", _source.XReference);
            settings.YReference = ReadReference("Y", _source.YReference);
            MechanicalXYCalibrationWorkflow.UpdateDriveFactor(settings.XReference, settings.XAxis.PulsesPerMm);
            MechanicalXYCalibrationWorkflow.UpdateDriveFactor(settings.YReference, settings.YAxis.PulsesPerMm);
            settings.MachinePresetName = _appliedPreset?.Name;
            // Z is read last. The results are assigned only after every step passed, so callers
            // never see a partly read form.
            var zDraft = ReadZ();
            EditedSettings = settings;
            EditedZSettings = zDraft;
            // A successful read clears any earlier error message.
            Status.Text = "";
            return true;
        }
        catch (Exception ex) { Status.Text = TELVIBEX.Resources.Localization.OperatorErrorText.Format(ex); return false; }
    }
    /// <summary>
    /// In WPF, setting DialogResult to true closes the modal dialog, so a save that fails keeps it
    /// open with the error shown.
    /// </summary>
    private void Save_Click(object sender, RoutedEventArgs e) { if (TryAcceptSave()) DialogResult = true; }
    /// <summary>
    /// Prepares the settings and then runs the caller's commit; both failure paths report in Status
    /// and return false.
    /// </summary>
    internal bool TryAcceptSave()
    {
        if (!TryPrepareSave()) return false;
        try { CommitPreparedSettings?.Invoke(); Status.Text = ""; return true; }
        catch (Exception ex) { Status.Text = TELVIBEX.Resources.Localization.OperatorErrorText.Format(ex); return false; }
    }
    /// <summary>
    /// Both results are cleared, so the caller reads nothing after a cancel.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) { EditedSettings = null; EditedZSettings = null; Close(); }
    /// <summary>
    /// Guarded because ArrivalOptions may not be set yet when the selection first changes.
    /// </summary>
    private void AxisTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The arrival options are shown only while the arrival tab is selected.
        if (ArrivalOptions != null) ArrivalOptions.Visibility = AxisTabs.SelectedItem == ArrivalTab ? Visibility.Visible : Visibility.Collapsed;
    }
}
