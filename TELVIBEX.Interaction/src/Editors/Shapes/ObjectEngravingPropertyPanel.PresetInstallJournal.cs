/*
 * Journals a preset install on the engraving property page so it can be undone, and reapplies a
 * saved editor draft. The journal wraps each page flag, and each general field's backing value,
 * input value, text, mixed flag and error flag, in a slot that snapshots its value at
 * construction. Every write goes through Change, which checks before and after that the page, the
 * caller's condition and the baseline still hold. Observe marks any slot whose value moved without
 * the journal as external, and Rollback restores only the slots the journal wrote that are still
 * not external. EditorRefreshDraft.Restore reapplies a draft only when the owner, context,
 * sources, effective list and initial flags all match.
 */
using System.Numerics;
using System.Windows;
using TELVIBEX.Common.Evaluator;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Presentation;
using TELVIBEX.Resources;
using WpfPoint = System.Windows.Point;

namespace TELVIBEX.Interaction.Editors.Shapes;

/// <summary>
/// 结平面 / 雕刻属性页：启用包形边框、包形填充及独立的画平面次序控制。
/// </summary>
public partial class ObjectEngravingPropertyPanel : TELVIBEX.Interaction.Panels.PropertyPanel, TELVIBEX.Interaction.Panels.IPropertyTopologyDraftPage
{
    sealed class PresetInstallJournal
    {
        readonly ObjectEngravingPropertyPanel _page;
        /// <summary>
        /// _samePage says whether the page still shows the same target and _current is the caller's
        /// own condition; Current checks both after each observation.
        /// </summary>
        readonly Func<bool> _samePage, _current;
        readonly List<PresetSlot> _slots = [];
        readonly Dictionary<ObjectProcessField, InputSlots> _inputs = [];
        /// <summary>
        /// These are copies of the page's baseline and mixed set taken at construction. Any later
        /// difference from the live sets makes the journal conflicted.
        /// </summary>
        readonly Dictionary<ObjectProcessField, double> _baseline;
        readonly HashSet<ObjectProcessField> _mixed;
        /// <summary>
        /// Once set, this is never cleared, so every later Set, SetInput and Notify returns false.
        /// </summary>
        bool _conflicted;
        internal readonly PresetSlot<bool> Reset, Passes25D;
        internal readonly PresetSlot<ObjectProcessField> Explicit;
        internal readonly PresetSlot<bool?> Outline, Fill, First;

        internal PresetInstallJournal(ObjectEngravingPropertyPanel page, Func<bool> samePage, Func<bool> current)
        {
            _page = page; _samePage = samePage; _current = current;
            _baseline = new Dictionary<ObjectProcessField, double>(page._Baseline);
            _mixed = new HashSet<ObjectProcessField>(page._Mixed);
            Reset = Add(() => page._ResetToPen, value => page._ResetToPen = value);
            Passes25D = Add(() => page._25DPassesEdited, value => page._25DPassesEdited = value);
            Explicit = Add(() => page._ExplicitGeneralDraft, value => page._ExplicitGeneralDraft = value);
            Outline = Add(() => page._Outline, value => page._Outline = value);
            Fill = Add(() => page._Fill, value => page._Fill = value);
            First = Add(() => page._FillFirst, value => page._FillFirst = value);
            // Each general field gets five slots: backing (read through page.Read, written to
            // _Values), box value, text, mixed flag and evaluation error.
            foreach (ObjectProcessField field in GeneralFields)
            {
                ValueEditBox input = page._Inputs[field];
                _inputs.Add(field, new(Add(() => page.Read(field), value => page._Values[field] = value),
                    Add(() => input.Value, input.SetCurrentValuePreservingText), Add(() => input.Text, text => input.Text = text),
                    Add(() => input.IsMixed, value => input.IsMixed = value), Add(() => input.EvaluationError, value => input.EvaluationError = value)));
            }
        }

        PresetSlot<T> Add<T>(Func<T> read, Action<T> write)
        {
            PresetSlot<T> slot = new(read, write);
            _slots.Add(slot);
            return slot;
        }

        void Observe()
        {
            if (!_samePage()) return;
            // A slot whose live value differs from the last value the journal wrote or accepted
            // counts as an outside change and conflicts the journal.
            foreach (PresetSlot slot in _slots) if (slot.Observe()) _conflicted = true;
            foreach (InputSlots input in _inputs.Values)
            {
                // Text, error and mixed describe one displayed state, so an outside change to any
                // of them keeps rollback off all three. Value and backing are paired the same way.
                if (input.Text.External || input.Error.External || input.Mixed.External) { input.Text.Protect(); input.Error.Protect(); input.Mixed.Protect(); }
                if (input.Value.External || input.Backing.External) { input.Value.Protect(); input.Backing.Protect(); }
            }
            InputSlots pass = _inputs[ObjectProcessField.Passes];
            // An outside edit of the Passes field also leaves the 2.5D passes-edited flag
            // unrestored.
            if (pass.Text.External || pass.Value.External || pass.Backing.External) Passes25D.Protect();
            if (_baseline.Count != _page._Baseline.Count || !_baseline.All(pair =>
                _page._Baseline.TryGetValue(pair.Key, out double value) && value.Equals(pair.Value)) ||
                !_mixed.SetEquals(_page._Mixed))
                _conflicted = true;
        }

