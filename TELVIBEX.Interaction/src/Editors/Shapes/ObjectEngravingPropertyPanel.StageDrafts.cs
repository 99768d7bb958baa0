/*
 * Captures and replays the per-stage draft state of the engraving property panel. StageDraft.Read
 * snapshots the panel's number inputs, dirty and explicit field flags, reset flag and outline,
 * fill and fill-first choices. Restore writes such a snapshot back into the panel, and TryApply
 * turns it into a new ObjectEngravingStage. ProgramDraftState holds the program-wide count, index,
 * per-stage drafts and seeds, and Matches checks whether the panel still holds exactly that state.
 */
using System.Windows;
using System.Windows.Controls;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Interaction.Panels;
using TELVIBEX.Resources;

namespace TELVIBEX.Interaction.Editors.Shapes;

public partial class ObjectEngravingPropertyPanel : PropertyPanel, IPropertyTopologyDraftPage
{
    /// <summary>
    /// Outline, Fill and First are nullable, so each has its own dirty flag; a value is written
    /// back or applied only when its flag is set.
    /// </summary>
    private sealed record StageDraft(
        Dictionary<ObjectProcessField, StageNumber> Numbers,
        ObjectProcessField DirtyFields,
        ObjectProcessField Explicit,
        bool Reset,
        bool? Outline,
        bool? Fill,
        bool? First,
        bool OutlineDirty,
        bool FillDirty,
        bool FirstDirty)
    {
        /// <summary>
        /// A draft counts as dirty if any field, toggle or the reset flag was touched.
        /// </summary>
        internal bool IsDirty => Reset || DirtyFields != ObjectProcessField.None
            || OutlineDirty || FillDirty || FirstDirty;

        internal static StageDraft Read(ObjectEngravingPropertyPanel page)
        {
            var numbers = StageFields.ToDictionary(field => field, field => StageNumber.Read(page._Inputs[field]));
            // Repeat also counts as dirty outside stage mode when a legacy repeat was authored,
            // even if its input shows no draft.
            var dirty = StageFields.Where(field => page.FieldHasDraft(field, page._Inputs[field])
                || field == ObjectProcessField.Repeat && !page.StageMode && page._LegacyRepeatAuthored)
                .Aggregate(ObjectProcessField.None, (all, field) => all | field);
            // Passes is masked out here and kept from the page in Restore, so stage drafts never
            // carry it.
            var overrides = page._ExplicitGeneralDraft & ~ObjectProcessField.Passes;
            var reset = page._ResetToPen;
            var outline = page._Outline;
            var fill = page._Fill;
            var first = page._FillFirst;
            return new StageDraft(
                numbers,
                dirty,
                overrides,
                reset,
                outline,
                fill,
                first,
                page._Outline != page._InitialOutline,
                page._Fill != page._InitialFill,
                page._FillFirst != page._InitialFillFirst);
        }

        /// <summary>
        /// Gives the copy its own dictionary so later edits to one draft's Numbers do not reach the
        /// other.
        /// </summary>
        internal StageDraft Copy() => this with { Numbers = new Dictionary<ObjectProcessField, StageNumber>(Numbers) };

        /// <summary>
        /// Compares members one by one because record equality would compare the Numbers
        /// dictionaries by reference, not by content.
        /// </summary>
        internal bool Same(StageDraft? other) => other is not null && DirtyFields == other.DirtyFields && Explicit == other.Explicit
            && Reset == other.Reset && Outline == other.Outline && Fill == other.Fill && First == other.First
            && OutlineDirty == other.OutlineDirty && FillDirty == other.FillDirty && FirstDirty == other.FirstDirty
            && Numbers.Count == other.Numbers.Count && Numbers.All(pair => other.Numbers.TryGetValue(pair.Key, out var value)
                && value == pair.Value);

        internal void Restore(ObjectEngravingPropertyPanel page)
        {
            page._ResetToPen = Reset;
            // Keeps the page's own Passes bit and marks every explicit or dirty field as
            // explicitly set.
            page._ExplicitGeneralDraft = (page._ExplicitGeneralDraft & ObjectProcessField.Passes) | Explicit | DirtyFields;
            foreach (var pair in Numbers)
            {
                // Untouched fields whose input holds no raw text are skipped, so the page keeps
                // their current values.
                if ((DirtyFields & pair.Key) != ObjectProcessField.None || pair.Value.HasRawText)
                {
                    page._Values[pair.Key] = pair.Value.Value;
                    pair.Value.Restore(page._Inputs[pair.Key]);
                }
            }
            if (OutlineDirty) page._Outline = Outline;
            if (FillDirty) page._Fill = Fill;
            if (FirstDirty) page._FillFirst = First;
        }

        /// <summary>
        /// Narrows the draft to the given fields, marking all of them dirty and dropping reset and
        /// toggle changes; toggle values stay but are no longer applied.
        /// </summary>
        internal StageDraft KeepRawFields(ObjectProcessField fields) => this with
        {
            Numbers = Numbers.Where(pair => (fields & pair.Key) != ObjectProcessField.None).ToDictionary(pair => pair.Key, pair => pair.Value),
            DirtyFields = fields,
            Explicit = Explicit & fields,
            Reset = false,
            OutlineDirty = false,
            FillDirty = false,
            FirstDirty = false
        };

        /// <summary>
        /// Applies dirty numbers and toggles to a copy of the stage. An invalid Repeat fails the
        /// whole apply and leaves result as the original stage. Other invalid fields are returned
        /// in deferred.
        /// </summary>
        internal bool TryApply(ObjectEngravingStage stage, Func<ObjectEngravingStage, bool> isUsed,
            out ObjectEngravingStage result, out ObjectProcessField deferred)
        {
            result = stage;
            deferred = ObjectProcessField.None;
            var parameters = stage.Parameters;
            var repeat = stage.RepeatCount;
            if (Reset)
            {
                // Reset first clears every stage override bit, and the dirty fields below set
                // their bits again.
                parameters = parameters with { Overrides = parameters.Overrides & ~ObjectProcessField.AllStage };
            }

            foreach (var pair in Numbers)
            {
                if ((DirtyFields & pair.Key) == ObjectProcessField.None) continue;
                if (!pair.Value.TryValue(out var value) || !ValidValue(pair.Key, value))
                {
                    if (pair.Key == ObjectProcessField.Repeat) return false;
                    deferred |= pair.Key;
                    continue;
                }
                if (pair.Key == ObjectProcessField.Repeat) repeat = (int)value;
                else
                {
                    var updated = SetValue(parameters, pair.Key, value);
                    // Each applied field is recorded as an override on the parameters.
                    parameters = updated with { Overrides = parameters.Overrides | pair.Key };
                }
            }
            if (OutlineDirty && Outline.HasValue) parameters = parameters with { Outline = Outline.Value };
            if (FillDirty && Fill.HasValue) parameters = parameters with { Fill = Fill.Value };
            if (FirstDirty && First.HasValue) parameters = parameters with { FillFirst = First.Value };

            result = new ObjectEngravingStage(stage.StageId, parameters, repeat);
            // With deferred fields the apply still succeeds when isUsed reports the new stage as
            // unused, e.g. an invalid field on an unused stage returns true.
            return deferred == ObjectProcessField.None || !isUsed(result);
        }
    }

    private sealed record ProgramDraftState(int? Count, int Index, bool CountEdited, bool LegacyRepeatAuthored,
        int? ExplicitSeedRepeat, Dictionary<int, StageDraft> Drafts, Dictionary<EngravingConfig, ObjectEngravingProgram> Seeds)
    {
        internal bool Matches(ObjectEngravingPropertyPanel page)
        {
            // Saves the visible stage first so its current inputs are in the compared drafts; this
            // call changes the page.
            page.SaveVisibleStage();
            return Count == page._StageCount && Index == page._StageIndex && CountEdited == page._StageCountEdited
                && LegacyRepeatAuthored == page._LegacyRepeatAuthored && ExplicitSeedRepeat == page._ExplicitSeedRepeat
                && Drafts.Count == page._StageDrafts.Count && Drafts.All(pair => page._StageDrafts.TryGetValue(pair.Key, out var value)
                    && pair.Value.Same(value))
                && Seeds.Count == page._StageSeeds.Count && Seeds.All(pair => page._StageSeeds.TryGetValue(pair.Key, out var value)
                    && pair.Value.Equals(value));
        }
    }

    private sealed partial record SavedProgramDraft(EngravingConfig[] Sources, ObjectEngravingProgram[] Before, ProgramDraftState State);
}
