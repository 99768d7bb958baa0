/*
 * Edits the deep-engraving (model engraving) parameters of the relief settings component attached
 * to one body, and keeps them as named presets for each laser type. Initialize builds the layout
 * (preset row on top, parameter editor in the middle, status text with Apply/Cancel at the bottom)
 * and subscribes to the component, laser-state and pen events. Reload swaps in a fresh editor and
 * records the stored values and the initial inputs. Apply compares the edited values with those
 * records before building a prepared edit. The _Applying flag stops the component's change
 * notification from reloading the panel while that edit is being written.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using TELVIBEX.Core;
using TELVIBEX.Core.Components;
using TELVIBEX.Common;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Relief;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction.Panels;
using TELVIBEX.Interaction.Panels.Relief;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Editors.Topology;

public sealed class ReliefModelEngravingPropertyPanel : PropertyPanel
{
    /// <summary>
    /// Set by Initialize and treated as non-null from then on; every method other than Initialize
    /// assumes Initialize has already run.
    /// </summary>
    private ReliefSettingsComponent _Component = null!;
    private Body _Body = null!;
    private Shape? _Shape;
    private Model? _Owner;
    private ContentControl _EditorHost = null!;
    private ReliefAdvancedParametersEditor _Editor = null!;
    /// <summary>
    /// Component value at the last Reload; if the component now holds a different value, a later
    /// apply is rejected as a conflict.
    /// </summary>
    private ObjectEngravingValues _Baseline;
    /// <summary>
    /// Snapshot of the editor inputs right after Reload; if the current inputs still equal it, the
    /// user has not edited anything yet.
    /// </summary>
    private (ObjectProcessField Field, bool? Enabled, string Value)[] _InitialInputs =
        Array.Empty<(ObjectProcessField, bool?, string)>();
    private TextBlock _Status = null!;
    /// <summary>
    /// True while a prepared edit is being applied; it blocks re-entrant applies and the automatic
    /// reload in OnComponentChanged.
    /// </summary>
    private bool _Applying;
    private ComboBox _PresetName = null!;
    /// <summary>
    /// Laser type the preset list was last filled for, so the list is reloaded only when the laser
    /// type changes or a name must be kept.
    /// </summary>
    private LaserPhysicalType? _PresetLaser;
    internal ReliefSettingsPropertyPanel Settings { get; set; } = null!;

    public override void Initialize(BaseObject instance)
    {
        Header = Tr.T("ObjEng_Header");
        SetResourceReference(StyleProperty, "TELVIBEX.Styles.PropertyPanel");
        _Component = (ReliefSettingsComponent)instance;
        // The body, shape and model are captured once so that HasCurrentTarget can later tell
        // whether the panel still points at the same objects.
        _Body = (_Component.Owner as Body)!;
        _Shape = _Body?.Shape;
        _Owner = _Body?.Model;
        _EditorHost = new ContentControl
        {
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch
        };
        _Status = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Foreground = SystemColors.ControlTextBrush
        };
        var footer = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Center };
        footer.Children.Add(ReliefProcessingPlanWindow.ActionButton(
            "ModelEngravingApply", Tr.T("Common_Apply"), (_, _) => ApplyPendingChanges()));
        footer.Children.Add(ReliefProcessingPlanWindow.ActionButton(
            "ModelEngravingCancel", Tr.T("Common_Cancel"), (_, _) => { if (HasCurrentTarget()) Reload(); }));
        var paneFooter = new StackPanel { Margin = new Thickness(0, 4, 0, 0) };
        paneFooter.Children.Add(_Status);
        paneFooter.Children.Add(footer);
        SetIsPaneFooter(paneFooter, true);
        var root = new DockPanel { Margin = new Thickness(6) };
        DockPanel.SetDock(paneFooter, Dock.Bottom);
        root.Children.Add(paneFooter);
        var presetControls = BuildPresetControls();
        DockPanel.SetDock(presetControls, Dock.Top);
        root.Children.Add(presetControls);
        root.Children.Add(_EditorHost);
        Content = root;
        // Reload runs before the event subscriptions, so the first editor is built without
        // reacting to notifications.
        Reload();
        _Component.PropertyChanged += OnComponentChanged;
        LaserDeviceState.Changed += OnLaserStateChanged;
        if (_Owner?.Pens != null)
            _Owner.Pens.PropertyChanged += OnPenChanged;
    }

    internal void SelectGeneralParameters()
    {
        RefreshLaserFields();
        _Editor.Tabs.SelectedIndex = 0;
    }

    private bool HasCurrentTarget()
    {
        // The target is current only while the model is the active document and still contains the
        // body, the body keeps its original shape and component, and the component is in process
        // mode 0.
        return _Owner is not null && InteractiveContext.Current?.Document == _Owner &&
               _Owner.Contains(_Body) && _Body.Shape == _Shape &&
               _Body.FindComponent<ReliefSettingsComponent>(false) == _Component &&
               _Component.ProcessModeIndex == 0;
    }

    private bool CanEdit()
    {
        return _Body.Layer?.IsLocked != true && UserAccessRuntime.HasPermission(UserPermission.EditModel) &&
               UserAccessRuntime.HasPermission(UserPermission.EditDeepEngraving);
    }

    private void Reload()
    {
        // A new editor is created on every reload, so the selected tab is read from the old one
        // and restored afterwards.
        int tab = _Editor?.Tabs.SelectedIndex ?? 0;
        _Baseline = _Component.ModelEngravingParameters;
        _Editor = new ReliefAdvancedParametersEditor(
            new ReliefAdvancedParameters { Parameters = _Baseline }, Settings.ModelEngravingBasis(),
            null, true);
        RefreshLaserFields();
        _Editor.Tabs.SelectedIndex = tab;
        // Without a current target or edit rights the editor is still shown, but disabled.
        _Editor.IsEnabled = HasCurrentTarget() && CanEdit();
        _InitialInputs = _Editor.ReadParameterInputs();
        _EditorHost.Content = _Editor;
        _Status.Text = "";
    }

    private void OnLaserStateChanged()
    {
        // Laser-state changes can arrive off the UI thread, so the refresh is posted to the
        // dispatcher when needed.
        if (Dispatcher.CheckAccess())
            RefreshLaserFields();
        else
            Dispatcher.BeginInvoke(new Action(RefreshLaserFields));
    }

    /// <summary>
    /// The pen currently resolved for relief work, tracked so its PropertyChanged subscription can
    /// be moved when another pen is resolved.
    /// </summary>
    private PenConfig? _ObservedPen;

    private void OnPenChanged(object? sender, PropertyChangedEventArgs args)
    {
        OnLaserStateChanged();
    }

    private void RefreshLaserFields()
    {
        if (!HasCurrentTarget()) return;
        // Each refresh may resolve a different pen, so the subscription moves from the old pen to
        // the new one.
        var pen = ReliefMarkPanelViewModel.Shared.ResolveReliefPen(-1);
        if (pen != _ObservedPen)
        {
            if (_ObservedPen != null)
                _ObservedPen.PropertyChanged -= OnPenChanged;
            _ObservedPen = pen;
            if (_ObservedPen != null)
                _ObservedPen.PropertyChanged += OnPenChanged;
        }
        var laser = LaserDeviceState.CurrentType;
        var fields = ReliefMarkPanelViewModel.ModelEngravingFields(laser, pen);
        // On a fiber laser the pulse width field is always added to the fields the pen
        // configuration allows.
        if (laser == LaserPhysicalType.Fiber)
            fields |= ObjectProcessField.PulseWidth;
        _Editor.SetModelLaserFields(fields,
            LaserDeviceState.QPulseEditable &&
            (laser != LaserPhysicalType.Fiber ||
             !LaserDeviceState.Cc3dFiberPrrTiming.Item1));
        // Inherited values are recomputed from the settings basis, because pen or laser changes
        // can alter what unset fields fall back to.
        _Editor.UpdateInheritedValues(Settings.ModelEngravingBasis());
        RefreshPresets(laser);
    }

    private void OnComponentChanged(object? sender, PropertyChangedEventArgs args)
    {
        // An outside change to the parameters reloads the panel only when the user has no unsaved
        // edits, so typed input is never overwritten.
        if (!_Applying && HasCurrentTarget() &&
            args.PropertyName == nameof(ReliefSettingsComponent.ModelEngravingParameters) &&
            _Editor.ReadParameterInputs().SequenceEqual(_InitialInputs))
        {
            Reload();
        }
    }

    /// <summary>
    /// The status text wins when set; otherwise the editor's own parameter error explains the
    /// failure.
    /// </summary>
    internal override string? ApplyFailureDetail => string.IsNullOrWhiteSpace(_Status?.Text)
        ? _Editor?.ParameterError
        : _Status.Text;

    internal override bool TryPrepareObjectEdit(out PreparedPropertyPageEdit edit)
        => TryPrepareObjectEdit(null, out edit);

    private bool TryPrepareObjectEdit(ObjectEngravingValues? preset, out PreparedPropertyPageEdit edit)
    {
        var editor = _Editor;
        edit = null!;
        // If the component value changed since the last Reload, applying would overwrite someone
        // else's change, so it is reported as a conflict.
        if (!HasCurrentTarget() || _Baseline != _Component.ModelEngravingParameters)
        {
            _Status.Text = Tr.T("PropertyApplyAll_Conflict");
            return false;
        }
        _Status.Text = "";
        // With a preset, its values are merged into the editor's inputs; without one, the inputs
        // are read and validated as they are.
        if (preset.HasValue
            ? !editor.TryMergePreset(preset.GetValueOrDefault(), out var valid)
            : !editor.TryReadParameters(out valid))
        {
            return false;
        }
        // Rights are checked only when the value actually differs, so applying unchanged values
        // succeeds even without edit rights.
        var changed = valid != _Baseline;
        if (changed && !CanEdit())
        {
            _Status.Text = Tr.T("UserAccess_PermissionDeniedTitle");
            return false;
        }
        var inputs = editor.ReadParameterInputs();
        var fields = editor.EditableFields;
        var part = _Component.PrepareObjectEdit(_Owner, _Body, new Dictionary<ReliefSettingsComponent.EditField, object?>
        {
            [ReliefSettingsComponent.EditField.ModelEngravingParameters] = valid
        });
        // The prepared edit stays valid only while the same editor instance is shown, with the
        // same editable fields and inputs, and rights still hold when something changed.
        Func<bool> isCurrent = () => HasCurrentTarget() && ReferenceEquals(editor, _Editor) &&
                                     editor.EditableFields == fields &&
                                     editor.ReadParameterInputs().SequenceEqual(inputs) &&
                                     (!changed || CanEdit());
        // The last callback reloads after the apply so the new stored value becomes the baseline,
        // unless the panel has moved on in the meantime.
        edit = new(this, _Owner, new[] { part },
            isCurrent,
            () => PreparedPropertyPageEdit.Enter(() => _Applying, value => _Applying = value),
            () => { if (isCurrent()) Reload(); });
        return true;
    }

    public override void ApplyPendingChanges() => ApplyPendingChanges(null);

    private bool ApplyPendingChanges(ObjectEngravingValues? preset)
    {
        // A second apply started during the first is refused instead of nesting.
        if (_Applying) return false;
        try
        {
            if (!TryPrepareObjectEdit(preset, out var edit)) return false;
            PreparedPropertyPageEdit.Apply(new[] { edit });
            return true;
        }
        catch (Exception exception)
        {
            // Failures while applying are caught, shown as a conflict in the status line, and
            // reported as false instead of being thrown.
            Messages.Exception("Deep-engraving parameters could not be saved.", exception);
            _Status.Text = Tr.T("PropertyApplyAll_Conflict");
            return false;
        }
    }

    public override void Cleanup()
    {
        // Removes every subscription made in Initialize and RefreshLaserFields, so the event
        // sources no longer hold references to this panel.
        LaserDeviceState.Changed -= OnLaserStateChanged;
        if (_ObservedPen != null)
            _ObservedPen.PropertyChanged -= OnPenChanged;
        if (_Owner?.Pens != null)
            _Owner.Pens.PropertyChanged -= OnPenChanged;
        _ObservedPen = null;
        _Component.PropertyChanged -= OnComponentChanged;
        Content = null;
        Settings = null!;
        _Owner = null;
    }

    private FrameworkElement BuildPresetControls()
    {
        var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 4) };
        string nameLabel = Tr.T("ReliefPreset_Name");
        var row = new DockPanel();
        var label = new TextBlock
        {
            Text = nameLabel, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0)
        };
        DockPanel.SetDock(label, Dock.Left);
        row.Children.Add(label);
        _PresetName = new ComboBox
        {
            IsEditable = true,
            IsTextSearchEnabled = false,
            ToolTip = Tr.T("ReliefPreset_NameHint")
        };
        AutomationProperties.SetName(_PresetName, nameLabel);
        ReliefProcessingPlanWindow.Identify(_PresetName, "ModelEngravingPresetName");
        _PresetName.DropDownOpened += (_, _) => RefreshPresets(LaserDeviceState.CurrentType, _PresetName.Text);
        row.Children.Add(_PresetName);
        panel.Children.Add(row);

        var buttons = new WrapPanel();
        buttons.Children.Add(ReliefProcessingPlanWindow.ActionButton(
            "ModelEngravingPresetSave", Tr.T("ReliefPreset_Save"), (_, _) => SavePreset()));
        buttons.Children.Add(ReliefProcessingPlanWindow.ActionButton(
            "ModelEngravingPresetApply", Tr.T("ReliefPreset_QuickApply"), (_, _) => ApplyPreset()));
        panel.Children.Add(buttons);
        return panel;
    }

    private void RefreshPresets(LaserPhysicalType type, string? keepName = null)
    {
        // A call without keepName is skipped when the laser type is unchanged; opening the
        // dropdown passes the current text, so the list is always reloaded then.
        if (_PresetLaser == type && keepName == null) return;
        _PresetLaser = type;
        // Only presets for the current laser type are listed, sorted by name without regard to
        // case; if loading fails the list is empty.
        _PresetName.ItemsSource = TryLoadPresets(out var entries)
            ? entries.Where(entry => entry.Laser == type).Select(entry => entry.Name)
                .OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase).ToArray()
            : Array.Empty<string>();
        // Reloading the list clears the typed name unless keepName restores it.
        _PresetName.Text = keepName ?? "";
    }

    private bool TryLoadPresets(out ReliefEngravingPresets.Entry[] entries)
    {
        try
        {
            // Only JSON errors are caught and turned into a status message; any other exception
            // propagates to the caller.
            entries = ReliefEngravingPresets.Load(InteractiveContext.Current!);
            return true;
        }
        catch (System.Text.Json.JsonException exception)
        {
            Messages.Warning("Could not read deep-engraving presets.", exception.Message);
            _Status.Text = Tr.T("ReliefPreset_LoadFailed");
            entries = null!;
            return false;
        }
    }

    private bool CanUsePresets()
    {
        // Presets need the same current target and rights as a normal edit, and the status line
        // says which check failed.
        if (HasCurrentTarget() && CanEdit()) return true;
        _Status.Text = HasCurrentTarget()
            ? Tr.T("UserAccess_PermissionDeniedTitle")
            : Tr.T("PropertyApplyAll_Conflict");
        return false;
    }

    private static bool Matches(ReliefEngravingPresets.Entry entry, LaserPhysicalType type, string name)
        => entry.Laser == type && string.Equals(entry.Name, name, StringComparison.OrdinalIgnoreCase);

    private void SavePreset()
    {
        if (!CanUsePresets()) return;
        _Status.Text = "";
        // Values are captured against the current basis, and the preset file is read fresh so the
        // clash check sees the latest entries.
        if (!_Editor.TryCapturePreset(Settings.ModelEngravingBasis(), out var values) ||
            !TryLoadPresets(out var entries))
        {
            return;
        }
        var laser = LaserDeviceState.CurrentType;
        var name = _PresetName.Text.Trim();
        // An empty name falls back to the panel header text.
        if (name.Length == 0) name = Tr.T("ObjEng_Header");
        // A preset never silently overwrites: a clashing laser + name gets a number.
        string baseName = name;
        // The suffix is always added to the base name, not to the last try: if "Steel" and "Steel
        // 2" already exist for this laser, the name becomes "Steel 3".
        for (int number = 2; entries.Any(entry => Matches(entry, laser, name)); number++)
            name = $"{baseName} {number}";
        var next = entries.Append(new ReliefEngravingPresets.Entry(name, laser, values)).ToArray();
        if (!ReliefEngravingPresets.TrySave(InteractiveContext.Current!, next, out var failure))
        {
            Messages.Warning("Could not save deep-engraving presets.", failure);
            _Status.Text = Tr.T("ReliefPreset_SaveFailed");
            return;
        }
        // Passing an empty name forces the list to reload with the new entry and clears the name
        // box.
        RefreshPresets(laser, "");
        _Status.Text = Tr.F("ReliefPreset_Saved", name);
    }

    private void ApplyPreset()
    {
        if (!CanUsePresets() || !TryLoadPresets(out var entries)) return;
        var name = _PresetName.Text.Trim();
        var laser = LaserDeviceState.CurrentType;
        // The lookup ignores case, so a preset saved as "Steel" is found when "steel" is typed for
        // the same laser.
        var entry = entries.FirstOrDefault(entry => Matches(entry, laser, name));
        if (entry == null)
        {
            _Status.Text = Tr.T("ReliefPreset_Select");
            return;
        }
        // A preset goes through the same checks as a manual apply; the success message appears
        // only when the edit was applied.
        if (ApplyPendingChanges(entry.Values))
            _Status.Text = Tr.T("ReliefPreset_Applied");
    }
}
