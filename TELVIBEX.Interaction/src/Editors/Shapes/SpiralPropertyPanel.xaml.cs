/*
 * Edits a spiral shape through a draft that sits between the bound controls and the document.
 * Option setters and numeric setters record differences from the spiral's stored data, boxes the
 * user typed into are tracked as raw changes, and center edits are held separately in millimetres.
 * Pressing Enter or calling ApplyPendingChanges runs ApplyPreparedDraft. That asks
 * TryPrepareSpiral to capture the draft, the embedded body's curve transform draft and a snapshot
 * of document, workspace, unit and box texts into a prepared edit, which is rejected if any of
 * these change before it runs. The _Rendering flag, set by Render, keeps binding refreshes from
 * writing back into the draft, and _Applying keeps change handlers and new applies out while an
 * edit runs; Cleanup undoes the subscriptions made in Initialize.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Shapes.Primitives;
using TELVIBEX.Core.Topology;
using TELVIBEX.Presentation;
using TELVIBEX.Interaction.Editors.Topology;
using TELVIBEX.Interaction.Panels;

using Tr = TELVIBEX.Resources.Localization.Tr;
namespace TELVIBEX.Interaction.Editors.Shapes
{
    public partial class SpiralPropertyPanel : PropertyPanel
    {
        /// <summary>
        /// Snapshot of one edit box taken when an edit is prepared; IsCurrent stays true only while
        /// both the text and the parsed Value still match, so any typing after preparation makes
        /// the prepared edit stale.
        /// </summary>
        private sealed record NumberInput(ValueEditBox Input, string Text, double Value)
        {
            internal bool IsCurrent
                => Input.Text == Text
                   && Input.Value.Equals(Value);
        }

        /// <summary>
        /// Scope handed to the prepared edit for the duration of an apply, pairing the page guard
        /// from PreparedPropertyPageEdit.Enter with the curve transform scope.
        /// </summary>
        private sealed class ApplyScope(IDisposable page, IDisposable transform) : IDisposable
        {
            public void Dispose()
            {
                // The transform scope is disposed first, the reverse of the order in which
                // BeginSpiralApply opens them, and the finally block still releases the page guard
                // if that disposal throws.
                try
                {
                    transform.Dispose();
                }
                finally
                {
                    page.Dispose();
                }
            }
        }

        /// <summary>
        /// Row shown in the pen picker: the pen index and a brush of its colour, or a transparent
        /// brush when no colour is known.
        /// </summary>
        public class PenItem
        {
            public int Index { get; set; }
            public Brush DisplayBrush { get; set; }
            public override string ToString() => Index.ToString();
        }

        /// <summary>
        /// Order in which CyclePitchModeCommand steps through the pitch modes, each with the
        /// resource keys of its label and tooltip; _CurrentModeIndex indexes into this array.
        /// </summary>
        private static readonly (Spiral.PitchMode Mode, string NameKey, string TooltipKey)[] _PitchModes =
        {
            (Spiral.PitchMode.Uniform,      "Spiral_ModeUniform",      "Spiral_ModeUniformTip"),
            (Spiral.PitchMode.TightOutside, "Spiral_ModeTightOutside", "Spiral_ModeTightOutsideTip"),
            (Spiral.PitchMode.LooseOutside, "Spiral_ModeLooseOutside", "Spiral_ModeLooseOutsideTip"),
        };

        /// <summary>
        /// Localized result of the last save-defaults attempt; the setter does not notify, so
        /// SaveSpiralDefaults_Click raises the change itself.
        /// </summary>
        public string SpiralDefaultsStatus { get; private set; } = "";

        /// <summary>
        /// Shape being edited; set by Initialize and cleared by Cleanup.
        /// </summary>
        public Spiral? Spiral { get; private set; }
        /// <summary>
        /// Drafted non-numeric values; WriteOption removes an entry once it returns to the spiral's
        /// stored value, so this only holds real differences.
        /// </summary>
        private readonly Dictionary<SpiralDataField, object> _Options = [];
        /// <summary>
        /// Drafted numeric values, lengths in millimetres and loop counts as plain numbers, written
        /// through the bound Display properties.
        /// </summary>
        private readonly Dictionary<SpiralDataField, double> _Numbers = [];
        /// <summary>
        /// Edit boxes whose text the user changed directly; their pending text is parsed at capture
        /// time instead of reading _Numbers.
        /// </summary>
        private readonly HashSet<ValueEditBox> _RawChanges = [];
        public List<PenItem> PenItems { get; private set; } = new();

        public SpiralPropertyPanel()
        {
        }

        /// <summary>
        /// Workspace whose ruler unit drives display conversions and whose PropertyChanged this
        /// panel listens to.
        /// </summary>
        private Workspace? _TargetWorkspace;
        /// <summary>
        /// Unit pinned at the first draft change, so values typed in one unit are converted back in
        /// that unit even if the ruler unit changes before apply.
        /// </summary>
        private Workspace.RulerUnits? _DraftUnit;
        /// <summary>
        /// Bumped on every draft change, reset and cleanup; prepared edits compare their captured
        /// value against it to detect later edits.
        /// </summary>
        private long _DraftRevision;
        /// <summary>
        /// Set while a prepared edit runs; blocks new applies and suppresses refreshes from model
        /// change notifications.
        /// </summary>
        private bool _Applying;
        /// <summary>
        /// Set inside Render; while true, setters and TextChanged ignore values that bindings push
        /// back, so refreshes never enter the draft.
        /// </summary>
        private bool _Rendering;
        /// <summary>
        /// With EqualRadius on, the radius box the user last typed into; both radii are parsed from
        /// it at capture.
        /// </summary>
        private ValueEditBox? _LinkedRadiusSource;
        /// <summary>
        /// Drafted center in millimetres; null means the center comes from the curve draft or the
        /// body position.
        /// </summary>
        private double? _CenterX;
        private double? _CenterY;
        /// <summary>
        /// Discards the whole draft after a successful apply; the revision bump invalidates any
        /// other edit prepared from the old draft.
        /// </summary>
        private void ResetSpiralDraft()
        {
            _DraftRevision++;
            _Options.Clear();
            _Numbers.Clear();
            _RawChanges.Clear();
            _LinkedRadiusSource = null;
            _CenterX = _CenterY = null;
            _DraftUnit = null;
            // Runs inside Render so the bindings that push stored values back are not recorded as
            // new draft values.
            Render(() =>
            {
                _RaiseAllPropertiesChanged();
                foreach (var (Input, _, _) in NumberInputs())
                    if (Input is not null)
                    {
                        // Rewrites each box from its Value in invariant F format, e.g. precision 3
                        // and value 12.5 give 12.500; a negative precision leaves a bare F, which
                        // uses the invariant culture's two digits.
                        var precision = Input.Precision >= 0 ? Input.Precision.ToString(CultureInfo.InvariantCulture) : "";
                        Input.Text = Input.Value.ToString("F" + precision, CultureInfo.InvariantCulture);
                    }
            });
        }

        /// <summary>
        /// Registered with handledEventsToo, so Enter still arrives after a child control handled
        /// it. It does nothing while applying, or when neither the panel draft nor the embedded
        /// curve transform holds any change.
        /// </summary>
        private void OnSpiralKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter || _Applying) return;
            var body = EmbeddedBody?.CurveTransformGroup;
            if (_Options.Count == 0 && _Numbers.Count == 0 && _RawChanges.Count == 0
                && _CenterX is null && _CenterY is null
                && !(body?.HasCurveInputDraft ?? false))
                return;
            ApplyPreparedDraft();
            // Marked handled whenever an apply was attempted, whether or not it succeeded.
            e.Handled = true;
        }

        /// <summary>
        /// Merges the numeric draft into values and returns the center to use; false means a box
        /// that must be valid has unparsable text or gives a non-finite result. A box counts only
        /// if it has raw text or, for shape fields, a _Numbers entry, so center boxes override the
        /// drafted center only when typed into.
        /// </summary>
        private bool CaptureNumbers(Dictionary<SpiralDataField, object> values, out double? centerX, out double? centerY)
        {
            centerX = _CenterX;
            centerY = _CenterY;
            foreach (var (Input, Field, _) in NumberInputs())
            {
                var raw = _RawChanges.Contains(Input!);
                var value = 0d;
                if (!raw && (Field is null || !_Numbers.TryGetValue(Field.Value, out value))) continue;
                // With EqualRadius on and a linked source, a raw radius box parses the source
                // box's text, so both radii receive the same pending value.
                var captured = EqualRadius && _LinkedRadiusSource is not null
                    && (ReferenceEquals(Input, RadiusXInput) || ReferenceEquals(Input, RadiusYInput)) ? _LinkedRadiusSource : Input;
                // Unparsable loop counts are skipped while their circle option is off; any other
                // unparsable box fails the whole capture.
                if (raw && !captured!.TryGetPendingValue(out value))
                {
                    if (Field == SpiralDataField.OuterLoops && !OuterCircle || Field == SpiralDataField.InnerLoops && !InnerCircle) continue;
                    return false;
                }
                if (Field is SpiralDataField.OuterLoops or SpiralDataField.InnerLoops)
                {
                    // Loop counts must be finite whole numbers from 1 to int.MaxValue: 3 is stored
                    // as int 3, while 2.5, 0 or NaN are rejected, again skipped only when the
                    // matching circle is off.
                    if (!double.IsFinite(value) || value != Math.Truncate(value) || value is < 1 or > int.MaxValue)
                    {
                        if (Field == SpiralDataField.OuterLoops && !OuterCircle || Field == SpiralDataField.InnerLoops && !InnerCircle) continue;
                        return false;
                    }
                    values[Field.Value] = (int)value;
                    continue;
                }
                // Raw text is in display units and is converted, e.g. 2 typed in inch mode becomes
                // 50.8 mm; _Numbers already holds millimetres.
                var millimeter = raw ? _FromDisplay(value) : value;
                if (!double.IsFinite(millimeter)) return false;
                // Center boxes have no field and are told apart by reference; any box that is not
                // CenterXInput is treated as the Y center.
                if (Field is { } field)
                    values[field] = millimeter;
                else if (ReferenceEquals(Input, CenterXInput))
                    centerX = millimeter;
                else
                    centerY = millimeter;
            }
            return true;
        }

        /// <summary>
        /// Prepares the spiral edit for the shared property page apply, dropping the error key.
        /// </summary>
        internal override bool TryPrepareObjectEdit(out PreparedPropertyPageEdit? edit)
            => TryPrepareSpiral(out edit, out _);

        /// <summary>
        /// Builds a prepared edit from the current draft, or returns false with errorKey naming the
        /// message to show. The references captured here are what IsAttached later compares
        /// against, so a panel switched to another spiral, document, workspace or transform group
        /// cannot apply a stale edit.
        /// </summary>
        private bool TryPrepareSpiral(out PreparedPropertyPageEdit? edit, out string errorKey)
        {
            edit = null;
            errorKey = "Spiral_InvalidGeometry";
            var spiral = Spiral;
            var body = spiral?.Body;
            var owner = body?.Model;
            var context = InteractiveContext.Current;
            var workspace = _TargetWorkspace;
            var group = EmbeddedBody?.CurveTransformGroup;

            // True only while every captured object is still wired to the others as at capture,
            // the spiral is still found by its Guid in its model, and it is still the page's
            // direct or selected child.
            bool IsAttached()
                => spiral is not null && body is not null && owner is not null && workspace is not null
                   && ReferenceEquals(Spiral, spiral) && ReferenceEquals(spiral.Body, body)
                   && ReferenceEquals(body.Model, owner) && ReferenceEquals(spiral.OwnerDocument, owner)
                   && ReferenceEquals(owner.FindInstance(spiral.Guid), spiral)
                   && ReferenceEquals(InteractiveContext.Current, context)
                   && ReferenceEquals(context?.Document, owner)
                   && ReferenceEquals(context?.Workspace, workspace)
                   && ReferenceEquals(EmbeddedBody?.CurveTransformGroup, group)
                   && PropertyPageApplyAllState.IsDirectOrSelectedChild(spiral);

            // Rejects re-entry, detached shapes, bodies on a locked layer, users without the
            // EditGraphics permission, and a curve transform draft that cannot be captured.
            if (_Applying || group is null || !IsAttached()
                || (body!.Layer?.IsLocked ?? false) || !Common.UserAccessRuntime.HasPermission(Common.UserPermission.EditGraphics)
                || !group.TryCaptureCurveDraft(out var transform))
                return false;
            // Revision, unit and box texts are snapshotted so IsCurrent can detect any edit made
            // between preparing and applying.
            var revision = _DraftRevision;
            var unit = workspace!.RulerUnit;
            var fields = NumberInputs().Select(n => new NumberInput(n.Input!, n.Input!.Text, n.Input.Value)).ToArray();

            // Validator handed to the prepared edit; it repeats the attachment, lock and
            // permission checks and fails if the draft revision, ruler unit, transform capture or
            // any box text has changed.
            bool IsCurrent()
                => IsAttached() && revision == _DraftRevision && workspace!.RulerUnit == unit
                   && transform.IsCurrent
                   && fields.All(field => field.IsCurrent)
                   && body!.Layer?.IsLocked != true
                   && Common.UserAccessRuntime.HasPermission(Common.UserPermission.EditGraphics);

            try
            {
                // Works on a copy so a failed capture leaves _Options untouched.
                var options = new Dictionary<SpiralDataField, object>(_Options);
                if (!CaptureNumbers(options, out var captureX, out var captureY))
                    return false;
                // The spiral data part comes first in the list, followed by the transform parts,
                // which receive the same options and the captured center overrides.
                var parts = new List<PreparedObjectEditPart>
                {
                    spiral!.PrepareSpiralDataEdit(owner!, options)
                };
                parts.AddRange(transform.PrepareParts(owner!, options: options,
                    transformX: captureX, transformY: captureY));
                // Checked again after the parts are built, so an edit whose inputs changed during
                // preparation is not returned.
                if (!IsCurrent())
                    return false;
                // The completion callback accepts the transform draft but clears the panel draft
                // only when nothing was typed or drafted since capture, so edits made in the
                // meantime remain.
                edit = new(this, owner!, parts, IsCurrent, () => BeginSpiralApply(transform),
                    () =>
                    {
                        if (!IsAttached()) return;
                        transform.Accept();
                        if (revision == _DraftRevision && fields.All(field => field.IsCurrent))
                            ResetSpiralDraft();
                    });
                return true;
            }
            catch (SpiralGeometryCapacityException)
            {
                errorKey = "Spiral_GenerationCapacity";
                return false;
            }
            catch (ArgumentException)
            {
                return false;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        /// <summary>
        /// Opens the apply scope: PreparedPropertyPageEdit.Enter receives read and write access to
        /// _Applying, then the transform scope is opened; if that throws, the page scope is
        /// disposed before rethrowing so it is not left open.
        /// </summary>
        private IDisposable BeginSpiralApply(TransformablePropertyGroup.CurveTransformCapture transform)
        {
            var page = PreparedPropertyPageEdit.Enter(() => _Applying, value => _Applying = value);
            try
            {
                return new ApplyScope(page, transform.Begin());
            }
            catch
            {
                page.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Produces this page's entry for an apply-all run in the given model. It is blocked when
        /// there is no transform group, the spiral is not a direct or selected child, the curve
        /// draft remainder cannot be captured, preparation fails, or the edit belongs to another
        /// model; otherwise it is ready with a validator that also requires the remainder to stay
        /// current.
        /// </summary>
        internal PropertyPageApplyAllState CaptureApplyAll(Model owner)
        {
            var group = EmbeddedBody?.CurveTransformGroup;
            if (group is null || !PropertyPageApplyAllState.IsDirectOrSelectedChild(Spiral))
                return PropertyPageApplyAllState.Blocked(this, "PropertyApplyAll_UnsupportedProxy");
            if (!group.TryCaptureApplyAllCurveRemainder(out var remainder, out var reason))
                return PropertyPageApplyAllState.Blocked(
                    this,
                    "PropertyApplyAll_UnsupportedDraft",
                    reason);
            if (!TryPrepareSpiral(out var edit, out var errorKey) || edit!.Owner != owner)
                return PropertyPageApplyAllState.Blocked(this, errorKey);
            return PropertyPageApplyAllState.Ready(
                edit,
                () => remainder.IsCurrent,
                this,
                EmbeddedBody,
                group);
        }

        /// <summary>
        /// Merges the draft onto a draft copy of the spiral, saves the result as local defaults,
        /// and reports the outcome in SpiralDefaultsStatus.
        /// </summary>
        private void SaveSpiralDefaults_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var context = InteractiveContext.Current;
            var ownSpiral = Spiral;
            var ownDocument = ownSpiral?.Body?.Model;
            try
            {
                // Reported as stale when the spiral is no longer in the active document or no
                // longer a direct or selected child of this page.
                if (ownDocument is null || context?.Document != ownDocument
                    || ownSpiral!.OwnerDocument != ownDocument || ownDocument.FindInstance(ownSpiral.Guid) != ownSpiral
                    || !PropertyPageApplyAllState.IsDirectOrSelectedChild(ownSpiral))
                {
                    SpiralDefaultsStatus = Tr.T("PropertyApplyAll_Stale");
                }
                else
                {
                var options = new Dictionary<SpiralDataField, object>(_Options);
                // A capture failure is thrown as ArgumentException so it reaches the
                // invalid-geometry message below.
                if (!CaptureNumbers(options, out var fallbackX, out var fallbackY))
                    throw new ArgumentException("Invalid spiral input.");
                var preview = ownSpiral.CreateDraftCopy(options);
                // The center falls back from the captured draft center to ReadCenterMm, which
                // reads the curve draft, then the body position.
                var overlay = SpiralDefaults.FromShape(preview,
                    fallbackX ?? ReadCenterMm(true), fallbackY ?? ReadCenterMm(false));
                overlay.Validate();
                // A failed save with an empty error text shows a generic unavailable message
                // instead.
                var defaultsSaved = context!.TrySaveLocalSettings(
                    "SOLROVIA.SpiralDefaults", overlay, out var error);
                SpiralDefaultsStatus = defaultsSaved
                    ? Tr.T("Spiral_DefaultsSaved")
                    : Tr.F("Spiral_DefaultsSaveFailed", string.IsNullOrWhiteSpace(error)
                        ? Tr.T("Core_LocalSettingsSaveUnavailable")
                        : error);
                }
            }
            catch (SpiralGeometryCapacityException)
            {
                SpiralDefaultsStatus = Tr.T("Spiral_GenerationCapacity");
            }
            catch (ArgumentException)
            {
                SpiralDefaultsStatus = Tr.T("Spiral_InvalidGeometry");
            }
            // Raised after success and after either handled failure, since the status setter does
            // not notify.
            RaisePropertyChanged(nameof(SpiralDefaultsStatus));
        }

        /// <summary>
        /// Called by the shared property page; the apply result is discarded here.
        /// </summary>
        public override void ApplyPendingChanges()
        {
            ApplyPreparedDraft();
        }
        /// <summary>
        /// Runs one prepared edit through PreparedPropertyPageEdit.Apply and maps each outcome to
        /// Applied or Rejected; also used as the embedded body's apply. Cancellation is rejected
        /// silently, while mapping, projection, argument and invalid-operation failures are
        /// recorded as diagnostics and shown as warnings, invalid-operation as a stale-state
        /// message.
        /// </summary>
        private PreparedBodyApplyResult ApplyPreparedDraft()
        {
            if (_Applying || Spiral is null)
                return PreparedBodyApplyResult.Rejected;
            try
            {
                if (!TryPrepareSpiral(out var edit, out var errorKey))
                {
                    Messages.Warning(Tr.T(errorKey));
                    return PreparedBodyApplyResult.Rejected;
                }
                PreparedPropertyPageEdit.Apply(new[] { edit! });
                return PreparedBodyApplyResult.Applied;
            }
            catch (OperationCanceledException)
            {
                return PreparedBodyApplyResult.Rejected;
            }
            catch (Core.Auxiliary.SurfaceMappingException diagnostic)
            {
                TELVIBEX.Resources.Localization.OperatorErrorText.RecordDiagnostic(diagnostic.ToString());
                Messages.Warning(TELVIBEX.Resources.Localization.OperatorErrorText.ForDisplay(diagnostic.Message));
            }
            catch (CylinderProjectionValidationException invalidParameters)
            {
                TELVIBEX.Resources.Localization.OperatorErrorText.RecordDiagnostic(invalidParameters.ToString());
                Messages.Warning(invalidParameters.UserMessage);
            }
            catch (ArgumentException diagnostic)
            {
                TELVIBEX.Resources.Localization.OperatorErrorText.RecordDiagnostic(diagnostic.ToString());
                Messages.Warning(Tr.T("Spiral_InvalidGeometry"));
            }
            catch (InvalidOperationException diagnostic)
            {
                TELVIBEX.Resources.Localization.OperatorErrorText.RecordDiagnostic(diagnostic.ToString());
                Messages.Warning(Tr.T("PropertyApplyAll_Stale"));
            }
            return PreparedBodyApplyResult.Rejected;
        }

        // 0：外→内；1：内→外
        public bool IsDirOuterToInner => DraftDirection == Spiral.MachiningDir.OuterToInner;
        public bool IsDirInnerToOuter => DraftDirection == Spiral.MachiningDir.InnerToOuter;

        /// <summary>
        /// Direction from the draft, else from the spiral; OuterToInner is only the fallback when
        /// no spiral is loaded.
        /// </summary>
        public Spiral.MachiningDir DraftDirection
            => ReadOption(SpiralDataField.Direction, Spiral.MachiningDir.OuterToInner);

        /// <summary>
        /// Toggles the drafted direction through SingleStartIndex: from OuterToInner it writes 0,
        /// which selects InnerToOuter, and from any other direction it writes 1, which selects
        /// OuterToInner.
        /// </summary>
        private void _CycleDirection()
        {
            if (Spiral == null) return;
            SingleStartIndex = !IsDirOuterToInner ? 1 : 0;
        }

        public string DirectionLabel => IsDirOuterToInner ? Tr.T("Spiral_DirOuterToInner") : Tr.T("Spiral_DirInnerToOuter");
        public string DirectionTooltip => IsDirOuterToInner ? Tr.T("Spiral_DirOuterToInnerTip") : Tr.T("Spiral_DirInnerToOuterTip");
        public string LengthUnitLabel => DisplayUnit == Workspace.RulerUnits.inch ? Tr.T("Common_Inch") : Tr.T("Common_Millimeter");
        /// <summary>
        /// Uses the pinned draft unit first, then the workspace ruler unit, then millimetres when
        /// there is no workspace.
        /// </summary>
        private Workspace.RulerUnits DisplayUnit => _DraftUnit ?? _TargetWorkspace?.RulerUnit ?? Workspace.RulerUnits.mm;
        /// <summary>
        /// Inch mode divides by 25.4, so 25.4 mm shows as 1; millimetre mode passes values through.
        /// </summary>
        private double _ToDisplay(double mm) => DisplayUnit == Workspace.RulerUnits.inch ? mm / 25.4 : mm;
        private double _FromDisplay(double v) => DisplayUnit == Workspace.RulerUnits.inch ? v * 25.4 : v;
        /// <summary>
        /// Every draft change bumps the revision and pins the display unit if it is not pinned yet.
        /// </summary>
        private void MarkDraftChanged()
        {
            _DraftRevision++;
            _DraftUnit ??= _TargetWorkspace?.RulerUnit;
        }

        /// <summary>
        /// Draft value first, else the spiral's stored value; T must match the stored type or the
        /// unboxing cast throws.
        /// </summary>
        private T ReadOption<T>(SpiralDataField field, T fallback = default!)
        {
            if (_Options.TryGetValue(field, out var value))
                return (T)value;
            return Spiral is null ? fallback : (T)Spiral.ReadPreparedSpiralData(field);
        }

        /// <summary>
        /// Ignored while rendering, with no spiral, or when the value is unchanged. Writing the
        /// spiral's own stored value removes the draft entry instead of storing it, and the change
        /// is raised under the field's name.
        /// </summary>
        private void WriteOption<T>(SpiralDataField field, T value)
        {
            if (_Rendering || Spiral is null || Equals(ReadOption(field, default(T)!), value))
                return;
            MarkDraftChanged();
            if (Equals(Spiral.ReadPreparedSpiralData(field), value))
                _Options.Remove(field);
            else
                _Options[field] = value!;
            RaisePropertyChanged(field.ToString());
        }

        public bool CounterClockwise
        {
            get => ReadOption(SpiralDataField.CounterClockwise, false);
            set => WriteOption(SpiralDataField.CounterClockwise, value);
        }

        public bool FixedPitch
        {
            get => ReadOption(SpiralDataField.FixedPitch, false);
            set => WriteOption(SpiralDataField.FixedPitch, value);
        }

        public bool DoubleSpiral
        {
            get => ReadOption(SpiralDataField.DoubleSpiral, false);
            set
            {
                WriteOption(SpiralDataField.DoubleSpiral, value);
                // IsSingleSpiral is derived from DoubleSpiral and needs its own notification.
                RaisePropertyChanged(nameof(IsSingleSpiral));
            }
        }

        public bool IsSingleSpiral => !DoubleSpiral;

        public bool OuterCircle
        {
            get => ReadOption(SpiralDataField.OuterCircle, false);
            set => WriteOption(SpiralDataField.OuterCircle, value);
        }
        public bool InnerCircle
        {
            get => ReadOption(SpiralDataField.InnerCircle, false);
            set => WriteOption(SpiralDataField.InnerCircle, value);
        }
        public bool EqualRadius
        {
            get => ReadOption(SpiralDataField.EqualRadius, false);
            set
            {
                // The early return skips relinking when the value is unchanged or a binding
                // refresh sets it.
                if (_Rendering || value == EqualRadius)
                    return;
                WriteOption(SpiralDataField.EqualRadius, value);
                // Turning it on copies the X box text into the Y box and links them with X as
                // source; turning it off drops the link, but boxes already marked raw stay raw.
                if (value && RadiusXInput is not null)
                    MirrorRadiusDraft(RadiusXInput, RadiusYInput);
                else _LinkedRadiusSource = null;
            }
        }
        /// <summary>
        /// Stored as Spiral.DoubleStartMode; only indices 0 to 3 are accepted and anything else is
        /// ignored.
        /// </summary>
        public int DoubleStartIndex
        {
            get => (int)ReadOption(SpiralDataField.DoubleStart, Spiral.DoubleStartMode.OuterInner);
            set { if (value >= 0 && value <= 3) WriteOption(SpiralDataField.DoubleStart, (Spiral.DoubleStartMode)value); }
        }

        /// <summary>
        /// The getter gives 0 for InnerToOuter and 1 for any other direction; the setter maps 0 to
        /// InnerToOuter and 1 to OuterToInner and ignores other values.
        /// </summary>
        public int SingleStartIndex
        {
            get => !IsDirInnerToOuter ? 1 : 0;
            set
            {
                if (value is not (0 or 1)) return;
                WriteOption(SpiralDataField.Direction, value == 0 ? Spiral.MachiningDir.InnerToOuter : Spiral.MachiningDir.OuterToInner);
                _RaiseDirectionChanged();
            }
        }

        /// <summary>
        /// Negative indices are ignored.
        /// </summary>
        public int PenIndex
        {
            get => ReadOption(SpiralDataField.PenIndex, 0);
            set { if (value >= 0) WriteOption(SpiralDataField.PenIndex, value); }
        }

        public ICommand CyclePitchModeCommand { get; private set; }
        public ICommand CycleDirectionCommand { get; private set; }

        public Spiral.PitchMode DraftPitchMode
            => ReadOption(SpiralDataField.Mode, Spiral.PitchMode.Uniform);
        public bool IsModeUniform => DraftPitchMode == Spiral.PitchMode.Uniform;
        public bool IsModeTightOutside => DraftPitchMode == Spiral.PitchMode.TightOutside;
        public bool IsModeLooseOutside => DraftPitchMode == Spiral.PitchMode.LooseOutside;
        public string PitchModeLabel => Tr.T(_PitchModes[_CurrentModeIndex].NameKey);
        public string PitchModeTooltip => Tr.T(_PitchModes[_CurrentModeIndex].TooltipKey);

        /// <summary>
        /// Position of the drafted mode in _PitchModes, or 0 if it is not listed, so labels fall
        /// back to the first entry.
        /// </summary>
        private int _CurrentModeIndex
        {
            get
            {
                var mode = DraftPitchMode;
                for (var i = 0; i < _PitchModes.Length; i++)
                    if (_PitchModes[i].Mode == mode) return i;
                return 0;
            }
        }

        /// <summary>
        /// Advances to the next mode and wraps, e.g. from LooseOutside at index 2 to (2 + 1) % 3 =
        /// 0, Uniform.
        /// </summary>
        private void _CyclePitchMode()
        {
            if (Spiral == null) return;
            var next = (_CurrentModeIndex + 1) % _PitchModes.Length;
            WriteOption(SpiralDataField.Mode, _PitchModes[next].Mode);
            _RaisePitchModeChanged();
        }

        private void _RaisePitchModeChanged()
        {
            RaisePropertyChanged(nameof(DraftPitchMode));
            RaisePropertyChanged(nameof(IsModeUniform));
            RaisePropertyChanged(nameof(IsModeTightOutside));
            RaisePropertyChanged(nameof(IsModeLooseOutside));
            RaisePropertyChanged(nameof(PitchModeLabel));
            RaisePropertyChanged(nameof(PitchModeTooltip));
        }

        private void _RaiseDirectionChanged()
        {
            RaisePropertyChanged(nameof(DraftDirection));
            RaisePropertyChanged(nameof(SingleStartIndex));
            RaisePropertyChanged(nameof(IsDirOuterToInner));
            RaisePropertyChanged(nameof(IsDirInnerToOuter));
            RaisePropertyChanged(nameof(DirectionLabel));
            RaisePropertyChanged(nameof(DirectionTooltip));
        }

        /// <summary>
        /// Rebuilds the pen list from the current core document's pens; with none available it
        /// offers indices 0 to 7 with transparent brushes.
        /// </summary>
        private void _PopulatePenItems()
        {
            var list = new List<PenItem>();
            var pens = CoreContext.Current?.Document?.Pens?.Pens;
            if (pens is not null && pens.Count > 0)
            {
                foreach (var p in pens)
                {
                    // Unpacks the packed ARGB value from the high byte down, e.g. 0xFF00FF00 gives
                    // alpha 255, red 0, green 255, blue 0; each brush is frozen so it cannot
                    // change afterward.
                    var c = p.ColorArgb;
                    var brush = new SolidColorBrush(Color.FromArgb(
                        (byte)((c >> 24) & 0xFF), (byte)((c >> 16) & 0xFF), (byte)((c >> 8) & 0xFF), (byte)(c & 0xFF)));
                    brush.Freeze();
                    list.Add(new PenItem { Index = p.Index, DisplayBrush = brush });
                }
            }
            else
            {
                for (int i = 0; i < 8; i++) list.Add(new PenItem { Index = i, DisplayBrush = Brushes.Transparent });
            }

            // The spiral's stored pen is appended when missing so the picker can still show it.
            if (Spiral is not null && list.All(p => p.Index != Spiral.PenIndex))
                list.Add(new PenItem { Index = Spiral.PenIndex, DisplayBrush = Brushes.Transparent });
            PenItems = list;
            RaisePropertyChanged(nameof(PenItems));
        }

        /// <summary>
        /// Draft value in millimetres or as a count, else the spiral's stored value converted to
        /// double, or 0 with no spiral.
        /// </summary>
        private double ReadNumber(SpiralDataField field)
        {
            if (_Numbers.TryGetValue(field, out var value))
                return value;
            return Spiral is null ? 0 : Convert.ToDouble(Spiral.ReadPreparedSpiralData(field));
        }

        /// <summary>
        /// Ignored while rendering, with no spiral or when unchanged; unlike WriteOption, an entry
        /// equal to the stored value stays in the draft.
        /// </summary>
        private void WriteNumber(SpiralDataField field, double value)
        {
            if (_Rendering || Spiral is null || ReadNumber(field).Equals(value))
                return;
            MarkDraftChanged();
            _Numbers[field] = value;
            // Raised inside Render so the binding's read-back does not write the value again.
            Render(() => RaisePropertyChanged(field + "Display"));
            // With EqualRadius on, the other radius takes the same millimetre value, e.g. RadiusX
            // set to 10 also sets RadiusY to 10.
            if (EqualRadius && field is SpiralDataField.RadiusX or SpiralDataField.RadiusY)
            {
                var other = field == SpiralDataField.RadiusX ? SpiralDataField.RadiusY : SpiralDataField.RadiusX;
                _Numbers[other] = value;
                Render(() => RaisePropertyChanged(other + "Display"));
            }
        }

        /// <summary>
        /// Lengths are shown in the display unit and stored in millimetres; the two loop counts
        /// below are not converted.
        /// </summary>
        public double RadiusXDisplay { get => _ToDisplay(ReadNumber(SpiralDataField.RadiusX)); set => WriteNumber(SpiralDataField.RadiusX, _FromDisplay(value)); }
        public double RadiusYDisplay { get => _ToDisplay(ReadNumber(SpiralDataField.RadiusY)); set => WriteNumber(SpiralDataField.RadiusY, _FromDisplay(value)); }
        public double MinRadiusDisplay { get => _ToDisplay(ReadNumber(SpiralDataField.MinRadius)); set => WriteNumber(SpiralDataField.MinRadius, _FromDisplay(value)); }
        public double MinPitchDisplay { get => _ToDisplay(ReadNumber(SpiralDataField.MinPitch)); set => WriteNumber(SpiralDataField.MinPitch, _FromDisplay(value)); }
        public double MaxPitchDisplay { get => _ToDisplay(ReadNumber(SpiralDataField.MaxPitch)); set => WriteNumber(SpiralDataField.MaxPitch, _FromDisplay(value)); }
        public double PitchIncrementDisplay { get => _ToDisplay(ReadNumber(SpiralDataField.PitchIncrement)); set => WriteNumber(SpiralDataField.PitchIncrement, _FromDisplay(value)); }
        public double OuterLoopsDisplay { get => ReadNumber(SpiralDataField.OuterLoops); set => WriteNumber(SpiralDataField.OuterLoops, value); }
        public double InnerLoopsDisplay { get => ReadNumber(SpiralDataField.InnerLoops); set => WriteNumber(SpiralDataField.InnerLoops, value); }

        /// <summary>
        /// Center in millimetres: drafted value first, then the curve draft center, then the body
        /// position when the body's shape is this spiral, else 0.
        /// </summary>
        private double ReadCenterMm(bool x)
        {
            if (x && _CenterX.HasValue) return _CenterX.Value;
            if (!x && _CenterY.HasValue) return _CenterY.Value;
            var group = EmbeddedBody?.CurveTransformGroup;
            if (group is not null && group.TryReadCurveDraftCenter(out var cx, out var cy))
                return x ? cx : cy;
            if (Spiral?.Body is null || !ReferenceEquals(Spiral.Body.Shape, Spiral)) return 0;
            return x ? Spiral.Body.Position.X : Spiral.Body.Position.Y;
        }

        /// <summary>
        /// Compares in display units, since value comes from the bound display property, then
        /// stores millimetres.
        /// </summary>
        private void WriteCenter(bool x, double value)
        {
            if (_Rendering || Spiral is null || _ToDisplay(ReadCenterMm(x)).Equals(value)) return;
            MarkDraftChanged();
            if (x) _CenterX = _FromDisplay(value); else _CenterY = _FromDisplay(value);
            Render(() => RaisePropertyChanged(x ? nameof(WorldCenterX) : nameof(WorldCenterY)));
        }
        public double WorldCenterX { get => _ToDisplay(ReadCenterMm(true)); set => WriteCenter(true, value); }
        public double WorldCenterY { get => _ToDisplay(ReadCenterMm(false)); set => WriteCenter(false, value); }

        /// <summary>
        /// Saves and restores the previous flag, so nested Render calls keep it set until the
        /// outermost one finishes, even if update throws.
        /// </summary>
        private void Render(Action update)
        {
            var render = _Rendering;
            _Rendering = true;
            try { update(); }
            finally { _Rendering = render; }
        }

        /// <summary>
        /// Links other to source and marks it raw so capture parses the source text for both; the
        /// text copy runs under Render so NumberTextChanged does not count it as a user edit.
        /// </summary>
        private void MirrorRadiusDraft(ValueEditBox source, ValueEditBox? other)
        {
            if (other is null) return;
            _LinkedRadiusSource = source;
            _RawChanges.Add(other);
            if (other.Text != source.Text)
                Render(() => other.Text = source.Text);
        }

        /// <summary>
        /// Typing in any number box marks it raw; with EqualRadius on, typing in one radius box
        /// makes it the source and mirrors its text into the other.
        /// </summary>
        private void NumberTextChanged(object sender, TextChangedEventArgs e)
        {
            if (_Rendering || sender is not ValueEditBox input || Spiral is null)
                return;
            MarkDraftChanged();
            _RawChanges.Add(input);
            if (!EqualRadius) return;
            if (ReferenceEquals(input, RadiusXInput)) MirrorRadiusDraft(input, RadiusYInput);
            if (ReferenceEquals(input, RadiusYInput)) MirrorRadiusDraft(input, RadiusXInput);
        }

        /// <summary>
        /// Fixed list of number boxes with their draft field and bound property, center boxes
        /// having no field; capture, reset, refresh and the TextChanged wiring all iterate it in
        /// this order.
        /// </summary>
        private IEnumerable<(ValueEditBox? Input, SpiralDataField? Field, string Property)> NumberInputs()
        {
            yield return (CenterXInput, null, nameof(WorldCenterX));
            yield return (CenterYInput, null, nameof(WorldCenterY));
            yield return (RadiusXInput, SpiralDataField.RadiusX, nameof(RadiusXDisplay));
            yield return (RadiusYInput, SpiralDataField.RadiusY, nameof(RadiusYDisplay));
            yield return (MinRadiusInput, SpiralDataField.MinRadius, nameof(MinRadiusDisplay));
            yield return (MinPitchInput, SpiralDataField.MinPitch, nameof(MinPitchDisplay));
            yield return (MaxPitchInput, SpiralDataField.MaxPitch, nameof(MaxPitchDisplay));
            yield return (PitchIncrementInput, SpiralDataField.PitchIncrement, nameof(PitchIncrementDisplay));
            yield return (OuterLoopsInput, SpiralDataField.OuterLoops, nameof(OuterLoopsDisplay));
            yield return (InnerLoopsInput, SpiralDataField.InnerLoops, nameof(InnerLoopsDisplay));
        }

        /// <summary>
        /// Left empty: drafted values reach the model only through the prepared edit path, not on
        /// binding source updates.
        /// </summary>
        protected override void OnSourceUpdated(object sender, DataTransferEventArgs e) { }

        /// <summary>
        /// Order matters here: the workspace is resolved before the curve draft is enabled with it,
        /// InitializeComponent runs under Render so initial bindings write nothing into the draft,
        /// and TextChanged is hooked only after the boxes exist.
        /// </summary>
        public override void Initialize(Common.BaseObject instance)
        {
            CyclePitchModeCommand = new RelayCommand(_CyclePitchMode);
            CycleDirectionCommand = new RelayCommand(_CycleDirection);
            Spiral = instance as Spiral;

            if (Spiral != null)
            {
                Spiral.PropertyChanged += _Spiral_PropertyChanged;
                if (Spiral.Body != null)
                    Spiral.Body.PropertyChanged += _Body_PropertyChanged;
            }
            if (InteractiveContext.Current is { } iContext)
                iContext.PropertyChanged += _Context_PropertyChanged;
            _UpdateWorkspaceSubscription();

            _PopulatePenItems();
            Render(InitializeComponent);
            AddHandler(Keyboard.KeyDownEvent, new KeyEventHandler(OnSpiralKeyDown), true);
            if (Spiral?.Body != null)
            {
                EmbeddedBody.Initialize(Spiral.Body);
                EmbeddedBody.CurveTransformGroup.EnableCurveDraft(Spiral.Body, Spiral, _TargetWorkspace);
                // The embedded body's own apply goes through this panel's draft as well.
                EmbeddedBody.PreparedApply = ApplyPreparedDraft;
            }
            Render(_RaiseAllPropertiesChanged);
            foreach (var (input, _, _) in NumberInputs())
                input!.TextChanged += NumberTextChanged;
            // A sibling BodyPropertyPanel is removed; the embedded body panel edits this spiral's
            // body.
            RemoveSiblingPanelOfType<BodyPropertyPanel>();
        }

        /// <summary>
        /// The revision bump first makes any outstanding prepared edit fail its IsCurrent check,
        /// then the handlers hooked in Initialize are removed and the draft is cleared.
        /// </summary>
        public override void Cleanup()
        {
            _DraftRevision++;
            RemoveHandler(Keyboard.KeyDownEvent, new KeyEventHandler(OnSpiralKeyDown));
            foreach (var (input, _, _) in NumberInputs())
                if (input is not null) input.TextChanged -= NumberTextChanged;
            EmbeddedBody?.Cleanup();
            if (Spiral != null)
            {
                Spiral.PropertyChanged -= _Spiral_PropertyChanged;
                if (Spiral.Body != null)
                    Spiral.Body.PropertyChanged -= _Body_PropertyChanged;
            }
            Spiral = null;

            if (InteractiveContext.Current is { } iContext)
                iContext.PropertyChanged -= _Context_PropertyChanged;
            if (_TargetWorkspace is not null) _TargetWorkspace.PropertyChanged -= _Workspace_PropertyChanged;
            _TargetWorkspace = null;
            _Options.Clear();
            _Numbers.Clear();
            _RawChanges.Clear();
            _LinkedRadiusSource = null;
            _CenterX = _CenterY = null;
            _DraftUnit = null;
        }

        /// <summary>
        /// Model changes during an apply are ignored; otherwise all bindings are refreshed under
        /// Render.
        /// </summary>
        private void _Spiral_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (!_Applying)
                Render(_RaiseAllPropertiesChanged);
        }

        private void _Body_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only position, rotation and shape changes of the body affect the shown values.
            if (!_Applying && e.PropertyName is nameof(Body.Position) or nameof(Body.Rotation) or nameof(Body.Shape))
                Render(_RaiseAllPropertiesChanged);
        }

        /// <summary>
        /// A workspace switch moves the ruler unit subscription, rebuilds the pen list and
        /// refreshes the display.
        /// </summary>
        private void _Context_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(InteractiveContext.Workspace))
            {
                _UpdateWorkspaceSubscription();
                _PopulatePenItems();
                Render(_RaiseAllPropertiesChanged);
            }
        }

        private void _Workspace_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Workspace.RulerUnit))
                Render(_RaiseAllPropertiesChanged);
        }

        /// <summary>
        /// Detaches from the old workspace before attaching to the new one, so at most one
        /// workspace is listened to.
        /// </summary>
        private void _UpdateWorkspaceSubscription(Workspace? newWorkspace = null)
        {
            if (_TargetWorkspace is not null) _TargetWorkspace.PropertyChanged -= _Workspace_PropertyChanged;
            _TargetWorkspace = newWorkspace ?? InteractiveContext.Current?.Workspace;
            if (_TargetWorkspace is not null) _TargetWorkspace.PropertyChanged += _Workspace_PropertyChanged;
        }

        /// <summary>
        /// Refreshes every bound property except number boxes with raw text, whose typed text would
        /// otherwise be replaced by the stored value.
        /// </summary>
        private void _RaiseAllPropertiesChanged()
        {
            RaisePropertyChanged(nameof(LengthUnitLabel));
            foreach (var (input, _, property) in NumberInputs())
                if (input is not null && !_RawChanges.Contains(input))
                    RaisePropertyChanged(property);
            foreach (var name in new[]
                     {
                         nameof(CounterClockwise), nameof(EqualRadius), nameof(FixedPitch), nameof(DoubleSpiral),
                         nameof(IsSingleSpiral), nameof(OuterCircle), nameof(InnerCircle), nameof(DoubleStartIndex), nameof(PenIndex)
                     })
                RaisePropertyChanged(name);
            _RaisePitchModeChanged();
            _RaiseDirectionChanged();
        }

    }
}