        internal bool Current() { Observe(); return _samePage() && _current() && !_conflicted; }

        /// <summary>
        /// Writes nothing if the journal is already not current. Observe runs in finally, so even a
        /// throwing write has its effects recorded before the exception propagates.
        /// </summary>
        bool Change(Action write)
        {
            if (!Current()) return false;
            try { write(); }
            finally { Observe(); }
            return Current();
        }

        internal bool Set<T>(PresetSlot<T> slot, T value) =>
            Change(() => slot.Assign(value));

        internal bool SetBacking(ObjectProcessField field, double value) =>
            Set(_inputs[field].Backing, value);

        /// <summary>
        /// Runs in order and stops at the first false: clear mixed, set value, set text, clear
        /// error. The text is round-trip invariant, so 0.1 becomes "0.1" under any UI culture.
        /// </summary>
        internal bool SetInput(ObjectProcessField field, double value)
        {
            InputSlots input = _inputs[field];
            if (!Set(input.Mixed, false) || !Set(input.Value, value)) return false;
            string text = value.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
            if (!Change(() => AssignText(input, text))) return false;
            return Set(input.Error, false);
        }

        internal bool Notify(string name) => Change(() => _page.RaisePropertyChanged(name));

        /// <summary>
        /// Plain text is never flagged here. Text starting with "=" is flagged when the evaluator
        /// returns no value or a NaN or infinite one.
        /// </summary>
        static bool TextError(string text)
        {
            if (!text.StartsWith("=")) return false;
            double? value = Evaluator.EvaluateExpression(text[1..], out _);
            return !value.HasValue || !double.IsFinite(value.Value);
        }

        static void AssignText(InputSlots input, string text)
        {
            // When the text really changes, the error flag it implies is recorded as expected. If
            // the text write then updates EvaluationError to that flag, Observe will not treat it
            // as an outside change.
            if (input.Text.Read() != text) input.Error.Expect(TextError(text));
            input.Text.Assign(text);
        }

        internal void Rollback()
        {
            Exception failure = null;
            // A step is skipped once the page has changed. Observing before the restore protects
            // outside edits; observing after treats side effects on other slots as outside changes
            // that later steps leave alone. Only the first exception is kept, and later steps
            // still run.
            void Step(Action restore)
            {
                if (!_samePage()) return;
                Observe();
                try { restore(); }
                catch (Exception ex) { failure ??= ex; }
                finally { Observe(); }
            }

            // Page flags are restored first, then backing values, then each input's display state.
            foreach (PresetSlot slot in new PresetSlot[] { Explicit, Reset, Passes25D, Outline, Fill, First })
                Step(slot.RestoreOwned);
            foreach (InputSlots input in _inputs.Values) Step(() => Restore(input.Backing));
            foreach (InputSlots input in _inputs.Values)
            {
                Step(() =>
                {
                    if (!input.Mixed.NeedsRestore) return;
                    // Returning to the mixed state expects an empty text and no error, so the box
                    // clearing them is not counted as an outside change.
                    if (input.Mixed.Before) { input.Text.Expect(""); input.Error.Expect(false); }
                    input.Mixed.Assign(input.Mixed.Before);
                });
                Step(() => Restore(input.Value));
                // The old text goes back through AssignText, so the error flag it implies is
                // expected as well.
                Step(() => { if (input.Text.NeedsRestore) AssignText(input, input.Text.Before); });
                Step(() => Restore(input.Error));
            }
            // Change notifications are raised only for fields whose text, value and backing were
            // all left to the journal.
            foreach (KeyValuePair<ObjectProcessField, InputSlots> pair in _inputs)
            {
                InputSlots input = pair.Value;
                if (!input.Text.External && !input.Value.External && !input.Backing.External)
                    Step(() => _page.RaisePropertyChanged(pair.Key.ToString()));
            }
            if (!Outline.External) Step(() => _page.RaisePropertyChanged(nameof(Outline)));
            if (!Fill.External) Step(() => _page.RaisePropertyChanged(nameof(Fill)));
            if (!First.External) Step(() => _page.RaisePropertyChanged("FillFirst"));
            // Thrown only after every step has run, wrapping the first failure.
            if (failure != null) throw new InvalidOperationException("General draft restoration failed.", failure);
        }

