/*
 * Drives the height stage of the calibration wizard's UI and the lens header and lens
 * working-distance editor that sit beside it. Height surfaces can be rebuilt, so text the operator
 * has typed is captured first and written back afterwards, but only while the same state object
 * and the same height layout are still shown. The reference, scale and factor panels are rebuilt
 * from scratch, and their buttons all follow one pattern: commit the bindings, call
 * Mm3dHeightGuide, invalidate results from the Height stage, then refresh. The `_loading` flag is
 * raised around programmatic refreshes so that change handlers such as NativeWorkingFieldChanged
 * ignore them. Edits to the working field and the working distance are written straight into
 * `_state`, and they clear any results that depend on them.
 */
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window.SystemParameters;

public partial class Mm3dCalibrationWizard
{
    /// <summary>
    /// Writes typed range text back into editors that are still bound to the current `_state` and
    /// still sit under `_nativeLensRoot`. If the property's value has not changed since the draft
    /// was taken, the draft text is restored, which keeps formatting or partial input. Otherwise
    /// UpdateTarget shows the new source value. For example, a draft of "1.50" over 1.5 is kept
    /// while the value is still 1.5, and the editor shows the source once the value becomes 2.
    /// </summary>
    private void RestoreHeightRangeDrafts()
    {
        // Drafts that belong to a different state object are dropped without any change to the
        // editors.
        if (!ReferenceEquals(_heightRangeDraftState, _state)) return;
        // The previous `_loading` value is saved and restored rather than set to false, so a
        // nested call leaves an outer load still in effect.
        bool previous = _loading;
        _loading = true;
        try
        {
            foreach (HeightRangeDraft draft in _heightRangeDrafts)
            {
                BindingExpression? expression = draft.Editor.GetBindingExpression(TextBox.TextProperty);
                // An editor whose binding now points at another source, or which is no longer
                // among the lens root's height controls, is left alone.
                if (!ReferenceEquals(expression?.ParentBinding.Source, _state)
                    || !HeightControls(_nativeLensRoot).Any(control => ReferenceEquals(control, draft.Editor))) continue;
                if (Equals(draft.Value, HeightRangeValue(draft.Property))) draft.Editor.Text = draft.Text;
                else expression!.UpdateTarget();
            }
        }
        finally
        {
            _loading = previous;
        }
    }
    /// <summary>
    /// Builds a key from every field that decides which height entry layout is shown. A change to
    /// any of them makes RestoreHeightEntryDrafts discard the drafts; for example, the row count
    /// going from 3 to 4 changes the key.
    /// </summary>
    private string HeightEntryDraftKey()
        => $"{_state.ResetBase}:{_state.NativeHeightSequence}:{_state.HeightMode}:{_state.HeightReferenceMeasured}:{_state.HeightReferenceProbe}:{_state.HeightRows.Count}:{_state.CurrentHeightLayerIndex}:{_state.HeightSubstep}";
    /// <summary>
    /// Records the text of each height TextBox under its automation id, together with the layout
    /// key, the state object and the reference distance. This must run before the height surface is
    /// rebuilt, so that RestoreHeightEntryDrafts can put the values back.
    /// </summary>
    private void CaptureHeightEntryDrafts()
    {
        _heightEntryDrafts.Clear();
        foreach (TextBox box in HeightControls(_nativeHeightSurface).OfType<TextBox>())
        {
            string id = AutomationProperties.GetAutomationId(box);
            // Boxes without an automation id cannot be matched later, so they are skipped; if two
            // boxes share an id, the later box's text wins.
            if (!string.IsNullOrEmpty(id)) _heightEntryDrafts[id] = box.Text;
        }
        _heightEntryDraftKey = HeightEntryDraftKey();
        _heightEntryDraftState = _state;
        // The reference distance is stored here because RestoreHeightEntryDrafts writes it back
        // into the state.
        _heightEntryReferenceDistance = _state.HeightReferenceDistanceMm;
    }
    private void RestoreHeightEntryDrafts()
    {
        // Drafts are reapplied only for the same state object and an identical layout key;
        // otherwise the rebuilt boxes keep their bound values.
        if (!ReferenceEquals(_heightEntryDraftState, _state) || _heightEntryDraftKey != HeightEntryDraftKey()) return;
        bool previous = _nativeRendering;
        // `_nativeRendering` is raised while the text is written and then restored to its previous
        // value.
        _nativeRendering = true;
        try
        {
            foreach (TextBox box in HeightControls(_nativeHeightSurface).OfType<TextBox>())
                if (_heightEntryDrafts.TryGetValue(AutomationProperties.GetAutomationId(box), out string? text)) box.Text = text;
            // Overwrites any change to the reference distance made since the capture, so it
            // matches the restored text.
            _state.HeightReferenceDistanceMm = _heightEntryReferenceDistance;
        }
        finally
        {
            _nativeRendering = previous;
        }
    }
    /// <summary>
    /// Switches the wizard to optical-only height. The flag hides the distance-mode check in
    /// BuildHeightReferenceFields. State is reset only when no native height parameters were
    /// restored, so restored parameters survive.
    /// </summary>
    internal void ConfigureOpticalOnlyHeight()
    {
        _opticalOnlyHeight = true;
        if (!_nativeHeightParametersRestored)
            ConfigureOpticalOnlyHeightState(_state);
        RefreshAllSessionFields();
        SelectTool(Mm3dCalibrationTool.Height);
        // Finds the mechanical position column by its binding path rather than its position in the
        // grid, then retitles it.
        foreach (DataGridBoundColumn column in HeightGrid.Columns.OfType<DataGridBoundColumn>())
            if (column.Binding is Binding binding && binding.Path?.Path == "MechanicalPositionMm")
                column.Header = T("CompactRelativeZ");
        StatusText.Text = TELVIBEX.Resources.Localization.OpticalFocusText.T("ModelChoiceCalibrationGuide");
    }
    /// <summary>
    /// Forces a distance-based height reference and clears all reference progress, both reference
    /// values and every height row. It is static, so it can prepare a state object that is not yet
    /// shown.
    /// </summary>
    internal static void ConfigureOpticalOnlyHeightState(Mm3dCalibrationWizardState state)
    {
        state.HeightReferenceUsesDistance = true;
        state.UseExistingHeightBaseline = false;
        state.HeightReferenceMeasured = false;
        state.HeightReferenceCaptured = 0;
        state.HeightReferencePositionConfirmed = false;
        state.HeightReferenceMechanicalMm = state.HeightReferenceDistanceMm = null;
        state.HeightRows.Clear();
    }
    /// <summary>
    /// Rebuilds the reference panel from empty. Large-field mode offers two probe choices instead
    /// of three. A single text box is bound to either the focus distance or the mechanical Z,
    /// chosen when the panel is built, so this method must run again to follow a later change of
    /// HeightReferenceUsesDistance.
    /// </summary>
    private void BuildHeightReferenceFields()
    {
        HeightReferenceFields.Children.Clear();
        if (!_opticalOnlyHeight)
            AddCheck(HeightReferenceFields, "HeightDistanceMode", nameof(Mm3dCalibrationWizardState.HeightReferenceUsesDistance), Mm3dWizardStage.Height);
        AddChoice(HeightReferenceFields, "HeightReferenceProbe", nameof(Mm3dCalibrationWizardState.HeightReferenceProbe),
            _state.HeightMode == Mm3dWizardHeightMode.LargeField
                ? ["HeightReferenceNature", "HeightReferenceMinimum"]
                : ["HeightReferenceNature", "HeightReferenceMinimum", "HeightReferenceMaximum"], Mm3dWizardStage.Height);
        AddText(HeightReferenceFields, _state.HeightReferenceUsesDistance ? "HeightFocusDistance" : "MechanicalZ", _state.HeightReferenceUsesDistance
            ? nameof(Mm3dCalibrationWizardState.HeightReferenceDistanceMm) : nameof(Mm3dCalibrationWizardState.HeightReferenceMechanicalMm), Mm3dWizardStage.Height);
        AddCheck(HeightReferenceFields, "HeightReferencePositionConfirmed", nameof(Mm3dCalibrationWizardState.HeightReferencePositionConfirmed), Mm3dWizardStage.Height);
    }
    private void CaptureHeightReference_OnClick(object sender, RoutedEventArgs e) => Run(() =>
    {
        // Pending edits are committed first so that CaptureReference reads what the operator
        // typed.
        CommitBindings();
        Mm3dHeightGuide.CaptureReference(_state);
        // Later results are invalidated from the Height stage because the reference that they
        // depend on has changed.
        _backend.InvalidateFrom(Mm3dWizardStage.Height, _state);
        bool previous = _loading;
        _loading = true;
        try
        {
            // The refresh and rebuild run under `_loading`, so values pushed into controls are not
            // taken as operator edits.
            RefreshBindings(HeightFields);
            BuildHeightReferenceFields();
        }
        finally
        {
            _loading = previous;
        }
        // Once the reference counts as measured, the configuration section collapses; the status
        // text tells a finished reference apart from a partial capture.
        if (_state.HeightReferenceMeasured)
            HeightConfiguration.IsExpanded = false;
        StatusText.Text = _state.HeightReferenceMeasured ? T("HeightReferenceReady") : T("HeightReferenceCaptured");
        UpdateView();
    });

