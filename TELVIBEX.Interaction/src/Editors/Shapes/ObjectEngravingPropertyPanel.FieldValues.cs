/*
 * Keeps the numeric engraving process values and the outline/fill flags for one or more engravable
 * shapes, and tracks which of them the user has changed. Initialize gathers the targets and their
 * engraving configs, loads effective values into both _Values and _Baseline, maps each field to
 * its input box and subscribes to model, pen, layer, access and laser events. User edits arrive
 * through the property setters or bubbled TextChanged events and end in RefreshDraftState. Outside
 * changes go through RefreshUneditedValues, which reloads only fields without a draft. Cleanup
 * must run before the next Initialize, because the dictionaries it clears are filled with Add.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction.Panels;
using TELVIBEX.Presentation;

namespace TELVIBEX.Interaction.Editors.Shapes
{
    public partial class ObjectEngravingPropertyPanel : PropertyPanel, IPropertyTopologyDraftPage
    {
        /// <summary>
        /// Numeric properties read _Values, giving 0 for an absent field, and write through Set,
        /// which skips unchanged values.
        /// </summary>
        public double PulseWidth { get => Read(ObjectProcessField.PulseWidth); set => Set(ObjectProcessField.PulseWidth, value, nameof(PulseWidth)); }
        public double Passes { get => Read(ObjectProcessField.Passes); set => Set(ObjectProcessField.Passes, value, nameof(Passes)); }
        public double CarvingsPasses { get => Read(ObjectProcessField.CarvingsPasses); set => Set(ObjectProcessField.CarvingsPasses, value, nameof(CarvingsPasses)); }
        public double PointTime { get => Read(ObjectProcessField.PointTime); set => Set(ObjectProcessField.PointTime, value, nameof(PointTime)); }
        /// <summary>
        /// A null flag is the mixed state, as SharedFlag returns when sources disagree; each setter
        /// ignores repeats and then refreshes the derived draft properties.
        /// </summary>
        public bool? Outline { get => _Outline; set { if (_Outline == value) return; _Outline = value; RaisePropertyChanged(nameof(Outline)); RefreshDraftState(); } }
        public bool? Fill { get => _Fill; set { if (_Fill == value) return; _Fill = value; RaisePropertyChanged(nameof(Fill)); RefreshDraftState(); } }
        public bool? FillFirst { get => _FillFirst; set { if (_FillFirst == value) return; _FillFirst = value; RaisePropertyChanged(nameof(FillFirst)); RefreshDraftState(); } }
        /// <summary>
        /// HasError is derived from Error, so the setter raises it too; it has no notification of
        /// its own.
        /// </summary>
        public string Error { get => _Error; private set { _Error = value; RaisePropertyChanged(nameof(Error)); RaisePropertyChanged(nameof(HasError)); } }
        public bool HasError => !string.IsNullOrEmpty(Error);
        /// <summary>
        /// Editing needs a source, and each target's config must be the instance the model finds by
        /// its Guid and be used by exactly one engravable entity, so a config shared with another
        /// entity blocks editing; an empty target list passes the All check.
        /// </summary>
        public bool CanEditGeometry => _Source != null && _Targets.All(shape => shape is IEngravable source && _Owner?.FindInstance(source.Engraving.Guid) == source.Engraving && _Owner.FindInstances<Entity>().OfType<IEngravable>().Count(user => ReferenceEquals(user.Engraving, source.Engraving)) == 1) && UserAccessRuntime.HasPermission(UserPermission.ShapeEdit);
        public bool CanEditProcess => CanEditGeometry && UserAccessRuntime.HasPermission(UserPermission.ObjectProcess);
        public bool CanApply => !_Applying && !_InstallingGeneralPreset && _PresetFileOperation == null && CanEditGeometry && IsDirty;
        /// <summary>
        /// Dirty when a pending reset-to-pen would clear a source that overrides any of the seven
        /// numeric fields, when a flag differs from its initial value, when any input holds a
        /// draft, or when a 2.5D or ordered-stage draft exists.
        /// </summary>
        public bool IsDirty => _Source != null && ((_ResetToPen && _TargetSources.Values.Any(source => (source.ObjectProcessOverrides & (ObjectProcessField.Speed | ObjectProcessField.Power | ObjectProcessField.Frequency | ObjectProcessField.PulseWidth | ObjectProcessField.Passes | ObjectProcessField.CarvingsPasses | ObjectProcessField.PointTime)) != 0)) || Outline != _InitialOutline || Fill != _InitialFill || FillFirst != _InitialFillFirst || _Inputs.Any(pair => FieldHasDraft(pair.Key, pair.Value)) || Has25DDraft || HasOrderedDraft);

        private double Read(ObjectProcessField field) => _Values.TryGetValue(field, out var value) ? value : 0;
        private void Set(ObjectProcessField field, double value, string name)
        {
            // double.Equals treats NaN as equal to NaN, so a repeated NaN raises no change, unlike
            // ==.
            if (_Values.TryGetValue(field, out var previous) && previous.Equals(value)) return;
            _Values[field] = value;
            RaisePropertyChanged(name);
            RefreshDraftState();
        }

        /// <summary>
        /// Clears preset and draft state and changes _EditLifetime, as Cleanup also does, before
        /// the new selection is read.
        /// </summary>
        public override void Initialize(BaseObject instance)
        {
            _EditLifetime++;
            _ExplicitGeneralDraft = 0;
            _PresetFileOperation = null;
            _InstallingGeneralPreset = false;
            _RememberPreset25DDraft = null;
            _Shape = instance as Shape;
            _Body = _Shape?.Body;
            _Owner = _Body?.Model;
            _Source = (_Shape as IEngravable)?.Engraving;
            _Context = InteractiveContext.Current;
            // The primary shape comes first, then the extra targets; shapes without an engraving
            // config, including a null _Shape, are filtered out, and Distinct removes duplicates.
            _Targets = new Shape[] { _Shape }
                .Concat(_AdditionalTargets)
                .Where(shape => shape is IEngravable engravable && engravable.Engraving != null)
                .Distinct()
                .ToArray();
            // Add throws on a key that is already present, so this depends on Cleanup having
            // emptied _TargetSources.
            foreach (var shape in _Targets) _TargetSources.Add(shape, ((IEngravable)shape).Engraving);
            ReadProgramMetadata();
            LoadAllValues();
            InitializeComponent();
            // The input boxes exist only after InitializeComponent, so the field-to-input map is
            // built here; Add again requires a cleared map.
            _Inputs.Add(ObjectProcessField.Speed, SpeedInput);
            _Inputs.Add(ObjectProcessField.Power, PowerInput);
            _Inputs.Add(ObjectProcessField.Frequency, FrequencyInput);
            _Inputs.Add(ObjectProcessField.PulseWidth, PulseWidthInput);
            _Inputs.Add(ObjectProcessField.Passes, PassesInput);
            _Inputs.Add(ObjectProcessField.CarvingsPasses, CarvingsInput);
            _Inputs.Add(ObjectProcessField.PointTime, PointTimeInput);
            // _Loading stops RefreshDraftState while the boxes are filled with their baseline
            // text.
            _Loading = true;
            try { ResetInputPresentation(); } finally { _Loading = false; }
            Initialize25D();
            InitializeOrderedStages();
            // One handler on the panel receives TextChanged as it bubbles up from every text box
            // inside it.
            AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler(InputTextChanged));
            RefreshObservers();
            // Each subscription here is undone in Cleanup; a handler left attached would keep
            // calling a cleared panel.
            if (_Owner?.Pens != null) _Owner.Pens.PropertyChanged += PensChanged;
            Layer.InteractivityChanged += LayerChanged;
            UserAccessRuntime.Changed += AccessChanged;
            LaserDeviceState.Changed += LaserChanged;
            RefreshDraftState();
        }

        public override void Cleanup()
        {
            CleanupOrderedStages();
            Cleanup25D();
            _EditLifetime++;
            _ExplicitGeneralDraft = 0;
            _PresetFileOperation = null;
            _InstallingGeneralPreset = false;
            _RememberPreset25DDraft = null;
            // Detaching every observed object before clearing the set stops late SourceChanged
            // calls.
            foreach (var source in _Observed) source.PropertyChanged -= SourceChanged;
            _Observed.Clear();
            _TargetSources.Clear();
            _Targets = Array.Empty<Shape>();
            _AdditionalTargets = Array.Empty<Shape>();
            if (_Owner?.Pens != null) _Owner.Pens.PropertyChanged -= PensChanged;
            Layer.InteractivityChanged -= LayerChanged;
            UserAccessRuntime.Changed -= AccessChanged;
            LaserDeviceState.Changed -= LaserChanged;
            // A new delegate with the same target and method compares equal, so RemoveHandler
            // detaches the one added in Initialize.
            RemoveHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler(InputTextChanged));
            _Inputs.Clear(); _Shape = null; _Body = null; _Owner = null; _Source = null; _Context = null;
        }
        protected override void OnSourceUpdated(object sender, DataTransferEventArgs e) { }

        private void InputTextChanged(object sender, TextChangedEventArgs e) { Observe25DInput(e.OriginalSource); ObserveStageRepeatIntent(e.OriginalSource); RefreshDraftState(); }
        private void AccessChanged(object sender, EventArgs e) => OnUiThread(RefreshDraftState);
        private void LaserChanged() => OnUiThread(RefreshUneditedValues);
        private void LayerChanged(Layer layer) => OnUiThread(RefreshDraftState);
        /// <summary>
        /// Runs the action at once on the UI thread, or queues it there; the queued call checks
        /// _Source again because Cleanup may run before it executes.
        /// </summary>
        private void OnUiThread(Action action)
        {
            if (_Source == null) return;
            if (Dispatcher.CheckAccess()) action();
            else Dispatcher.BeginInvoke(new Action(() => { if (_Source != null) action(); }));
        }
        private void SourceChanged(object sender, PropertyChangedEventArgs e)
        {
            // Ignores changes made during Apply, changes from objects no longer observed, and
            // changes that are not process changes.
            if (!_Applying && _Observed.Contains(sender as INotifyPropertyChanged) && ObjectProcessPanelRefresh.IsProcessChange(sender, e)) OnUiThread(RefreshUneditedValues);
        }
        /// <summary>
        /// Builds the set of bodies, related shapes, their engraving configs and pens that should
        /// be observed, then subscribes or unsubscribes only the difference, so repeated calls
        /// never attach twice.
        /// </summary>
        private void RefreshObservers()
        {
            var observed = new HashSet<INotifyPropertyChanged>();
            foreach (var shape in _Targets)
            {
                if (shape.Body != null) observed.Add(shape.Body);
                foreach (var related in ObjectProcessSelectionValues.Shapes(shape))
                {
                    observed.Add(related);
                    if (related is IEngravable engravable && engravable.Engraving != null) observed.Add(engravable.Engraving);
                }
            }
            if (_Owner?.Pens?.Pens != null)
                foreach (var pen in _Owner.Pens.Pens)
                    if (pen != null) observed.Add(pen);
            // ToArray copies the difference first, because _Observed is modified inside the loop.
            foreach (var removed in _Observed.Except(observed).ToArray()) { removed.PropertyChanged -= SourceChanged; _Observed.Remove(removed); }
            foreach (var added in observed.Except(_Observed)) { added.PropertyChanged += SourceChanged; _Observed.Add(added); }
        }
        private void PensChanged(object sender, PropertyChangedEventArgs e) => OnUiThread(() => { RefreshObservers(); RefreshUneditedValues(); });
        /// <summary>
        /// Outside stage mode, joins the parameters read for every target; inherited asks for
        /// values without the shape's own overrides, and RefreshUneditedValues passes _ResetToPen
        /// here.
        /// </summary>
        private ObjectProcessParameters[] Effective(bool inherited = false)
            => StageMode ? StageEffective(inherited) : _Targets.SelectMany(target => ObjectProcessSelectionValues.Read(PropertyTopologyHandoff.AcknowledgementTarget(target), _Owner, LaserDeviceState.CurrentType, inherited)).ToArray();
        /// <summary>
        /// Take(2) is enough to tell one value from several: {true, true} gives true, {true, false}
        /// gives null, and no sources gives null.
        /// </summary>
        private bool? SharedFlag(Func<EngravingConfig, bool> read)
        {
            var values = _TargetSources.Values.Select(read).Distinct().Take(2).ToArray();
            return values.Length == 1 ? values[0] : null;
        }
        private void SetBaseline(ObjectProcessField field, ObjectProcessParameters[] values)
        {
            var distinct = values.Select(value => ValueOf(value, field)).Distinct().Take(2).ToArray();
            // With no values, Passes becomes 1 and any other field FirstOrDefault's 0; with {100,
            // 200}, the field holds 100 and is marked mixed.
            _Values[field] = _Baseline[field] = distinct.Length == 0 && field == ObjectProcessField.Passes ? 1 : distinct.FirstOrDefault();
            if (distinct.Length > 1) _Mixed.Add(field); else _Mixed.Remove(field);
        }
        /// <summary>
        /// Maps a single field to its parameter; a combined flag value or an unknown field throws.
        /// </summary>
        private static double ValueOf(ObjectProcessParameters values, ObjectProcessField field) => field switch
        {
            ObjectProcessField.Speed => values.Speed,
            ObjectProcessField.Power => values.PowerPercent,
            ObjectProcessField.Frequency => values.FrequencyKhz,
            ObjectProcessField.PulseWidth => values.PulseWidthUs,
            ObjectProcessField.Passes => values.Passes,
            ObjectProcessField.CarvingsPasses => values.CarvingsPasses,
            ObjectProcessField.PointTime => values.PointTimeMs,
            _ => throw new ArgumentOutOfRangeException(nameof(field))
        };
        /// <summary>
        /// Full reload: drops reset-to-pen and explicit drafts, rebaselines every general field and
        /// flag, and clears Error. RefreshDraftState is called after the finally block because
        /// _Loading blocks it inside.
        /// </summary>
        private void LoadAllValues()
        {
            if (_Source == null) return;
            _Loading = true;
            try
            {
                _ResetToPen = false;
                _ExplicitGeneralDraft = 0;
                var values = Effective();
                foreach (var field in GeneralFields)
                {
                    SetStageBaseline(field, values);
                }
                _Outline = _InitialOutline = SharedStageFlag(value => value.Outline, source => source.IsOutlineEnabled);
                _Fill = _InitialFill = SharedStageFlag(value => value.Fill, source => source.IsFillEnabled);
                _FillFirst = _InitialFillFirst = SharedStageFlag(value => value.FillFirst, source => source.FillBeforeOutline);
                RaiseAllValues(); ResetInputPresentation(); Error = null;
            }
            finally { _Loading = false; }
            RefreshDraftState();
        }
        /// <summary>
        /// Partial reload after an outside change. It does nothing while loading, applying or while
        /// the handoff defers the body, and stops early when the ordered programs handle the
        /// refresh. Example: with Power typed as 50 over a baseline of 40, a Speed change elsewhere
        /// reloads Speed but leaves the typed 50.
        /// </summary>
        private void RefreshUneditedValues()
        {
            if (_Source == null || _Loading || _Applying || PropertyTopologyHandoff.IsDeferring(_Body)) return;
            if (RefreshOrderedPrograms()) return;
            Refresh25DValues();
            _Loading = true;
            try
            {
                var effective = Effective(_ResetToPen);
                // The unedited list is taken before any rebaselining, because FieldHasDraft
                // compares against _Baseline, which SetStageBaseline changes.
                var unedited = _Inputs.Where(pair => !FieldHasDraft(pair.Key, pair.Value)).Select(pair => pair.Key).ToArray();
                foreach (var field in _Inputs.Keys)
                {
                    if (unedited.Contains(field)) SetStageBaseline(field, effective);
                }
                // A flag is reloaded only while it still equals its initial value, so a flag the
                // user toggled is kept.
                if (_Outline == _InitialOutline) _Outline = _InitialOutline = SharedStageFlag(value => value.Outline, source => source.IsOutlineEnabled);
                if (_Fill == _InitialFill) _Fill = _InitialFill = SharedStageFlag(value => value.Fill, source => source.IsFillEnabled);
                if (_FillFirst == _InitialFillFirst) _FillFirst = _InitialFillFirst = SharedStageFlag(value => value.FillFirst, source => source.FillBeforeOutline);
                RaiseAllValues();
                // Only unedited inputs are repainted, so text the user typed is not overwritten.
                foreach (var field in unedited) PresentField(field, _Inputs[field]);
                RefreshObservers();
            }
            finally { _Loading = false; }
            RefreshDraftState();
        }
        private void RaiseAllValues()
        {
            foreach (var name in new[] { nameof(Speed), nameof(Power), nameof(Frequency), nameof(PulseWidth), nameof(Passes), nameof(CarvingsPasses), nameof(PointTime), nameof(Outline), nameof(Fill), nameof(FillFirst) }) RaisePropertyChanged(name);
        }
        private void ResetInputPresentation()
        {
            foreach (var pair in _Inputs) PresentField(pair.Key, pair.Value);
        }
        /// <summary>
        /// A mixed field shows only the mixed state and keeps the text the box already has;
        /// otherwise the value is written with Precision fixed decimals, so 12.5 at precision 2
        /// becomes "12.50", and a negative Precision uses plain "F".
        /// </summary>
        private void PresentField(ObjectProcessField field, ValueEditBox input)
        {
            input.IsMixed = false; input.SetCurrentValue(ValueEditBox.ValueProperty, Read(field));
            if (_Mixed.Contains(field)) { input.IsMixed = true; return; }
            input.Text = input.Value.ToString("F" + (input.Precision >= 0 ? input.Precision.ToString(CultureInfo.InvariantCulture) : ""), CultureInfo.InvariantCulture);
            input.EvaluationError = false;
        }
        /// <summary>
        /// A field is a draft when it is flagged in _ExplicitGeneralDraft, when a mixed box has
        /// non-blank text, or when the typed text does not resolve to the baseline. With a baseline
        /// of 12.5 at precision 2: "12.50" matches at once, "12.5" parses to 12.5 and is not a
        /// draft, "13" is a draft, and text that cannot be parsed counts as a draft.
        /// </summary>
        private bool FieldHasDraft(ObjectProcessField field, ValueEditBox input)
        {
            if (!_Baseline.TryGetValue(field, out var baseline)) return false;
            if ((_ExplicitGeneralDraft & field) != 0) return true;
            if (_Mixed.Contains(field)) return !string.IsNullOrWhiteSpace(input.Text);
            var text = input.Value.ToString("F" + (input.Precision >= 0 ? input.Precision.ToString(CultureInfo.InvariantCulture) : ""), CultureInfo.InvariantCulture);
            if (input.Value.Equals(baseline) && string.Equals(input.Text, text, StringComparison.Ordinal)) return false;
            return !input.TryGetPendingValue(out var pending) || !pending.Equals(baseline);
        }
        /// <summary>
        /// The can- and dirty-properties are computed on read and have no notifications of their
        /// own, so every one is raised here; nothing is raised while loading.
        /// </summary>
        private void RefreshDraftState()
        {
            if (_Loading) return;
            RaisePropertyChanged(nameof(IsDirty)); RaisePropertyChanged(nameof(CanApply)); RaisePropertyChanged(nameof(CanEditGeometry)); RaisePropertyChanged(nameof(CanEditProcess));
            RaisePropertyChanged(nameof(CanLoadGeneralPreset)); RaisePropertyChanged(nameof(CanSaveGeneralPreset));
            RaisePropertyChanged(nameof(CanChangeStage)); RaisePropertyChanged(nameof(CanSelectStage));
        }
        /// <summary>
        /// Confirms the panel still belongs to the current context, document and workspace, that
        /// the body is still in the model, and that every shape and config still resolves by Guid
        /// to the same instance it holds.
        /// </summary>
        private bool HasCurrentTarget() => _Source != null && ReferenceEquals(_Context, InteractiveContext.Current)
            && ReferenceEquals(_Context.Document, _Owner) && ReferenceEquals(_Context.WorkspaceController, WorkspaceController)
            && ReferenceEquals(_Body.Model, _Owner) && _Owner.ContainsEntity(_Body)
            && ReferenceEquals(PropertyTopologyHandoff.AcknowledgementTarget(_Shape).Body, _Body)
            && ReferenceEquals((_Shape as IEngravable)?.Engraving, _Source)
            && ReferenceEquals(_Owner.FindInstance(_Shape.Guid), PropertyTopologyHandoff.AcknowledgementTarget(_Shape))
            && ReferenceEquals(_Owner.FindInstance(_Source.Guid), _Source)
            && _TargetSources.All(pair => ReferenceEquals(_Owner.FindInstance(pair.Key.Guid), pair.Key) && ReferenceEquals(_Owner.FindInstance(pair.Value.Guid), pair.Value));

        /// <summary>
        /// Prepares values for the primary shape through the overload that takes a shape.
        /// </summary>
        internal bool TryPrepare(out ObjectEngravingValues values)
            => TryPrepare(_Shape, out values);
    }
}
