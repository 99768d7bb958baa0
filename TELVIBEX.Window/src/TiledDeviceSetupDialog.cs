/*
 * Edits the X/Y axis drive, travel, speed, limit and layout values of a tiled marking setup,
 * working on a clone of the caller's settings and building the whole WPF tree in code. Every
 * numeric input lives in one dictionary keyed by axis letter plus field name, and each edit
 * refreshes the preset-match line and the total-capacity line. ReadConfiguration parses those
 * boxes into a fresh clone, runs range checks and lets the hosted advanced editor merge its own
 * fields last. TryPrepareSave keeps that result in EditedSettings for the modal Save path or for
 * the docked save callback. Presets are listed, applied through Populate and written as user
 * files, and edge buttons read the live stage position through the supplied delegate.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using TELVIBEX.Core.Tiling;
using TELVIBEX.Laser.Protocol.CC3D;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window;

public sealed class TiledDeviceSetupDialog : Dialog
{
    /// <summary>
    /// Working copy cloned from the caller's settings; ApplyPreset replaces it, AcceptCalibration
    /// and SaveMachinePreset write into it, while ReadConfiguration and the record path only clone
    /// it.
    /// </summary>
    private TiledMarkingSettings _draft;
    /// <summary>
    /// When null, the edge-record buttons and the manual-move button are disabled, and
    /// RecordEdgeAsync reports a board error instead of reading.
    /// </summary>
    private readonly Func<TiledMarkingSettings, CancellationToken, Task<CC3DXYPosition>>? _read;
    private readonly Func<TiledMarkingSettings, double, double, CancellationToken, Task<CC3DXYPosition>>? _jog;
    /// <summary>
    /// Created once, on the first Populate; while it exists ReadConfiguration skips its own
    /// Validate calls and hands the result to this editor to finish.
    /// </summary>
    private MechanicalAxisSettingsDialog? _inlineAdvancedEditor;
    private readonly string _userPresetDirectory;
    /// <summary>
    /// Custom travel text captured when the selection moves from Custom to a fixed size, so it can
    /// be put back if Custom is chosen again.
    /// </summary>
    private (string X, string Y)? _customTravelText;
    /// <summary>
    /// Label plus X and Y travel boxes returned by AddAxisRow; ShowCustomTravel does nothing until
    /// this is set.
    /// </summary>
    private readonly FrameworkElement[]? _customTravel;
    /// <summary>
    /// Preset whose hardware values the current inputs are compared with to produce the provenance
    /// line; null hides that line.
    /// </summary>
    private TiledMachinePreset? _appliedPreset;
    /// <summary>
    /// Set while Populate fills the controls, so the resulting TextChanged and SelectionChanged
    /// events neither rewrite provenance nor count as the user leaving Custom travel.
    /// </summary>
    private bool _populating;
    /// <summary>
    /// Lens field size in millimetres, first from the constructor and then from each lens edit, and
    /// shown in the field label.
    /// </summary>
    private double _fieldMm;
    /// <summary>
    /// Set only by CreateDockedContent; when present, Save and Close call these callbacks instead
    /// of closing the window.
    /// </summary>
    private Action<TiledMarkingSettings>? _embeddedSave;
    private Action? _embeddedClose;

    internal MechanicalAxisSettingsDialog? InlineAdvancedEditor => _inlineAdvancedEditor;

    /// <summary>
    /// Non-null once CreateDockedContent has moved the content out, which also changes DialogOwner.
    /// </summary>
    internal FrameworkElement? DockedContent { get; private set; }

    internal void SetDockedNotice(string text)
    {
        _status.Text = text;
    }

    /// <summary>
    /// After docking, this window no longer shows its content, so child dialogs are owned by this
    /// window's Owner instead.
    /// </summary>
    private System.Windows.Window? DialogOwner => DockedContent == null ? this : Owner;

    /// <summary>
    /// Result of the last successful TryPrepareSave; the Close button and any failed read reset it
    /// to null.
    /// </summary>
    internal TiledMarkingSettings? EditedSettings { get; private set; }

    /// <summary>
    /// Keys are the axis letter followed by the field, such as "XSpeed" or "YTableTravel"; Read
    /// depends on the first character being the axis letter.
    /// </summary>
    private readonly Dictionary<string, TextBox> _numbers = new();
    private readonly Dictionary<string, CheckBox> _reverse = new();
    private readonly Dictionary<string, CheckBox> _softLimits = new();
    private readonly TextBlock _recordState = MachiningPanelStyle.FieldLabel(null, false);
    /// <summary>
    /// Last edge-recording task; a record button starts a new one only after this has completed.
    /// </summary>
    private Task _recording = Task.CompletedTask;
    private readonly ComboBox _layout = new();
    private readonly Grid _table = new();
    private readonly Grid _moreTable = new();
    private readonly ContentControl _inlineAdvancedHost = new();
    private readonly TextBox _presetName = new();
    private readonly CheckBox _presetVerified = new();
    private readonly ComboBox _tableSize = new();
    /// <summary>
    /// Previous table-size index: -1 right after PopulateCore, and TableSizes.Length when Custom
    /// was selected.
    /// </summary>
    private int _previousTableSize = -1;
    private readonly Dictionary<string, TextBlock> _scale = new();
    /// <summary>
    /// Entry i appears at combo index i + 1, because combo index 0 is the "none" item.
    /// </summary>
    private readonly List<TiledMachinePreset> _presets = new();
    private readonly ComboBox _preset = new();
    private readonly TextBlock _provenance = MachiningPanelStyle.FieldLabel(null, false);
    private readonly TextBlock _status = MachiningPanelStyle.FieldLabel(null, false);
    private readonly TextBlock _capacity = MachiningPanelStyle.FieldLabel(null, false);

    /// <summary>
    /// A null presets list loads them with TiledMachinePreset.LoadAll; editLens gets an owner
    /// window and returns the new field size in millimetres.
    /// </summary>
    internal TiledDeviceSetupDialog(
        TiledMarkingSettings source,
        Func<TiledMarkingSettings, CancellationToken, Task<CC3DXYPosition>>? read,
        Func<TiledMarkingSettings, double, double, CancellationToken, Task<CC3DXYPosition>>? jog,
        double fieldSize,
        Func<System.Windows.Window, double>? editLens = null,
        IReadOnlyList<TiledMachinePreset>? presets = null,
        string? userPresetDirectory = null
    ) : base((System.Windows.Window?)null)
    {
        _draft = source.Clone();
        _read = read;
        _jog = jog;
        _userPresetDirectory = userPresetDirectory ?? TiledMachinePreset.UserDirectory;
        // A name scope of its own makes RegisterName and FindName work for the code-built tree;
        // CreateDockedContent later finds the two buttons by name.
        NameScope.SetNameScope(this, new NameScope());
        AutomationProperties.SetAutomationId(this, "TiledDeviceSetupDialog");
        Title = TilingText.T("AxisConfiguration");
        Width = 700;
        Height = 580;
        MinWidth = 590;
        MinHeight = 530;
        SizeToContent = SizeToContent.Manual;
        Padding = new Thickness(0);
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Style = (Style)FindResource(typeof(Dialog));

        var root = new Grid
        {
            Margin = new Thickness(10),
            Background = MachiningPanelStyle.Surface,
        };
        _status.Foreground = Brushes.Firebrick;
        _recordState.Foreground = _provenance.Foreground = _capacity.Foreground = MachiningPanelStyle.Hint;
        // Row 0 holds the scrolling content and takes the spare height, while the status line and
        // the button bar size to their content.
        root.RowDefinitions.Add(new RowDefinition());
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var content = new StackPanel();
        var scroll = new ScrollViewer
        {
            Content = content,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            CanContentScroll = false,
        };
        root.Children.Add(scroll);
        Register("AxisSettingsScroll", scroll);
        content.Children.Add(MachiningPanelStyle.SectionTitle(TilingText.T("AxisConfiguration"), "TiledAxisSettingsTitle"));
        content.Children.Add(BuildPresetBar());

        // Both tables use a 120-pixel caption column followed by an X column and a Y column,
        // matching the columns AddAxisRow assigns.
        foreach (var table in new[] { _table, _moreTable })
        {
            table.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
            table.ColumnDefinitions.Add(new ColumnDefinition());
            table.ColumnDefinitions.Add(new ColumnDefinition());
        }

        var drive = new StackPanel();
        drive.Children.Add(_table);
        content.Children.Add(MachiningPanelStyle.Section(drive, AxisSettingsText.T("TiledAxisDriveCard"), 2, "TiledAxisDriveSection", null));
        var tableSizeLabel = MachiningPanelStyle.FieldLabel(TilingText.T("TableSize"), false);
        tableSizeLabel.Margin = MachiningPanelStyle.RowMargin;
        // The table-size row is added by hand as row 0; AddAxisRow counts existing rows, so the
        // axis rows that follow start at row 1.
        _table.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _table.Children.Add(tableSizeLabel);
        // One item per fixed size in TableSizes order, then Custom at index TableSizes.Length;
        // TableTravel and ShowCustomTravel both rely on this layout.
        foreach (var size in TableSizes)
        {
            _tableSize.Items.Add(TilingText.F("TableSizeItem", size));
        }
        _tableSize.Items.Add(TilingText.T("TableSizeCustom"));
        _tableSize.Margin = MachiningPanelStyle.FieldMargin;
        Grid.SetColumnSpan(_tableSize, 2);
        Grid.SetColumn(_tableSize, 1);
        _table.Children.Add(_tableSize);
        Register("TableSize", _tableSize);
        // ShowCustomTravel runs first so the travel boxes' text and read-only state follow the new
        // selection before provenance and capacity are worked out again.
        _tableSize.SelectionChanged += (_, _) =>
        {
            ShowCustomTravel();
            UpdatePresetProvenance();
            UpdateCapacity();
        };
        AddAxisRow(_table, "", axis => MachiningPanelStyle.FieldLabel(AxisSettingsText.T(axis + "Axis"), true));
        // The travel row is kept so ShowCustomTravel can toggle and refill its boxes.
        _customTravel = AddAxisRow(_table, TilingText.T("AxisTravel"), axis => Number(axis + "TableTravel"));
        // Drive boxes also refresh the per-axis scale label under them.
        AddAxisRow(_table, TilingText.T("AxisPulsesPerTurn"), axis => DriveNumber(axis, "PulsesPerTurn"));
        AddAxisRow(_table, TilingText.T("AxisDistancePerTurn"), axis => DriveNumber(axis, "DistancePerTurn"));
        AddAxisRow(_table, "", axis =>
        {
            var scaleLabel = MachiningPanelStyle.FieldLabel(null, false);
            scaleLabel.Foreground = MachiningPanelStyle.Hint;
            _scale.Add(axis, scaleLabel);
            Register(axis + "Scale", scaleLabel);
            return scaleLabel;
        });
        _capacity.Margin = MachiningPanelStyle.RowMargin;
        drive.Children.Add(_capacity);
        Register("Capacity", _capacity);

        var lensRow = new DockPanel { Margin = MachiningPanelStyle.RowMargin };
        _fieldMm = fieldSize;
        var fieldLabel = MachiningPanelStyle.FieldLabel(TilingText.F("SetupFieldValue", fieldSize), false);
        // The lens button exists only when a lens editor is supplied; otherwise the field size
        // stays fixed at the constructor value.
        if (editLens != null)
        {
            var lens = new Button
            {
                Content = TilingText.T("SetupLens"),
                Margin = MachiningPanelStyle.FieldMargin,
            };
            lens.Click += (_, _) =>
            {
                _fieldMm = editLens(DialogOwner!);
                fieldLabel.Text = TilingText.F("SetupFieldValue", _fieldMm);
                UpdateCapacity();
            };
            DockPanel.SetDock(lens, Dock.Right);
            lensRow.Children.Add(lens);
        }
        lensRow.Children.Add(fieldLabel);
        drive.Children.Add(lensRow);

        var limits = new StackPanel();
        AddAxisRow(_moreTable, "", axis => MachiningPanelStyle.FieldLabel(AxisSettingsText.T(axis + "Axis"), true));
        AddAxisRow(_moreTable, TilingText.T("Speed"), axis => Number(axis + "Speed"));
        // Reverse affects only provenance, but the soft-limit boxes below also refresh capacity,
        // because they switch Travel between table size and coordinate span.
        AddAxisRow(_moreTable, AxisSettingsText.T("Reverse"), axis =>
        {
            var reverse = new CheckBox();
            _reverse.Add(axis, reverse);
            Register(axis + "Reverse", reverse);
            reverse.Checked += (_, _) => UpdatePresetProvenance();
            reverse.Unchecked += (_, _) => UpdatePresetProvenance();
            return reverse;
        });
        AddAxisRow(_moreTable, TilingText.T("SoftLimits"), axis =>
        {
            var softLimits = new CheckBox { VerticalAlignment = VerticalAlignment.Center };
            _softLimits.Add(axis, softLimits);
            Register(axis + "SoftLimits", softLimits);
            softLimits.Checked += (_, _) => UpdateCapacity();
            softLimits.Unchecked += (_, _) => UpdateCapacity();
            return softLimits;
        });
        AddAxisRow(_moreTable, TilingText.T("AxisMinimumCoordinate"), axis => Number(axis + "Minimum"));
        AddAxisRow(_moreTable, TilingText.T("AxisMaximumCoordinate"), axis => Number(axis + "Maximum"));
        limits.Children.Add(_moreTable);
        limits.Children.Add(BuildCoordinateHelp());
        content.Children.Add(MachiningPanelStyle.Section(limits, AxisSettingsText.T("TiledAxisLimitsCard"), 3, "TiledAxisLimitsSection", null));

        var layoutRow = new DockPanel { Margin = MachiningPanelStyle.RowMargin };
        var layoutLabel = MachiningPanelStyle.FieldLabel(AxisSettingsText.T("MotionLayout"), false);
        layoutLabel.Width = 120;
        layoutRow.Children.Add(layoutLabel);
        _layout.Items.Add(AxisSettingsText.T("MovingWorkpiece"));
        _layout.Items.Add(AxisSettingsText.T("MovingHead"));
        _layout.Margin = MachiningPanelStyle.FieldMargin;
        layoutRow.Children.Add(_layout);
        content.Children.Add(layoutRow);
        // The layout row is collapsed, but PopulateCore still sets its selection and
        // ReadConfiguration still reads it.
        layoutRow.Visibility = Visibility.Collapsed;
        _layout.SelectionChanged += (_, _) => UpdatePresetProvenance();

        content.Children.Add(_inlineAdvancedHost);
        Register("InlineAdvancedSettings", _inlineAdvancedHost);
        // These routed events bubble up from any control inside the inline editor, so edits there
        // also refresh the provenance line.
        _inlineAdvancedHost.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler((_, _) => UpdatePresetProvenance()));
        _inlineAdvancedHost.AddHandler(ToggleButton.CheckedEvent, new RoutedEventHandler((_, _) => UpdatePresetProvenance()));
        _inlineAdvancedHost.AddHandler(ToggleButton.UncheckedEvent, new RoutedEventHandler((_, _) => UpdatePresetProvenance()));
        _inlineAdvancedHost.AddHandler(Selector.SelectionChangedEvent, new SelectionChangedEventHandler((_, _) => UpdatePresetProvenance()));
        content.Children.Add(BuildPresetSaveBar());

        Grid.SetRow(_status, 1);
        _status.Margin = MachiningPanelStyle.RowMargin;
        root.Children.Add(_status);
        Register("Status", _status);

        var buttons = new DockPanel();
        Grid.SetRow(buttons, 2);
        root.Children.Add(buttons);
        var close = new Button { Content = TilingText.T("Close") };
        // Close discards any prepared result before leaving, so EditedSettings stays null after a
        // close.
        close.Click += (_, _) =>
        {
            EditedSettings = null;
            if (_embeddedClose != null)
            {
                _embeddedClose();
                return;
            }
            Close();
        };
        Register("CloseDeviceSetup", close);
        var save = new Button
        {
            Content = TilingText.T("Save"),
            Background = new SolidColorBrush(Color.FromRgb(33, 72, 129)),
            Foreground = Brushes.White,
        };
        // On failure TryPrepareSave has already put the message on the status line and nothing
        // else happens; on success a modal dialog closes through DialogResult.
        save.Click += (_, _) =>
        {
            if (TryPrepareSave())
            {
                if (_embeddedSave != null)
                {
                    _embeddedSave(EditedSettings!);
                    return;
                }
                DialogResult = true;
            }
        };
        Register("SaveDeviceSetup", save);
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        actions.Children.Add(close);
        actions.Children.Add(save);
        buttons.Children.Add(actions);
        foreach (var button in new[] { close, save })
        {
            button.Margin = MachiningPanelStyle.FieldMargin;
        }

        // F1 and F2 are marked handled during the tunnelling pass, so handlers further along never
        // act on them.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key is Key.F1 or Key.F2)
            {
                e.Handled = true;
            }
        };
        // The inline editor is a window object of its own, so it is closed together with this one.
        Closed += (_, _) => _inlineAdvancedEditor?.Close();
        MachiningPanelStyle.Apply(root);
        Content = root;
        // Presets must be loaded first, because Populate looks up the draft's preset name in
        // _presets to choose the combo entry.
        InitializePresets(presets);
        Populate(false);
    }

    private FrameworkElement BuildPresetSaveBar()
    {
        var panel = new StackPanel();
        var nameLabel = MachiningPanelStyle.FieldLabel(AxisSettingsText.T("MachinePresetNameLabel"), false);
        nameLabel.Margin = MachiningPanelStyle.RowMargin;
        panel.Children.Add(nameLabel);
        _presetName.Margin = MachiningPanelStyle.RowMargin;
        panel.Children.Add(_presetName);
        Register("PresetNameInput", _presetName);
        _presetVerified.Content = AxisSettingsText.T("MachinePresetVerified");
        _presetVerified.Margin = MachiningPanelStyle.RowMargin;
        panel.Children.Add(_presetVerified);
        Register("PresetVerifiedInput", _presetVerified);
        var saveAs = new Button
        {
            Content = AxisSettingsText.T("MachinePresetSaveAs"),
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = MachiningPanelStyle.RowMargin,
        };
        saveAs.Click += (_, _) => SaveMachinePreset();
        panel.Children.Add(saveAs);
        Register("ConfirmSaveMachinePreset", saveAs);
        return MachiningPanelStyle.Section(panel, AxisSettingsText.T("TiledPresetSaveCard"), 9, "TiledAxisPresetSaveSection", null);
    }

    /// <summary>
    /// Needs a non-blank name and inputs that pass TryPrepareSave; the file is written before the
    /// list changes, so a failed write leaves the list and combo as they were.
    /// </summary>
    private void SaveMachinePreset()
    {
        var name = _presetName.Text?.Trim();
        if (string.IsNullOrEmpty(name))
        {
            _status.Text = AxisSettingsText.F("InputError", AxisSettingsText.T("MachinePresetNameLabel"));
            return;
        }

        if (!TryPrepareSave())
        {
            return;
        }

        try
        {
            var preset = TiledMachinePreset.Capture(
                EditedSettings!,
                name,
                AxisSettingsText.T("TiledPresetLocalSource"),
                _presetVerified.IsChecked == true
            );
            preset.Save(System.IO.Path.Combine(_userPresetDirectory, TiledMachinePreset.FileNameFor(name)));
            // Only a user preset with the same name is replaced; for example, with [built-in A,
            // user B], saving "B" replaces list entry 1 and combo item 2, while saving "A" adds a
            // new entry.
            var index = _presets.FindIndex(p => !p.IsBuiltIn && p.Name == name);
            if (index >= 0)
            {
                _presets[index] = preset;
                _preset.Items[index + 1] = name;
            }
            else
            {
                _presets.Add(preset);
                _preset.Items.Add(name);
                index = _presets.Count - 1;
            }
            _preset.SelectedIndex = index + 1;
            _appliedPreset = preset;
            // The draft carries the name, so a later Populate reselects this preset.
            _draft.MachinePresetName = name;
            _status.Text = AxisSettingsText.F("MachinePresetSaved", name);
            UpdatePresetProvenance();
        }
        catch (Exception error)
        {
            _status.Text = TiledMarkingErrorText.ForTiling(error);
        }
    }

    /// <summary>
    /// The same string serves as name-scope name and automation id; WPF rejects a duplicate name,
    /// so each name is registered once.
    /// </summary>
    private void Register(string name, FrameworkElement element)
    {
        RegisterName(name, element);
        AutomationProperties.SetAutomationId(element, name);
    }

    private TextBox DriveNumber(string axis, string name)
    {
        var box = Number(axis + name);
        box.TextChanged += (_, _) => UpdateScale(axis);
        return box;
    }

    /// <summary>
    /// Null when either box is missing, cannot be parsed, or is not positive; the negated
    /// comparisons also reject NaN.
    /// </summary>
    private double? DriveScale(string axis)
    {
        if (
            !_numbers.TryGetValue(axis + "PulsesPerTurn", out var pulsesBox)
            || !_numbers.TryGetValue(axis + "DistancePerTurn", out var distanceBox)
            || !TryNumber(pulsesBox.Text, out var pulses)
            || !TryNumber(distanceBox.Text, out var distance)
            || !(pulses > 0)
            || !(distance > 0)
        )
        {
            return null;
        }
        return EffectiveDriveScale(axis, pulses, distance);
    }

    /// <summary>
    /// An exact match with the stored drive pair keeps the stored PulsesPerMm, which can carry
    /// calibration; any other pair gives the raw ratio, for example 10000 pulses over 5 mm gives
    /// 2000 pulses per mm.
    /// </summary>
    private double EffectiveDriveScale(string axis, double pulses, double distance)
    {
        var reference = axis == "X" ? _draft.XReference : _draft.YReference;
        if (reference.PulsesPerRevolution == pulses && reference.MillimetersPerRevolution == distance)
        {
            return (axis == "X" ? _draft.XAxis : _draft.YAxis).PulsesPerMm;
        }
        return pulses / distance;
    }

    /// <summary>
    /// Uses the same exact-match rule: the stored calibration factor survives only while the pair
    /// is unchanged, and any edit resets it to 1.
    /// </summary>
    private double DriveFactor(string axis, double pulses, double distance)
    {
        var reference = axis == "X" ? _draft.XReference : _draft.YReference;
        if (reference.PulsesPerRevolution == pulses && reference.MillimetersPerRevolution == distance)
        {
            return reference.DriveCalibrationFactor;
        }
        return 1;
    }

    /// <summary>
    /// Falls back to the stored PulsesPerMm when the boxes give no scale, and adds the stored
    /// calibration factor only when it is not 1 and the boxes parse.
    /// </summary>
    private void UpdateScale(string axis)
    {
        if (_scale.TryGetValue(axis, out var label))
        {
            label.Text = TilingText.F(
                "AxisExistingScale",
                DriveScale(axis) ?? (axis == "X" ? _draft.XAxis : _draft.YAxis).PulsesPerMm
            );
            var reference = axis == "X" ? _draft.XReference : _draft.YReference;
            if (reference.DriveCalibrationFactor != 1 && DriveScale(axis).HasValue)
            {
                label.Text = label.Text + " " + AxisSettingsText.F("CalibrationFactorValue", reference.DriveCalibrationFactor);
            }
        }
    }

    /// <summary>
    /// Creates, registers and tracks a numeric box; the dictionary Add throws on a repeated name,
    /// so each field name is used once.
    /// </summary>
    private TextBox Number(string name)
    {
        var box = new TextBox();
        _numbers.Add(name, box);
        Register(name, box);
        box.TextChanged += (_, _) =>
        {
            UpdatePresetProvenance();
            UpdateCapacity();
        };
        return box;
    }

    /// <summary>
    /// The root grid has to be detached from this window before it can be parented again, which is
    /// why Content is set to null before it goes into the new UserControl.
    /// </summary>
    internal FrameworkElement CreateDockedContent(Action<TiledMarkingSettings> save, Action close)
    {
        _embeddedSave = save;
        _embeddedClose = close;
        var root = (Grid)Content;
        Content = null;
        root.Margin = new Thickness(10);
        MachiningPanelStyle.Apply(root);
        ((Button)FindName("CloseDeviceSetup")).Content = TilingText.T("BackToTiling");
        ((Button)FindName("SaveDeviceSetup")).Content = TilingText.T("SaveAndReturn");
        var panel = new UserControl
        {
            Content = root,
            Background = MachiningPanelStyle.Surface,
        };
        AutomationProperties.SetName(panel, TilingText.T("AxisConfiguration"));
        AutomationProperties.SetAutomationId(panel, "TiledAxisSettingsPanel");
        return DockedContent = panel;
    }

    /// <summary>
    /// The flag is cleared in finally, so an exception while filling cannot leave provenance
    /// updates switched off; provenance and capacity are then recomputed once for the finished
    /// state.
    /// </summary>
    private void Populate(bool applyInlinePreset = false)
    {
        _populating = true;
        try
        {
            PopulateCore();
            _appliedPreset = string.IsNullOrEmpty(_draft.MachinePresetName)
                ? null
                : _presets.Find(p => p.Name == _draft.MachinePresetName);
            // No stored preset name, or a name that is not found, selects the "none" item at index
            // 0.
            _preset.SelectedIndex = _appliedPreset == null ? 0 : _presets.IndexOf(_appliedPreset) + 1;
            if (_inlineAdvancedEditor == null)
            {
                // The editor gets the draft, the preset list and the hardware delegates, and its
                // calibration callbacks read from and write back into this dialog.
                _inlineAdvancedEditor = new MechanicalAxisSettingsDialog(_draft, null, false, _presets, null, _read, _jog);
                _inlineAdvancedEditor.CalibrationBasics = ReadCalibrationBasics;
                _inlineAdvancedEditor.CalibrationAccepted = AcceptCalibration;
                _inlineAdvancedEditor.CalibrationOwner = () => DialogOwner;
                _inlineAdvancedHost.Content = _inlineAdvancedEditor.CreateTiledInlineContent();
            }
            else if (applyInlinePreset)
            {
                // Only ApplyPreset asks for this, so the inline editor also picks up fields the
                // preset changed.
                _inlineAdvancedEditor.ApplyTiledInlinePreset(_draft);
            }
        }
        finally
        {
            _populating = false;
        }

        UpdatePresetProvenance();
        UpdateCapacity();
    }

    /// <summary>
    /// With soft limits on, an axis counts as maximum minus minimum (for example -50 to 250 gives
    /// 300); otherwise it counts as the table travel. If either axis gives nothing, the line is
    /// cleared.
    /// </summary>
    private void UpdateCapacity()
    {
        double? Travel(string axis)
        {
            if (!_softLimits.TryGetValue(axis, out var softLimits) || softLimits.IsChecked != true)
            {
                return TableTravel(axis);
            }

            if (
                !_numbers.TryGetValue(axis + "Minimum", out var minimumBox)
                || !_numbers.TryGetValue(axis + "Maximum", out var maximumBox)
                || !TryNumber(minimumBox.Text, out var minimum)
                || !TryNumber(maximumBox.Text, out var maximum)
                || !(maximum > minimum)
            )
            {
                return null;
            }
            return maximum - minimum;
        }

        var x = Travel("X");
        var y = Travel("Y");
        if (!x.HasValue || !y.HasValue)
        {
            _capacity.Text = "";
            return;
        }
        _capacity.Text = TilingText.F("DeviceTotalField", x.Value, y.Value);
    }

    /// <summary>
    /// A fixed size applies to both axes; Custom reads that axis's box and needs a finite positive
    /// value.
    /// </summary>
    private double? TableTravel(string axis)
    {
        var index = _tableSize.SelectedIndex;
        if (index >= 0 && index < TableSizes.Length)
        {
            return TableSizes[index];
        }

        if (
            !_numbers.TryGetValue(axis + "TableTravel", out var box)
            || !TryNumber(box.Text, out var travel)
            || !(travel > 0)
        )
        {
            return null;
        }
        return travel;
    }

    /// <summary>
    /// Going from Custom to a fixed size saves the typed text, and going back to Custom from a
    /// fixed size restores it; for example, typed 600 by 400, then a preset, then Custom again
    /// brings back 600 and 400.
    /// </summary>
    private void ShowCustomTravel()
    {
        if (_customTravel == null)
        {
            return;
        }

        var index = _tableSize.SelectedIndex;
        var isPreset = index >= 0 && index < TableSizes.Length;
        if (!_populating && _previousTableSize == TableSizes.Length && isPreset)
        {
            // Captured before the loop below overwrites the boxes with the fixed size.
            _customTravelText = (_numbers["XTableTravel"].Text, _numbers["YTableTravel"].Text);
        }

        foreach (var axis in new[] { "X", "Y" })
        {
            var box = _numbers[axis + "TableTravel"];
            box.IsReadOnly = isPreset;
            if (isPreset)
            {
                // Assigning this text fires TextChanged, which refreshes provenance and capacity
                // again.
                box.Text = N(TableSizes[index]);
            }
            else if (!_populating && _previousTableSize != TableSizes.Length && _customTravelText is { } saved)
            {
                box.Text = axis == "X" ? saved.X : saved.Y;
            }
        }
        _previousTableSize = index;
    }

    /// <summary>
    /// Clears the travel memory so text from an earlier draft is never restored into this one.
    /// </summary>
    private void PopulateCore()
    {
        _previousTableSize = -1;
        _customTravelText = null;
        foreach (var axis in new[] { "X", "Y" })
        {
            var settings = axis == "X" ? _draft.XAxis : _draft.YAxis;
            var reference = axis == "X" ? _draft.XReference : _draft.YReference;
            // Drive boxes are filled only when both stored values are finite and positive;
            // otherwise both stay blank, which ReadConfiguration reads as "no drive pair".
            var hasDrive =
                reference.PulsesPerRevolution is double pulses
                && double.IsFinite(pulses)
                && pulses > 0
                && reference.MillimetersPerRevolution is double distance
                && double.IsFinite(distance)
                && distance > 0;
            _numbers[axis + "PulsesPerTurn"].Text = hasDrive ? N(reference.PulsesPerRevolution!.Value) : "";
            _numbers[axis + "DistancePerTurn"].Text = hasDrive ? N(reference.MillimetersPerRevolution!.Value) : "";
            _numbers[axis + "Minimum"].Text = N(settings.MinimumMm);
            _numbers[axis + "Maximum"].Text = N(settings.MaximumMm);
            _numbers[axis + "Speed"].Text = N(settings.SpeedMmPerSecond);
            _reverse[axis].IsChecked = settings.Reverse;
            _numbers[axis + "TableTravel"].Text = N(reference.TravelMm);
            _softLimits[axis].IsChecked = settings.SoftLimitsEnabled;
            UpdateScale(axis);
        }

        // Matching uses exact double equality, and both axes must equal the same fixed size; any
        // other case selects Custom.
        var sizeIndex = Array.IndexOf(TableSizes, _draft.XReference.TravelMm);
        _tableSize.SelectedIndex = sizeIndex >= 0 && _draft.YReference.TravelMm == TableSizes[sizeIndex]
            ? sizeIndex
            : TableSizes.Length;
        ShowCustomTravel();
        // A null MovesHead counts as moving head, which is index 1.
        _layout.SelectedIndex = _draft.MovesHead != false ? 1 : 0;
        _recordState.Text = TilingText.T("SetupUnrecorded");
    }

    /// <summary>
    /// Written in the current culture; TryNumber reads the current culture first, so these strings
    /// parse back.
    /// </summary>
    private static string N(double value) => value.ToString("G", CultureInfo.CurrentCulture);

    /// <summary>
    /// If loading throws, the error goes to the status line and the combo gets the "none" item plus
    /// whatever entries were added.
    /// </summary>
    private void InitializePresets(IReadOnlyList<TiledMachinePreset>? presets)
    {
        try
        {
            _presets.AddRange(presets ?? TiledMachinePreset.LoadAll());
        }
        catch (Exception error)
        {
            _status.Text = TiledMarkingErrorText.ForTiling(error);
        }

        _preset.Items.Add(AxisSettingsText.T("MachinePresetNone"));
        foreach (var preset in _presets)
        {
            _preset.Items.Add(preset.Name);
        }
    }

    private FrameworkElement BuildPresetBar()
    {
        var panel = new StackPanel();
        var row = new DockPanel();
        var apply = new Button
        {
            Content = AxisSettingsText.T("MachinePresetApply"),
            Margin = MachiningPanelStyle.FieldMargin,
        };
        apply.Click += (_, _) => ApplyPreset();
        Register("ApplyMachinePreset", apply);
        DockPanel.SetDock(apply, Dock.Right);
        row.Children.Add(apply);
        _preset.Margin = MachiningPanelStyle.RowMargin;
        _preset.VerticalAlignment = VerticalAlignment.Center;
        _preset.ToolTip = AxisSettingsText.T("MachinePresetHint");
        Register("MachinePreset", _preset);
        row.Children.Add(_preset);
        panel.Children.Add(row);
        _provenance.Margin = MachiningPanelStyle.RowMargin;
        Register("PresetProvenance", _provenance);
        panel.Children.Add(_provenance);
        return MachiningPanelStyle.Section(panel, AxisSettingsText.T("MachinePreset"), 1, "TiledAxisPresetSection", null);
    }

    /// <summary>
    /// Subtracting one skips the "none" item, so choosing none or having no selection changes
    /// nothing.
    /// </summary>
    private void ApplyPreset()
    {
        var index = _preset.SelectedIndex - 1;
        if (index < 0 || index >= _presets.Count)
        {
            return;
        }

        // ApplyTo returns the settings to use, and these replace the draft outright;
        // Populate(true) then refills every box and the inline editor from them.
        _draft = _presets[index].ApplyTo(_draft);
        _status.Text = "";
        Populate(true);
    }

    /// <summary>
    /// Reads the full configuration; any exception, such as a box that cannot be parsed, is shown
    /// as "modified" rather than as an error.
    /// </summary>
    private void UpdatePresetProvenance()
    {
        if (_populating)
        {
            return;
        }

        if (_appliedPreset == null)
        {
            _provenance.Text = "";
            return;
        }

        bool matches;
        try
        {
            matches = TiledMachinePreset.HardwareEquals(ReadConfiguration(), _appliedPreset.Machine);
        }
        catch (Exception)
        {
            matches = false;
        }

        _provenance.Text = matches
            ? AxisSettingsText.F(
                "MachinePresetActive",
                _appliedPreset.Name,
                AxisSettingsText.T(_appliedPreset.Verified ? "MachinePresetVerified" : "MachinePresetUnverified")
            )
            : AxisSettingsText.F("MachinePresetModified", _appliedPreset.Name);
    }

    /// <summary>
    /// Maps the field part of the key to a caption key, with anything unmatched using Speed; for
    /// example "YMaximum" gives the caption "Y " followed by the maximum-coordinate text.
    /// </summary>
    private double Read(string name)
    {
        var label = name.Substring(1) switch
        {
            "PulsesPerTurn" => "AxisPulsesPerTurn",
            "DistancePerTurn" => "AxisDistancePerTurn",
            "Minimum" => "AxisMinimumCoordinate",
            "Maximum" => "AxisMaximumCoordinate",
            _ => "Speed",
        };
        return MechanicalAxisSettingsDialog.ParseNumber(_numbers[name].Text, name[0] + " " + TilingText.T(label));
    }

    /// <summary>
    /// Builds the result on a new clone, one axis at a time: the drive pair must be both filled or
    /// both blank and positive, minimum must be below maximum, speed must be positive, and a table
    /// travel must be available.
    /// </summary>
    internal TiledMarkingSettings ReadConfiguration()
    {
        var settings = _draft.Clone();
        foreach (var axis in new[] { "X", "Y" })
        {
            var current = axis == "X" ? settings.XAxis : settings.YAxis;
            var reference = axis == "X" ? settings.XReference : settings.YReference;
            var pulsesPerMm = current.PulsesPerMm;
            // Whitespace counts as blank here, so a blank pair clears the drive reference and
            // resets the factor to 1.
            var noPulses = string.IsNullOrWhiteSpace(_numbers[axis + "PulsesPerTurn"].Text);
            var noDistance = string.IsNullOrWhiteSpace(_numbers[axis + "DistancePerTurn"].Text);
            if (noPulses != noDistance)
            {
                throw new ArgumentException(TilingText.T("AxisDrivePairRequired"));
            }

            if (!noPulses)
            {
                var pulses = Read(axis + "PulsesPerTurn");
                var distance = Read(axis + "DistancePerTurn");
                if (pulses <= 0 || distance <= 0)
                {
                    throw new ArgumentException(TilingText.T("SetupPositive"));
                }
                reference.PulsesPerRevolution = pulses;
                reference.MillimetersPerRevolution = distance;
                reference.DriveCalibrationFactor = DriveFactor(axis, pulses, distance);
                pulsesPerMm = EffectiveDriveScale(axis, pulses, distance);
            }
            else
            {
                reference.MillimetersPerRevolution = null;
                reference.PulsesPerRevolution = null;
                reference.DriveCalibrationFactor = 1;
            }

            var minimum = Read(axis + "Minimum");
            var maximum = Read(axis + "Maximum");
            var speed = Read(axis + "Speed");
            if (minimum >= maximum)
            {
                throw new ArgumentException(TilingText.F("AxisCoordinateOrder", axis));
            }
            if (speed <= 0)
            {
                throw new ArgumentException(TilingText.T("SetupPositive"));
            }

            // The JSON round trip copies every other property of the current axis, while the named
            // keys, which must match the serialized property names, override the edited ones.
            var node = JsonSerializer.SerializeToNode(current)!.AsObject();
            node["PulsesPerMm"] = pulsesPerMm;
            node["MinimumMm"] = minimum;
            node["MaximumMm"] = maximum;
            node["SpeedMmPerSecond"] = speed;
            // The initial speed is capped at the new speed; for example, an initial 50 with speed
            // 30 becomes 30.
            if (current.InitialSpeedMmPerSecond > speed)
            {
                node["InitialSpeedMmPerSecond"] = speed;
            }
            node["Reverse"] = _reverse[axis].IsChecked == true;
            node["SoftLimitsEnabled"] = _softLimits[axis].IsChecked == true;
            var edited = JsonSerializer.Deserialize<CC3DXYAxisSettings>(node)!;
            if (_inlineAdvancedEditor == null)
            {
                // Without the inline editor, this dialog suspends calibration that no longer fits
                // and validates the axis itself.
                MechanicalAxisSettingsDialog.SuspendMismatchedCalibration(node, axis == "X", settings.Positioning.SwapAxes);
                edited = JsonSerializer.Deserialize<CC3DXYAxisSettings>(node)!;
                edited.Validate();
            }

            if (axis == "X")
            {
                settings.XAxis = edited;
            }
            else
            {
                settings.YAxis = edited;
            }

            // Throws when Custom travel is blank, cannot be parsed, or is not positive.
            reference.TravelMm = TableTravel(axis) ?? throw new ArgumentException(TilingText.T("SetupPositive"));
            if (_inlineAdvancedEditor == null)
            {
                reference.Validate();
            }
        }

        var movesHead = _layout.SelectedIndex == 1;
        // Only on a real layout change with matching split directions: both become +1 for moving
        // head or -1 for moving workpiece, while differing directions are left alone.
        if (settings.GantryMovesHead != movesHead && settings.Split.TableDirectionX == settings.Split.TableDirectionY)
        {
            settings.Split.TableDirectionX = settings.Split.TableDirectionY = movesHead ? 1 : -1;
        }
        settings.GantryMovesHead = movesHead;
        // The inline editor, when present, returns the final settings with its own fields merged
        // in.
        return _inlineAdvancedEditor?.ReadTiledInlineSettings(settings) ?? settings;
    }

    /// <summary>
    /// A one-axis read for calibration that parses scale, limits, speed and reverse but skips the
    /// order, speed and travel checks and leaves the layout unchanged.
    /// </summary>
    internal TiledMarkingSettings ReadCalibrationBasics(bool isX)
    {
        var settings = _draft.Clone();
        var axis = isX ? "X" : "Y";
        var current = isX ? settings.XAxis : settings.YAxis;
        var pulsesPerMm = current.PulsesPerMm;
        var noPulses = string.IsNullOrWhiteSpace(_numbers[axis + "PulsesPerTurn"].Text);
        var noDistance = string.IsNullOrWhiteSpace(_numbers[axis + "DistancePerTurn"].Text);
        if (noPulses != noDistance)
        {
            throw new ArgumentException(TilingText.T("AxisDrivePairRequired"));
        }

        if (!noPulses)
        {
            var pulses = Read(axis + "PulsesPerTurn");
            var distance = Read(axis + "DistancePerTurn");
            if (pulses <= 0 || distance <= 0)
            {
                throw new ArgumentException(TilingText.T("SetupPositive"));
            }
            pulsesPerMm = EffectiveDriveScale(axis, pulses, distance);
            var reference = isX ? settings.XReference : settings.YReference;
            reference.PulsesPerRevolution = pulses;
            reference.MillimetersPerRevolution = distance;
            reference.DriveCalibrationFactor = DriveFactor(axis, pulses, distance);
        }

        var node = JsonSerializer.SerializeToNode(current)!.AsObject();
        node["PulsesPerMm"] = pulsesPerMm;
        node["MinimumMm"] = Read(axis + "Minimum");
        node["MaximumMm"] = Read(axis + "Maximum");
        node["SpeedMmPerSecond"] = Read(axis + "Speed");
        node["Reverse"] = _reverse[axis].IsChecked == true;
        node["SoftLimitsEnabled"] = _softLimits[axis].IsChecked == true;
        if (isX)
        {
            settings.XAxis = JsonSerializer.Deserialize<CC3DXYAxisSettings>(node)!;
        }
        else
        {
            settings.YAxis = JsonSerializer.Deserialize<CC3DXYAxisSettings>(node)!;
        }
        return settings;
    }

    internal bool PauseTileCompensationRequested => _inlineAdvancedEditor?.PauseTileCompensationRequested ?? false;

    /// <summary>
    /// Takes the calibrated axis, that axis's program origin, the compensation switch and the drive
    /// reference into the draft, then rewrites the limit boxes, whose TextChanged refreshes
    /// provenance and capacity.
    /// </summary>
    private void AcceptCalibration(bool isX, TiledMarkingSettings settings)
    {
        var axis = isX ? "X" : "Y";
        var accepted = isX ? settings.XAxis : settings.YAxis;
        if (isX)
        {
            _draft.XAxis = accepted;
            _draft.Positioning.ProgramOriginX = settings.Positioning.ProgramOriginX;
        }
        else
        {
            _draft.YAxis = accepted;
            _draft.Positioning.ProgramOriginY = settings.Positioning.ProgramOriginY;
        }
        _draft.Split.CompensationEnabled = settings.Split.CompensationEnabled;
        var target = isX ? _draft.XReference : _draft.YReference;
        var source = isX ? settings.XReference : settings.YReference;
        target.PulsesPerRevolution = source.PulsesPerRevolution;
        target.MillimetersPerRevolution = source.MillimetersPerRevolution;
        target.DriveCalibrationFactor = source.DriveCalibrationFactor;
        _numbers[axis + "Minimum"].Text = N(accepted.MinimumMm);
        _numbers[axis + "Maximum"].Text = N(accepted.MaximumMm);
        UpdateScale(axis);
        UpdateCapacity();
    }

    /// <summary>
    /// ArgumentException messages are shown as they are, while any other exception is turned into
    /// tiling error text.
    /// </summary>
    internal bool TryPrepareSave()
    {
        EditedSettings = null;
        try
        {
            EditedSettings = ReadConfiguration();
            _status.Text = "";
            return true;
        }
        catch (Exception error)
        {
            _status.Text = error is ArgumentException ? error.Message : TiledMarkingErrorText.ForTiling(error);
            return false;
        }
    }

    /// <summary>
    /// Zeroes both program origins so manual moves use raw axis coordinates; invalid input throws
    /// here, and OpenManual catches that.
    /// </summary>
    internal TiledMarkingSettings ManualTestSettings()
    {
        var settings = ReadConfiguration();
        settings.Positioning.ProgramOriginX = settings.Positioning.ProgramOriginY = 0;
        return settings;
    }

    private FrameworkElement BuildCoordinateHelp()
    {
        var panel = new StackPanel();
        var title = MachiningPanelStyle.FieldLabel(TilingText.T("SetupEdgesTitle"), true);
        title.Margin = MachiningPanelStyle.RowMargin;
        panel.Children.Add(title);
        var buttons = new WrapPanel();
        var manual = new Button
        {
            Content = TilingText.T("SetupManual"),
            IsEnabled = _read != null && _jog != null,
        };
        manual.Click += (_, _) => OpenManual();
        Register("SetupMovePlatform", manual);
        buttons.Children.Add(manual);
        // Each entry gives automation id, caption key, axis, and whether the recorded value goes
        // to Maximum rather than Minimum.
        foreach (var (id, text, axis, maximum) in new[]
        {
            ("RecordLeft", "SetupRecordLeft", "X", false),
            ("RecordRight", "SetupRecordRight", "X", true),
            ("RecordBottom", "SetupRecordBottom", "Y", false),
            ("RecordTop", "SetupRecordTop", "Y", true),
        })
        {
            var record = new Button
            {
                Content = TilingText.T(text),
                IsEnabled = _read != null,
            };
            // Only one recording at a time; a click during a recording just shows Busy.
            record.Click += (_, _) =>
            {
                if (_recording.IsCompleted)
                {
                    _recording = RecordEdgeAsync(axis, maximum);
                    return;
                }
                _status.Text = TilingText.T("Busy");
            };
            Register(id, record);
            buttons.Children.Add(record);
        }

        // Every child here is a Button, so the typed foreach cast holds.
        foreach (Button button in buttons.Children)
        {
            button.Margin = MachiningPanelStyle.FieldMargin;
        }
        panel.Children.Add(buttons);
        _recordState.Text = TilingText.T("SetupUnrecorded");
        _recordState.Margin = MachiningPanelStyle.RowMargin;
        Register("RecordedEdge", _recordState);
        panel.Children.Add(_recordState);
        return panel;
    }

    internal Task CurrentRecording => _recording;

    /// <summary>
    /// The scale comes from the current drive boxes when they are valid, otherwise from the stored
    /// axis; a non-finite or non-positive scale stops before any hardware read.
    /// </summary>
    internal async Task RecordEdgeAsync(string axis, bool maximum)
    {
        if (_read == null)
        {
            _status.Text = TilingText.T("BoardError");
            return;
        }

        var scale = RecordingAxis(axis);
        if (!double.IsFinite(scale.PulsesPerMm) || scale.PulsesPerMm <= 0)
        {
            _status.Text = TilingText.T("SetupRecordNoScale");
            return;
        }

        var edge = TilingText.T(
            axis == "X"
                ? maximum ? "SetupRecordRight" : "SetupRecordLeft"
                : maximum ? "SetupRecordTop" : "SetupRecordBottom"
        );
        try
        {
            // The read uses both axes with their current box scale and reverse state, so the
            // reported pulses match the values being edited.
            var settings = _draft.Clone();
            settings.XAxis = RecordingAxis("X");
            settings.YAxis = RecordingAxis("Y");
            // No cancellation token is passed, so a pending read always runs to completion.
            var position = await _read(settings, CancellationToken.None);
            var millimeters = scale.ToMillimeters(axis == "X" ? position.XPulses : position.YPulses);
            if (!double.IsFinite(millimeters))
            {
                _status.Text = TilingText.T("SetupRecordNoScale");
                return;
            }
            // Written with at most three decimals into the Minimum or Maximum box; for example,
            // the Right edge fills XMaximum.
            _numbers[axis + (maximum ? "Maximum" : "Minimum")].Text = millimeters.ToString("0.###", CultureInfo.CurrentCulture);
            _recordState.Text = TilingText.F("SetupRecorded", edge, millimeters);
            // Warns when the recorded edge leaves minimum not below maximum, and clears the status
            // line otherwise.
            _status.Text = OutOfOrder(axis) ? TilingText.T("SetupEdgesOrder") : "";
        }
        catch (Exception error)
        {
            _status.Text = TilingText.F(
                "SetupRecordFailed",
                error is ArgumentException ? error.Message : TiledMarkingErrorText.ForTiling(error)
            );
        }
    }

    /// <summary>
    /// Copies the stored axis, then overrides only the pulse scale and the reverse flag with the
    /// current inputs.
    /// </summary>
    private CC3DXYAxisSettings RecordingAxis(string axis)
    {
        var current = axis == "X" ? _draft.XAxis : _draft.YAxis;
        var pulsesPerMm = DriveScale(axis) ?? current.PulsesPerMm;
        var node = JsonSerializer.SerializeToNode(current)!.AsObject();
        node["PulsesPerMm"] = pulsesPerMm;
        node["Reverse"] = _reverse[axis].IsChecked == true;
        return JsonSerializer.Deserialize<CC3DXYAxisSettings>(node)!;
    }

    /// <summary>
    /// False whenever either box cannot be parsed, so only two valid numbers in the wrong order
    /// count.
    /// </summary>
    private bool OutOfOrder(string axis)
    {
        return TryNumber(_numbers[axis + "Minimum"].Text, out var minimum)
            && TryNumber(_numbers[axis + "Maximum"].Text, out var maximum)
            && minimum >= maximum;
    }

    /// <summary>
    /// NumberStyles.Float has no thousands separators, so in a comma-decimal culture "1.5" fails
    /// the first parse and is then read by the invariant culture as 1.5; infinities and NaN are
    /// rejected.
    /// </summary>
    private static bool TryNumber(string text, out double value)
    {
        return (
                double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value)
                || double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
            )
            && double.IsFinite(value);
    }

    private void OpenManual()
    {
        if (_read == null || _jog == null)
        {
            return;
        }

        try
        {
            // Opened modally with this dialog's owner; an ArgumentException from reading the
            // inputs shows its message instead.
            new MechanicalXYControlDialog(ManualTestSettings(), _read, _jog, null, null, null, null, null)
            {
                Owner = DialogOwner,
            }.ShowDialog();
        }
        catch (Exception error)
        {
            _status.Text = error is ArgumentException ? error.Message : TiledMarkingErrorText.ForTiling(error);
        }
    }

    /// <summary>
    /// Their order fixes the table-size combo items and the index that stands for Custom.
    /// </summary>
    private static readonly double[] TableSizes = TiledStageTravelPresets.Sizes;

    /// <summary>
    /// Adds one auto-height row with the caption in column 0 and the X and Y controls in columns 1
    /// and 2, and returns them as [caption, X, Y]; when not visible, all three are collapsed.
    /// </summary>
    internal static FrameworkElement[] AddAxisRow(
        Grid grid,
        string key,
        Func<string, FrameworkElement> control,
        bool visible = true
    )
    {
        var row = grid.RowDefinitions.Count;
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var label = MachiningPanelStyle.FieldLabel(key, false);
        label.Margin = MachiningPanelStyle.RowMargin;
        Grid.SetRow(label, row);
        grid.Children.Add(label);
        var elements = new List<FrameworkElement> { label };
        var column = 1;
        foreach (var axis in new[] { "X", "Y" })
        {
            var element = control(axis);
            element.Margin = MachiningPanelStyle.FieldMargin;
            Grid.SetRow(element, row);
            Grid.SetColumn(element, column++);
            grid.Children.Add(element);
            elements.Add(element);
        }

        if (!visible)
        {
            foreach (var element in elements)
            {
                element.Visibility = System.Windows.Visibility.Collapsed;
            }
        }
        return elements.ToArray();
    }
}