        /// <summary>
        /// Does nothing if the journal never wrote the slot, the slot was changed from outside, or
        /// it already holds Before.
        /// </summary>
        internal static void Restore<T>(PresetSlot<T> slot) { if (slot.NeedsRestore) slot.Assign(slot.Before); }
        sealed record InputSlots(PresetSlot<double> Backing, PresetSlot<double> Value, PresetSlot<string> Text,
            PresetSlot<bool> Mixed, PresetSlot<bool> Error);
    }

    /// <summary>
    /// External is shared with the journal, which sets it through Protect and clears nothing. Once
    /// set, RestoreOwned never touches the slot.
    /// </summary>
    abstract class PresetSlot
    {
        internal bool External;
        internal abstract bool Observe();
        internal abstract void RestoreOwned();
    }

    sealed class PresetSlot<T> : PresetSlot
    {
        readonly Func<T> _read;
        readonly Action<T> _write;
        /// <summary>
        /// Holds the last value the journal wrote, expected or accepted. Observe compares the live
        /// value against it.
        /// </summary>
        T _expected;
        /// <summary>
        /// Becomes true on the first Expect or Assign, so untouched slots are never restored.
        /// </summary>
        bool _owned;
        internal readonly T Before;

        internal PresetSlot(Func<T> read, Action<T> write)
        {
            _read = read; _write = write; Before = _expected = read();
        }

        internal T Read() => _read();
        /// <summary>
        /// For example, a box the journal set from 2 to 5 needs restoring while it reads 5, but not
        /// once it reads 2 again.
        /// </summary>
        internal bool NeedsRestore => _owned && !External && !EqualityComparer<T>.Default.Equals(Read(), Before);
        internal void Expect(T value) { _expected = value; _owned = true; }
        internal void Assign(T value) { Expect(value); _write(value); }
        /// <summary>
        /// Adopts the live value without conflicting the journal, so Observe stays quiet until the
        /// next outside change.
        /// </summary>
        internal void Protect() { External = true; _expected = Read(); }

        internal override bool Observe()
        {
            T value = Read();
            if (EqualityComparer<T>.Default.Equals(value, _expected)) return false;
            // The new value becomes the reference, so one outside change is reported only once.
            _expected = value; External = true; return true;
        }

        internal override void RestoreOwned() { if (NeedsRestore) Assign(Before); }
    }

    internal sealed partial class EditorRefreshDraft
    {
        /// <summary>仅当源对象仍为待编图元、同模型且批量清单未变时应用。</summary>
        internal void Restore(ObjectEngravingPropertyPanel page)
        {
            // While initialization is deferred, the page is initialized only if its shape is one
            // of the draft's sources in the same context and model.
            if (page.IsInitializationDeferred)
            {
                Shape shape = page.Instance as Shape;
                if (shape == null || !_sources.ContainsKey(shape) || !ReferenceEquals(InteractiveContext.Current, _context) ||
                    !ReferenceEquals(shape.Body?.Model, _owner) || !page.EnsureInitialized())
                    return;
            }

            // The draft is not applied to a page with no current target or one using ordered edit.
            if (!page.HasCurrentTarget() || page.UsesOrderedEdit)
            {
                return;
            }

            // Owner and context must be the same objects, and each source must map to the same
            // object. The effective list must also match element by element.
            if (!ReferenceEquals(page._Owner, _owner) || !ReferenceEquals(page._Context, _context) ||
                page._TargetSources.Count != _sources.Count || _sources.Any(pair =>
                    !page._TargetSources.TryGetValue(pair.Key, out var current) || !ReferenceEquals(current, pair.Value)) ||
                !_effective.SequenceEqual(page.Effective(false)))
                return;
            // If the initial outline, fill or fill-first state has moved since the draft was
            // taken, it is stale and ignored.
            if (page._InitialOutline != _outline || page._InitialFill != _fill || page._InitialFillFirst != _first)
                return;

            // _Loading stays set for every restore and notification and is cleared in finally,
            // even if one throws.
            page._Loading = true;
            try
            {
                _general.Restore(page);
                page._LegacyRepeatAuthored = _legacyRepeatAuthored;
                if (_passesEdited)
                {
                    page._Values[ObjectProcessField.Passes] = _passes.Value;
                    _passes.Restore(page.PassesInput);
                    // This only adds the explicit flag and never clears one the page already set.
                    page._ExplicitGeneralDraft |= _explicitPasses;
                }
                page.RaiseAllValues();
            }
            finally { page._Loading = false; }
            // Runs after _Loading is cleared, so the refresh sees the page as loaded.
            page.RefreshDraftState();
        }
    }
}