    private void RestartHeightReference_OnClick(object sender, RoutedEventArgs e) => Run(() =>
    {
        CommitBindings();
        // Resets the reference to its starting point: not measured, no captures, Nature probe,
        // unconfirmed, and both values null.
        _state.HeightReferenceMeasured = false;
        _state.HeightReferenceCaptured = 0;
        _state.HeightReferenceProbe = Mm3dWizardHeightReferenceProbe.Nature;
        _state.HeightReferencePositionConfirmed = false;
        _state.HeightReferenceDistanceMm = _state.HeightReferenceMechanicalMm = null;
        _backend.InvalidateFrom(Mm3dWizardStage.Height, _state);
        bool previous = _loading;
        _loading = true;
        try { BuildHeightReferenceFields(); }
        finally { _loading = previous; }
        UpdateView();
    });
    private void BuildHeightScaleCalculator()
    {
        // The hint names half the scale frame side, formatted with up to three decimals; for
        // example, a side of 50 shows "25 mm". The controls are added to HeightCurrentFields
        // without clearing it first.
        HeightCurrentFields.Children.Add(new Mm3dCalibrationHelpTip
        {
            Text = T("HeightScaleMeasurementHint") + " " + (Mm3dHeightGuide.ScaleFrameSide(_state) / 2).ToString("0.###") + " mm",
            Margin = new Thickness(0, 0, 0, 8)
        });
        AddText(HeightCurrentFields, "MeasuredPlusX", nameof(Mm3dCalibrationWizardState.HeightMeasuredXPositive));
        AddText(HeightCurrentFields, "MeasuredPlusY", nameof(Mm3dCalibrationWizardState.HeightMeasuredYPositive));
        AddText(HeightCurrentFields, "MeasuredMinusX", nameof(Mm3dCalibrationWizardState.HeightMeasuredXNegative));
        AddText(HeightCurrentFields, "MeasuredMinusY", nameof(Mm3dCalibrationWizardState.HeightMeasuredYNegative));
        Button apply = new()
        {
            Content = T("HeightApplyScale"),
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new (0, 0, 0, 10)
        };
        AutomationProperties.SetAutomationId(apply, "HeightApplyMeasuredScale");
        apply.Click += (_, _) => Run(() =>
        {
            // Commits the four measured values so that ApplyMeasuredScale works from the typed
            // numbers, then invalidates the Height stage before the view is refreshed.
            CommitBindings();
            Mm3dHeightGuide.ApplyMeasuredScale(_state);
            _backend.InvalidateFrom(Mm3dWizardStage.Height, _state);
            UpdateView();
            StatusText.Text = T("HeightScaleApplied");
        });
        HeightCurrentFields.Children.Add(apply);
    }
    /// <summary>
    /// Rebuilds the factor panel with a hint, three inputs and one apply button per axis; the loop
    /// creates the X button first and the Y button second.
    /// </summary>
    private void BuildHeightFactorFields()
    {
        HeightFactorFields.Children.Clear();
        HeightFactorFields.Children.Add(new Mm3dCalibrationHelpTip { Text = T("HeightFactorHint"), Margin = new Thickness(0, 0, 0, 8) });
        AddText(HeightFactorFields, "HeightFactorReferenceWidth", nameof(Mm3dCalibrationWizardState.HeightFactorReferenceWidthMm));
        AddText(HeightFactorFields, "HeightFactorEndWidth", nameof(Mm3dCalibrationWizardState.HeightFactorEndWidthMm));
        AddText(HeightFactorFields, "HeightFactorMeasuredZ", nameof(Mm3dCalibrationWizardState.HeightFactorMeasuredZMm));
        WrapPanel actions = new();
        foreach (bool x in new[] { true, false })
        {
            Button button = new() { Content = T(x ? "HeightApplyXFactor" : "HeightApplyYFactor") };
            button.Click += (_, _) => Run(() =>
            {
                CommitBindings();
                 // Both widths go through Required; the measured Z is passed in as it is.
                 double factor = Mm3dHeightGuide.Factor(
                    Mm3dHeightGuide.Required(_state.HeightFactorReferenceWidthMm),
                    Mm3dHeightGuide.Required(_state.HeightFactorEndWidthMm),
                    _state.HeightFactorMeasuredZMm);
                 // The same calculation feeds either the XZ or the YZ factor, depending on which
                 // button was pressed.
                 if (x) _state.XZFactor = factor; else _state.YZFactor = factor;
                _backend.InvalidateFrom(Mm3dWizardStage.Height, _state);
                bool previous = _loading;
                _loading = true;
                // Refreshes the bound height fields under `_loading` so that the new factor
                // appears without firing change handling.
                try { RefreshBindings(HeightFields); }
                finally { _loading = previous; }
                StatusText.Text = T("HeightFactorApplied");
                UpdateView();
            });
            actions.Children.Add(button);
        }
        HeightFactorFields.Children.Add(actions);
    }
    /// <summary>
    /// Becomes true the first time NativeWorkingFieldChanged accepts a working field value that
    /// differs from the one last observed.
    /// </summary>
    internal bool NativeWorkingFieldEdited { get; private set; }
    /// <summary>
    /// Called by RequestNewNativeLensAsync; if no handler is set, the request shows an error
    /// instead.
    /// </summary>
    internal Func<Mm3dCalibrationWizard, Task>? NewLensRequested { get; set; }
    /// <summary>
    /// A library name takes precedence over the backend lens name in the header, and null falls
    /// back to the backend name. The header updates at once only if it has already been created.
    /// </summary>
    internal void SetLibraryLensDisplayName(string? name)
    {
        _libraryLensDisplayName = name;
        if (_nativeLensName is not null)
        {
            _nativeLensName.Text = "镜头档: " + (_libraryLensDisplayName ?? _backend.LensName);
            _nativeLensName.ToolTip = _libraryLensDisplayName ?? _backend.LensName;
        }
    }
    /// <summary>
    /// Lays out a five-column header: a stretching lens name, then fixed widths of 152, 100, 118
    /// and 48 for the new-lens button, the range label, the field box and the unit. The controls
    /// are kept in fields so RefreshNativeLensHeader can update them.
    /// </summary>
    private FrameworkElement CreateNativeLensHeader()
    {
        Grid header = _nativeLensHeader = new Grid
        {
            Margin = new Thickness(0, 0, 0, 12),
            Height = 40
        };
        AutomationProperties.SetAutomationId(_nativeLensHeader, "NativeLensHeader");
        foreach (GridLength width in new[] { new GridLength(1, GridUnitType.Star), new GridLength(152), new GridLength(100), new GridLength(118), new GridLength(48) })
            _nativeLensHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
        _nativeLensName = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 0, 12, 0)
        };
        AutomationProperties.SetAutomationId(_nativeLensName, "NativeCurrentLensName");
        _nativeLensHeader.Children.Add(_nativeLensName);
        Button newLens = new()
        {
            Content = "新建镜头档...",
            Margin = new Thickness(0, 0, 14, 0),
            Height = 36
        };
        AutomationProperties.SetAutomationId(newLens, "NativeNewLens");
        // The handler is async; failures are caught and shown inside RequestNewNativeLensAsync.
        newLens.Click += async (_, _) => await RequestNewNativeLensAsync();
        Grid.SetColumn(newLens, 1);
        _nativeLensHeader.Children.Add(newLens);
        TextBlock range = new() { Text = "打标范围:", VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(range, 2);
        _nativeLensHeader.Children.Add(range);
        _nativeWorkingField = new TextBox
        {
            Height = 34,
            FontFamily = NativeNumericFont,
            FontSize = 15,
            Padding = new Thickness(5, 2, 5, 2),
            VerticalContentAlignment = VerticalAlignment.Center
        };
        AutomationProperties.SetAutomationId(_nativeWorkingField, "CalibrationInput_FieldMm");
        Grid.SetColumn(_nativeWorkingField, 3);
        _nativeLensHeader.Children.Add(_nativeWorkingField);
        TextBlock unit = new() { Text = "毫米", Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(unit, 4);
        _nativeLensHeader.Children.Add(unit);
        // The binding is set before TextChanged is attached, so the initial text does not pass
        // through NativeWorkingFieldChanged.
        BindNativeWorkingField();
        _nativeWorkingField.TextChanged += (_, _) => NativeWorkingFieldChanged();
        return _nativeLensHeader;
    }
    /// <summary>
    /// Records which state object and FieldMm value the box was bound for, so
    /// RefreshNativeLensHeader can detect a swapped state or an outside change.
    /// </summary>
    private void BindNativeWorkingField()
    {
        _nativeHeaderState = _state;
        _nativeObservedField = _state.FieldMm;
        Binding binding = InputBinding(nameof(Mm3dCalibrationWizardState.FieldMm));
        // With an explicit trigger, typing does not flow through the binding;
        // NativeWorkingFieldChanged writes FieldMm itself.
        binding.UpdateSourceTrigger = UpdateSourceTrigger.Explicit;
        _nativeWorkingField.SetBinding(TextBox.TextProperty, binding);
    }
    /// <summary>
    /// Shows the header only when range is true and disables it while busy or while a new lens is
    /// being opened. With `_outerLensTools`, every column after the name is hidden and shrunk to
    /// zero width.
    /// </summary>
    private void RefreshNativeLensHeader(bool range)
    {
        if (_nativeLensHeader is null) return;
        _nativeLensHeader.Visibility = range ? Visibility.Visible : Visibility.Collapsed;
        _nativeLensHeader.IsEnabled = !_busy && !_openingNewLens;
        if (_outerLensTools)
        {
            foreach (FrameworkElement child in _nativeLensHeader.Children.OfType<FrameworkElement>())
                if (Grid.GetColumn(child) > 0) child.Visibility = Visibility.Collapsed;
            for (int i = 1; i < _nativeLensHeader.ColumnDefinitions.Count; i++) _nativeLensHeader.ColumnDefinitions[i].Width = new(0);
        }
        // `_nativeLensName` is created together with the header, so it is set whenever the header
        // exists.
        _nativeLensName!.Text = "镜头档: " + (_libraryLensDisplayName ?? _backend.LensName);
        _nativeLensName.ToolTip = _libraryLensDisplayName ?? _backend.LensName;
        // After the state object has been replaced, the box is rebound to the new state and no
        // further sync is needed.
        if (!ReferenceEquals(_nativeHeaderState, _state))
        {
            BindNativeWorkingField();
            return;
        }
        // Pulls an outside change of FieldMm into the box only during a load. It skips this while
        // the operator has focus in the box, has unsent text or has a validation error, so their
        // input is not overwritten.
        if (_loading && !_nativeWorkingField!.IsKeyboardFocusWithin && _nativeObservedField != _state.FieldMm
            && _nativeWorkingField.GetBindingExpression(TextBox.TextProperty)?.IsDirty != true
            && !Validation.GetHasError(_nativeWorkingField))
        {
            _nativeObservedField = _state.FieldMm;
            _nativeWorkingField.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
        }
    }
    /// <summary>
    /// Parses the typed field using the binding's culture, or the current culture if there is none.
    /// Thousands separators and exponents are allowed, so "1,200.5" under en-US gives 1200.5.
    /// Unparsable, infinite, zero or negative text leaves the state untouched.
    /// </summary>
    private void NativeWorkingFieldChanged()
    {
        if (_loading || _busy || _openingNewLens) return;
        CultureInfo culture = _nativeWorkingField!.GetBindingExpression(TextBox.TextProperty)?.ParentBinding.ConverterCulture ?? CultureInfo.CurrentCulture;
        if (!double.TryParse(_nativeWorkingField.Text, NumberStyles.Float | NumberStyles.AllowThousands, culture, out double value)
            || !double.IsFinite(value) || value <= 0) return;
        _state.FieldMm = value;
        // Text that parses to the value already observed, such as "100" followed by "100.0", does
        // not reset anything.
        if (value == _nativeObservedField) return;
        _nativeObservedField = value;
        NativeWorkingFieldEdited = true;
        // A new field size changes the span and the center-line command, and it clears the range
        // lock, the height confirmation, the working acceptance and any result. Stages from
        // Baseline onward are invalidated.
        _state.CalibrationSpanMm = _state.CenterLineCommandMm = value;
        _state.NativeRangeLocked = false;
        _state.HeightReferencePositionConfirmed = false;
        _state.NativeHeightWorkingAccepted = false;
        ResultPackage = null;
        ResultApplyRequested = false;
        InputChanged(Mm3dWizardStage.Baseline, nameof(Mm3dCalibrationWizardState.FieldMm));
        StatusText.Text = "打标范围已更新，请按新范围试刻并填写实测值。";
    }
    internal async Task RequestNewNativeLensAsync()
    {
        // Re-entry is refused while any operation, new-lens request or stop is still pending, or
        // after a focus stop has failed.
        if (_busy || _openingNewLens || _focusStopFailed || !_stopOperation.IsCompleted) return;
        try
        {
            _openingNewLens = true;
            RefreshNativeLensHeader(true);
            if (NewLensRequested is null) throw new InvalidOperationException("新建镜头档入口尚未连接。");
            await NewLensRequested(this);
        }
        catch (Exception exception) { ShowError(exception); }
        finally
        {
            _openingNewLens = false;
            // The header is shown again only if the wizard is still on the Range stage.
            RefreshNativeLensHeader(_stage == (int)Mm3dWizardStage.Range);
        }
    }
    internal double? LensWorkingDistanceMm => _lensWorkingDistanceMm;
    /// <summary>
    /// Validates its inputs before storing anything. The save callback is required, the source
    /// field must be finite and positive, and each given distance must be finite and positive. A
    /// null initial distance leaves the input blank and the session unchanged.
    /// </summary>
    internal void ConfigureLensWorkingDistance(double? initialWorkingDistanceMm, double sourceFieldMm, Action<double> save, double? calibratedWorkingDistanceMm = null)
    {
        ArgumentNullException.ThrowIfNull(save);
        if (!double.IsFinite(sourceFieldMm) || sourceFieldMm <= 0) throw new ArgumentOutOfRangeException(nameof(sourceFieldMm));
        if (initialWorkingDistanceMm.HasValue
            && !IsValidLensWorkingDistance(initialWorkingDistanceMm.GetValueOrDefault()))
            throw new ArgumentOutOfRangeException(nameof(initialWorkingDistanceMm));
        if (calibratedWorkingDistanceMm.HasValue
            && !IsValidLensWorkingDistance(calibratedWorkingDistanceMm.GetValueOrDefault()))
            throw new ArgumentOutOfRangeException(nameof(calibratedWorkingDistanceMm));

        _saveLensWorkingDistance = save;
        _lensWorkingDistanceSourceFieldMm = sourceFieldMm;
        _calibratedLensWorkingDistanceMm = calibratedWorkingDistanceMm;
        _savedLensWorkingDistanceMm = _lensWorkingDistanceMm = initialWorkingDistanceMm;
        // "R" formatting writes the distance in a form that parses back to the same double.
        LensWorkingDistanceInput.Text = initialWorkingDistanceMm?.ToString("R", CultureInfo.CurrentCulture) ?? "";
        LensWorkingDistancePanel.Visibility = Visibility.Visible;
        if (initialWorkingDistanceMm.HasValue) ApplyLensWorkingDistanceToSession(initialWorkingDistanceMm.GetValueOrDefault());
        UpdateLensWorkingDistanceEditorState();
    }
    private static bool IsValidLensWorkingDistance(double distance)
        => double.IsFinite(distance) && distance > 0;
    /// <summary>
    /// The editor counts as busy during any running operation, focus loop, save or pending stop,
    /// after a failed focus stop, or while the laser launch gate is held.
    /// </summary>
    private bool LensWorkingDistanceEditorBusy
        => _busy
            || _focusContinuousActive
            || _savingLensWorkingDistance
            || _focusStopFailed
            || !_stopOperation.IsCompleted
            || !_focusContinuousTask.IsCompleted
            || TELVIBEX.Common.LaserOperationLaunchGate.IsHeld;
    internal void UpdateLensWorkingDistanceEditorState()
    {
        if (LensWorkingDistancePanel is null) return;
        bool enabled = _saveLensWorkingDistance is not null && !LensWorkingDistanceEditorBusy;
        LensWorkingDistanceInput.IsEnabled = enabled;
        SaveLensWorkingDistance.IsEnabled = enabled;
    }
    /// <summary>
    /// Blank text means "unknown" only when allowed and nothing has been saved yet. Otherwise the
    /// text is parsed in the current culture and then the invariant culture; for example, "12.5"
    /// under de-DE fails the first parse, since Float excludes group separators, and the invariant
    /// parse gives 12.5.
    /// </summary>
    private double? ReadLensWorkingDistanceDraft(bool allowUnknownBlank)
    {
        string text = LensWorkingDistanceInput.Text?.Trim() ?? "";
        if (text.Length == 0 && allowUnknownBlank && _savedLensWorkingDistanceMm is null) return null;
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out double value)
            && !double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
            || !IsValidLensWorkingDistance(value))
            throw new InvalidDataException(T("LensWorkingDistanceInvalid"));
        return value;
    }
    private void ApplyLensWorkingDistanceToSession(double distance)
    {
        // Equal values return early, so later stages are not invalidated needlessly.
        if (_state.WorkingDistanceMm == distance) return;
        _state.WorkingDistanceMm = distance;
        bool previousLoading = _loading;
        // `_loading` is cleared for the InputChanged call even during a load, then restored.
        _loading = false;
        try { InputChanged(Mm3dWizardStage.Height, nameof(Mm3dCalibrationWizardState.WorkingDistanceMm)); }
        finally { _loading = previousLoading; }
    }
    /// <summary>
    /// Applies the typed distance to the session without calling the save callback. It throws while
    /// busy, or when the value is more than 1e-6 away from a calibrated distance. A blank draft is
    /// stored as null.
    /// </summary>
    internal void CommitLensWorkingDistanceDraft()
    {
        if (_saveLensWorkingDistance is null) return;
        if (LensWorkingDistanceEditorBusy) throw new InvalidOperationException(T("LensWorkingDistanceBusy"));
        double? parsed = ReadLensWorkingDistanceDraft(allowUnknownBlank: true);
        if (parsed is double candidate
            && _calibratedLensWorkingDistanceMm is double calibrated
            && Math.Abs(candidate - calibrated) > 1e-6)
            throw new InvalidDataException(string.Format(
                CultureInfo.CurrentCulture,
                T("LensWorkingDistanceCalibratedConflict"),
                calibrated.ToString("R", CultureInfo.CurrentCulture)));
        if (parsed is double distance) ApplyLensWorkingDistanceToSession(distance);
        _lensWorkingDistanceMm = parsed;
    }
    /// <summary>
    /// Returns false with a status message instead of throwing. Saving is refused when FieldMm no
    /// longer equals the field the distance was configured for; with a source of 100 and a FieldMm
    /// of 110, for example, the save is rejected.
    /// </summary>
    internal bool TrySaveLensWorkingDistance()
    {
        if (_saveLensWorkingDistance is null) return false;
        if (LensWorkingDistanceEditorBusy)
        {
            StatusText.Text = T("LensWorkingDistanceBusy");
            UpdateLensWorkingDistanceEditorState();
            return false;
        }
        if (!double.IsFinite(_state.FieldMm) || _state.FieldMm != _lensWorkingDistanceSourceFieldMm)
        {
            StatusText.Text = T("LensWorkingDistanceNewField");
            return false;
        }
        double distance;
        try
        {
            double? parsed = ReadLensWorkingDistanceDraft(allowUnknownBlank: false);
            // Blank text cannot reach this line as null, because blanks are disallowed here and
            // throw inside ReadLensWorkingDistanceDraft.
            distance = parsed!.Value;
            if (_calibratedLensWorkingDistanceMm is double calibrated
                && Math.Abs(distance - calibrated) > 1e-6)
            {
                StatusText.Text = string.Format(
                    CultureInfo.CurrentCulture,
                    T("LensWorkingDistanceCalibratedConflict"),
                    calibrated.ToString("R", CultureInfo.CurrentCulture));
                return false;
            }
        }
        catch (InvalidDataException exception)
        {
            StatusText.Text = OperatorErrorText.Format(exception);
            return false;
        }

        // The saving flag makes the editor busy, which disables its controls for the duration of
        // the callback; the finally block clears the flag and re-enables them.
        _savingLensWorkingDistance = true;
        UpdateLensWorkingDistanceEditorState();
        try
        {
            // The callback runs first; the session, the saved value and the displayed text change
            // only if it returns without throwing.
            _saveLensWorkingDistance(distance);
            ApplyLensWorkingDistanceToSession(distance);
            _lensWorkingDistanceMm = _savedLensWorkingDistanceMm = distance;
            // The input is rewritten in round-trip form, so the box shows the exact value that was
            // saved.
            LensWorkingDistanceInput.Text = distance.ToString("R", CultureInfo.CurrentCulture);
            StatusText.Text = string.Format(CultureInfo.CurrentCulture,
                T("LensWorkingDistanceSaved"), distance.ToString("R", CultureInfo.CurrentCulture));
            return true;
        }
        catch (Exception exception)
        {
            StatusText.Text = string.Format(CultureInfo.CurrentCulture,
                T("LensWorkingDistanceSaveFailed"), OperatorErrorText.Format(exception));
            return false;
        }
        finally
        {
            _savingLensWorkingDistance = false;
            UpdateLensWorkingDistanceEditorState();
        }
    }
    private void SaveLensWorkingDistance_OnClick(object sender, RoutedEventArgs e)
    {
        TrySaveLensWorkingDistance();
    }
    private void LensWorkingDistanceInput_OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Enter is marked as handled so the key goes no further once it has triggered the save.
        e.Handled = true;
        TrySaveLensWorkingDistance();
    }
}
