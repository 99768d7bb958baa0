/*
 * Turns object-level edits of an engraving configuration into prepared edit parts and checks them
 * before they are applied. Fill, material, delay, 2.5D and engraving-parameter edits each become a
 * PreparedObjectEditPart, mostly a PreparedConfiguration that carries a field-to-value write map;
 * ApplyObjectEngravingBatch hands a list of these to ObjectEditTransaction.
 * ValidateObjectEditComposition installs the pending writes into draft copies of each affected
 * config. It then compares execution scopes read with and without those drafts, to reject pass
 * combinations whose product exceeds int range. The fill helpers compare proposed values with a
 * live snapshot and reject fills that remain enabled on text other than single-line SHX.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Shapes.Primitives;
using TELVIBEX.Core.Topology;

namespace TELVIBEX.Core.Shapes
{
    public partial class EngravingConfig : Shape
    {
        /// <summary>
        /// Lazily yields each 3D cylinder-model target whose selection includes geometry changed by
        /// a non-no-op part. Candidates are the selection shapes of every Body in the first part's
        /// owner, plus the changed shapes themselves, deduplicated by reference.
        /// </summary>
        private static IEnumerable<(Shape Target, EngravingConfig Config)>
            CylinderTargetsForGeometryChanges(IReadOnlyList<PreparedObjectEditPart> parts)
        {
            // Reference equality matches shapes by identity, so two distinct shapes never merge
            // through an Equals override.
            var changed = new HashSet<Shape>(
                parts
                    .Where(static part => !part.IsNoOp)
                    .SelectMany(static part => part.ChangedGeometryShapes),
                ReferenceEqualityComparer.Instance);
            // Bailing out here also ensures that parts holds at least one element before parts[0]
            // is read below.
            if (changed.Count == 0)
                yield break;
            IEnumerable<Shape> targets = parts[0].Owner.OfType<Body>()
                .SelectMany(static body =>
                    ObjectProcessSelectionValues.Shapes(body.Shape))
                .Concat(changed)
                .Distinct<Shape>(ReferenceEqualityComparer.Instance);
            foreach (var target in targets)
            {
                if (target is not IEngravable { Engraving: EngravingConfig config }
                    || !config.Enable3D
                    || config.Model3D is not CylinderModel)
                    continue;
                // A target counts when any shape in its own selection is one of the changed
                // shapes.
                if (ObjectProcessSelectionValues.Shapes(target)
                    .Any(changed.Contains))
                    yield return (target, config);
            }
        }

        /// <summary>
        /// Starts the recursive search with a fresh visited set.
        /// </summary>
        internal static bool ContainsUnsupportedTextFillTarget(Shape shape) =>
            ContainsUnsupportedTextFillTarget(shape, []);

        private static bool ContainsUnsupportedTextFillTarget(
            Shape shape,
            HashSet<Shape> visited)
        {
            // The visited set stops cycles and repeat visits, because a shape seen before returns
            // false. CodeBase shapes and their contents are never reported.
            if (shape == null || !visited.Add(shape) || shape is CodeBase)
                return false;
            // Any Text whose font is not SingleLine_SHX counts as an unsupported fill target.
            if (shape is Text { FontType: not TextFontType.SingleLine_SHX })
                return true;
            if (shape is Group2D group)
            {
                // When the group reports a selected child, only that child is searched and the
                // other children are ignored.
                if (group.TryGetSelectedChild(out _, out var selected)
                    && selected?.Shape is Shape selectedChild)
                {
                    return ContainsUnsupportedTextFillTarget(
                        selectedChild, visited);
                }
                // Null Children yields null, and the comparison with true turns that into false.
                return group.Children?.Any(entry =>
                    entry?.Shape is Shape child
                    && ContainsUnsupportedTextFillTarget(child, visited))
                    == true;
            }
            if (shape is MatrixArrayShape matrix
                && matrix.SourceShape is Shape source)
                return ContainsUnsupportedTextFillTarget(
                    source, visited);
            // Array shapes are judged by their source shape. Any other shape type returns false.
            return shape is RingArrayShape ring
                && ring.SourceShape is Shape circularSource
                && ContainsUnsupportedTextFillTarget(
                    circularSource, visited);
        }

        /// <summary>
        /// Accepts the edit when there are no values, when nothing differs from the live snapshot,
        /// or when every differing field only disables a slot, sets a style to None or switches
        /// slots. Otherwise it rejects only when some slot remains enabled with a style other than
        /// None and the shape contains unsupported text.
        /// </summary>
        internal bool SupportsObjectFillChange(
            Shape shape,
            IReadOnlyDictionary<ObjectEditField, object> values)
        {
            if (values.Count == 0)
                return true;
            var liveValues = CaptureObjectFillValues();
            // A key missing from the snapshot counts as changed. Static Equals compares the boxed
            // values by value.
            var changed = values.Where(pair =>
                !liveValues.TryGetValue(pair.Key, out var current)
                || !Equals(current, pair.Value)).ToArray();
            if (changed.Length == 0)
                return true;
            // The casts assume each value has its field's type, so a non-bool value for an enabled
            // field throws InvalidCastException. Example: {Slot2Enabled: false} when the live
            // value is true counts only as a disable, so the method returns true.
            if (changed.All(pair => pair.Key switch
            {
                ObjectEditField.IsFillEnabled
                    or ObjectEditField.Slot2Enabled
                    or ObjectEditField.Slot3Enabled =>
                        !(bool)pair.Value,
                ObjectEditField.Style
                    or ObjectEditField.Slot2Style
                    or ObjectEditField.Slot3Style =>
                        (HatchStyle)pair.Value == HatchStyle.None,
                ObjectEditField.ActiveFillSlot
                    or ObjectEditField.DisplayFillSlot => true,
                _ => false
            }))
                return true;
            // The helpers read the proposed value first, then the snapshot, and fall back to the
            // property when neither holds the key with the expected type.
            bool Value(ObjectEditField key, bool current) =>
                values.TryGetValue(key, out var proposed)
                && proposed is bool proposedEnabled ? proposedEnabled
                : liveValues.TryGetValue(key, out var value)
                && value is bool enabled ? enabled : current;
            HatchStyle StyleValue(ObjectEditField key, HatchStyle current) =>
                values.TryGetValue(key, out var proposed)
                && proposed is HatchStyle proposedStyle ? proposedStyle
                : liveValues.TryGetValue(key, out var value)
                && value is HatchStyle style ? style : current;
            // A slot stays enabled only when both its merged enabled flag and its merged style
            // allow it. Example: IsFillEnabled true with Style None, and slots 2 and 3 off, gives
            // false, so the method accepts without checking the text.
            bool stillEnabled =
                (Value(ObjectEditField.IsFillEnabled, IsFillEnabled)
                    && StyleValue(ObjectEditField.Style, Style) != HatchStyle.None)
                || (Value(ObjectEditField.Slot2Enabled, Slot2Enabled)
                    && StyleValue(ObjectEditField.Slot2Style, Slot2Style)
                        != HatchStyle.None)
                || (Value(ObjectEditField.Slot3Enabled, Slot3Enabled)
                    && StyleValue(ObjectEditField.Slot3Style, Slot3Style)
                        != HatchStyle.None);
            return !stillEnabled || !ContainsUnsupportedTextFillTarget(shape);
        }

        /// <summary>
        /// Compares through reflection over FillSettingProperties. A null argument returns false.
        /// </summary>
        public bool HasSameFillSettings(EngravingConfig other) =>
            other != null && FillSettingProperties.All(property =>
                Equals(property.GetValue(this), property.GetValue(other)));

        /// <summary>
        /// Writes only the properties whose values differ and reports whether it wrote any. A null
        /// source throws before any property is changed.
        /// </summary>
        public bool CopyFillSettingsFrom(EngravingConfig source)
        {
            ArgumentNullException.ThrowIfNull(source);
            bool changed = false;
            foreach (var property in FillSettingProperties)
            {
                var value = property.GetValue(source);
                if (!Equals(property.GetValue(this), value))
                {
                    property.SetValue(this, value);
                    changed = true;
                }
            }
            return changed;
        }

        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, each slot needs both its enabled flag and a
        /// style other than None. IgnoreDataMember keeps this derived value out of data-contract
        /// serialization.
        /// </summary>
        [IgnoreDataMember]
        public bool HasEnabledFill =>
            IsFillEnabled && Style != HatchStyle.None ||
            Slot2Enabled && Slot2Style != HatchStyle.None ||
            Slot3Enabled && Slot3Style != HatchStyle.None;

        private static ObjectEditField[] MaterialFields =>
            MaterialFieldDefinitions.Value;

        /// <summary>
        /// Keys are the enum names, which PrepareMaterialEdit parses back into fields.
        /// </summary>
        internal Dictionary<string, object> CaptureMaterialValues() =>
            MaterialFields.ToDictionary(
                field => field.ToString(), ReadObjectEditField);

        /// <summary>
        /// Captures the material field values of a newly constructed draft config.
        /// </summary>
        internal static Dictionary<string, object> MaterialValueTypes() =>
            new EngravingConfig { _isObjectEditDraft = true }
                .CaptureMaterialValues();

        /// <summary>
        /// Throws ArgumentException for a name that does not parse or that is not a material field.
        /// Enum.TryParse also accepts numeric strings, so a name and its numeric form can map to
        /// the same field, and then writes.Add throws for the duplicate.
        /// </summary>
        internal PreparedObjectEditPart PrepareMaterialEdit(
            Model owner,
            Shape source,
            IReadOnlyDictionary<string, object> values)
        {
            var writes = new Dictionary<ObjectEditField, object>();
            foreach (var (name, value) in values)
            {
                if (!Enum.TryParse(name, out ObjectEditField field)
                    || !MaterialFields.Contains(field))
                    throw new ArgumentException(
                        "Invalid material object field: " + name);
                writes.Add(field, value);
            }
            return new PreparedConfiguration(
                owner, [source], this, writes,
                history: false, includeFill: false);
        }

        internal PreparedObjectEditPart PrepareObject25DEdit(
            Model owner, Shape source, Object25DValues values) =>
            new Prepared25D(owner, source, this, values, false);

        /// <summary>
        /// Prepares one engraving part per edit before applying anything. If a source has lost its
        /// engraving config, the method throws and applies none of the edits. It returns the
        /// transaction's result.
        /// </summary>
        public static bool ApplyObjectEngravingBatch(
            Model owner,
            IReadOnlyList<ObjectEngravingEdit> edits)
        {
            if (owner == null)
                throw new ArgumentNullException(nameof(owner));
            ArgumentNullException.ThrowIfNull(edits);
            var parts = new List<PreparedObjectEditPart>();
            foreach (var edit in edits)
            {
                var config = (edit.Source as IEngravable)?.Engraving
                    ?? throw new InvalidOperationException(
                        "The object no longer has its engraving configuration.");
                parts.Add(config.PrepareObjectEngravingEdit(
                    owner, edit.Source, edit.Values));
            }
            return ObjectEditTransaction.Apply(owner, parts);
        }

        /// <summary>
        /// The upper bounds are 65535/1000 and int.MaxValue/1000. The trailing IsFinite check
        /// matters where the switch alone would pass: JumpSpeed = +∞ satisfies value &gt; 0 but is
        /// rejected. NaN fails every arm except PolyDelay, and IsFinite catches it there.
        /// </summary>
        public static bool IsSupportedObjectDelayValue(
            ObjectProcessField field, double value) => field switch
        {
            ObjectProcessField.JumpDelay
            => value >= 0 && value <= 65.535,
            ObjectProcessField.StartDelay
                or ObjectProcessField.EndDelay
                or ObjectProcessField.HatchDelay
            => value >= 0 && value <= 2147483.647,
            ObjectProcessField.JumpSpeed => value > 0,
            ObjectProcessField.PolyDelay => double.IsFinite(value * 1000),
            _ => false
        } && double.IsFinite(value);

        /// <summary>
        /// The override flags are masked down to the six delay bits, so this edit cannot change
        /// process overrides stored in ObjectDelayOverrides.
        /// </summary>
        internal PreparedObjectEditPart PrepareObjectDelayEdit(
            Model owner,
            Shape source,
            ObjectEngravingValues values)
        {
            return new PreparedConfiguration(
                owner,
                [source],
                this,
                new Dictionary<ObjectEditField, object>
                {
                    [ObjectEditField.PolyDelay] = values.PolyDelay,
                    [ObjectEditField.StartDelay] = values.StartDelay,
                    [ObjectEditField.EndDelay] = values.EndDelay,
                    [ObjectEditField.HatchDelay] = values.HatchDelay,
                    [ObjectEditField.JumpSpeed] = values.JumpSpeed,
                    [ObjectEditField.JumpDelay] = values.JumpDelay,
                    [ObjectEditField.ObjectDelayOverrides] =
                        values.Overrides
                        & (ObjectProcessField.StartDelay
                            | ObjectProcessField.EndDelay
                            | ObjectProcessField.HatchDelay
                            | ObjectProcessField.JumpSpeed
                            | ObjectProcessField.JumpDelay
                            | ObjectProcessField.PolyDelay)
                },
                history: false,
                includeFill: false);
        }

        /// <summary>
        /// Checks only the fields that are overridden after the edit. A field is skipped when its
        /// value is unchanged and it was already overridden. Example: a PolyDelay that becomes
        /// newly overridden at the same value is still validated.
        /// </summary>
        private static void ValidateChangedDelayValues(
            ObjectEngravingValues before,
            ObjectEngravingValues after)
        {
            void Check(ObjectProcessField field, double oldValue, double value)
            {
                if ((after.Overrides & field) == 0
                    || (oldValue.Equals(value)
                        && (before.Overrides & field) != 0))
                    return;
                if (!IsSupportedObjectDelayValue(field, value))
                    throw new ArgumentOutOfRangeException(field.ToString());
            }
            Check(ObjectProcessField.PolyDelay, before.PolyDelay, after.PolyDelay);
            Check(ObjectProcessField.StartDelay, before.StartDelay, after.StartDelay);
            Check(ObjectProcessField.EndDelay, before.EndDelay, after.EndDelay);
            Check(ObjectProcessField.HatchDelay, before.HatchDelay, after.HatchDelay);
            Check(ObjectProcessField.JumpSpeed, before.JumpSpeed, after.JumpSpeed);
            Check(ObjectProcessField.JumpDelay, before.JumpDelay, after.JumpDelay);
        }

        /// <summary>
        /// Builds a detached draft with the 3D settings and every edit field copied, so pending
        /// writes can be installed without touching the live config.
        /// </summary>
        private EngravingConfig ProjectObjectEditScope()
        {
            var result = new EngravingConfig
            {
                _isObjectEditDraft = true,
                _Enable3D = _Enable3D,
                _Model3D = _Model3D
            };
            foreach (var (field, value) in CaptureObjectEditFields())
                result.InstallObjectEditField(field, value);
            return result;
        }

        /// <summary>
        /// Returns early when every configuration part and every 3D part is history or a no-op;
        /// part types other than these two are not examined. Otherwise it projects pending writes
        /// into drafts, then re-reads execution scopes for every changed body and throws when
        /// Passes × CarvingsPasses would exceed int.MaxValue.
        /// </summary>
        internal static void ValidateObjectEditComposition(
            Model owner,
            IReadOnlyList<PreparedObjectEditPart> parts)
        {
            var prepared = parts.OfType<PreparedConfiguration>().ToArray();
            var threeD = parts.OfType<PreparedThreeD>().ToArray();
            if (prepared.All(part => part.History || part.IsNoOp)
                && threeD.All(part => part.IsHistory || part.IsNoOp))
                return;
            var projections = new Dictionary<EngravingConfig, EngravingConfig>(
                ReferenceEqualityComparer.Instance);
            // Memoizes one projection per config by reference, so several parts editing the same
            // config accumulate their writes in a single draft.
            EngravingConfig Project(EngravingConfig config)
            {
                if (!projections.TryGetValue(config, out var projected))
                    projections.Add(config,
                        projected = config.ProjectObjectEditScope());
                return projected;
            }
            var changed = new HashSet<Shape>(ReferenceEqualityComparer.Instance);
            foreach (var part in prepared.Where(static part => !part.History))
            {
                var projected = Project(part.Config);
                foreach (var (field, value) in part.Writes)
                    projected.InstallObjectEditField(field, value);
                foreach (var source in part.Sources)
                {
                    // Scopes are read per body, so a source attached to a body is replaced by the
                    // body's shape.
                    var changedBody = source.Body?.Shape ?? source;
                    changed.Add(changedBody);
                }
            }
            foreach (var part in threeD.Where(static part => !part.IsHistory))
            {
                part.ProjectScope(Project(part.Configuration));
                changed.Add(part.Source.Body?.Shape ?? part.Source);
            }
            foreach (var shape in changed)
            {
                // A null projection map reads the live values, and the second read below uses the
                // drafts. Both reads use the Fiber laser type.
                var before = ObjectProcessSelectionValues.ReadExecutionScopes(
                        shape, owner, LaserPhysicalType.Fiber, null)
                    .ToList();
                foreach (var after
                    in ObjectProcessSelectionValues.ReadExecutionScopes(
                        shape, owner, LaserPhysicalType.Fiber, projections))
                {
                    // Each matched "before" scope is removed afterward, so repeated operations
                    // pair one-to-one. An unmatched scope falls back to its own BeforeValues.
                    int index = before.FindIndex(candidate =>
                        candidate.SameOperation(after));
                    var oldValues = index >= 0
                        ? before[index].Values
                        : after.BeforeValues;
                    var oldFields = index >= 0
                        ? before[index].Fields
                        : after.BeforeFields;
                    bool gpu = oldValues.Passes == after.Values.Passes
                        && oldValues.CarvingsPasses
                            == after.Values.CarvingsPasses
                        && ((int)oldFields & 0x30) == ((int)after.Fields & 0x30);
                    bool gained = after.Active
                        && (index < 0 || !before[index].Active);
                    if (index >= 0)
                        before.RemoveAt(index);
                    // Skips inactive scopes that carry a stage id, scopes whose pass values and
                    // masked field bits are unchanged unless they just became active, and scopes
                    // without pass fields.
                    if ((after.EngravingStageId != Guid.Empty
                            && !after.Active)
                        || (gpu && !gained)
                        || (after.Fields
                            & (ObjectProcessField.Passes
                                | ObjectProcessField.CarvingsPasses)) == 0)
                        continue;
                    var values = after.Values;
                    // Passes below 1 count as 1 and negative carvings as 0. The long product
                    // cannot overflow. Example: 50000 × 50000 = 2,500,000,000 > 2,147,483,647, so
                    // it throws.
                    if ((long)Math.Max(1, values.Passes)
                        * Math.Max(0, values.CarvingsPasses)
                        > int.MaxValue)
                        throw new ArgumentOutOfRangeException(
                            nameof(values.Passes),
                            $"Object processing passes ({values.Passes}) × " +
                            $"carving passes ({values.CarvingsPasses}) exceeds " +
                            $"{int.MaxValue}.");
                }
            }
        }

        /// <summary>
        /// For non-legacy programs, only the first ActiveStageCount stages are read. Outline is on
        /// if any of them outlines. FillFirst holds only if all of them fill first, which is true
        /// when no stages are active.
        /// </summary>
        internal IReadOnlyDictionary<ObjectEditField, object>
            CaptureObjectFillValues()
        {
            var result = FillEditFields.ToDictionary(
                key => key, ReadObjectEditField);
            if (_OrderedProgram.IsLegacy)
                return result;
            var stages = _OrderedProgram.Stages
                .Take(_OrderedProgram.ActiveStageCount);
            result[ObjectEditField.IsOutlineEnabled] =
                stages.Any(stage => stage.Parameters.Outline);
            result[ObjectEditField.FillBeforeOutline] =
                stages.All(stage => stage.Parameters.FillFirst);
            // An implicit primary slot is reported enabled when any active stage fills, overriding
            // the value read from the field.
            if (UsesImplicitPrimaryFillSlot
                && stages.Any(stage => stage.Parameters.Fill))
            {
                result[ObjectEditField.IsFillEnabled] = true;
            }
            return result;
        }

        internal PreparedObjectEditPart PrepareObjectFillEdit(
            Model owner,
            Shape source,
            IReadOnlyDictionary<ObjectEditField, object> values) =>
            CreateObjectFillEdit(owner, source, values);

        /// <summary>
        /// Runs composition preparation, part validation and the pass-overflow check, in that
        /// order, on one part without applying it, then returns the part's writes.
        /// </summary>
        internal IReadOnlyDictionary<ObjectEditField, object>
            ResolveLegacyObjectFillEdit(
                Model owner, Shape source,
                IReadOnlyDictionary<ObjectEditField, object> values)
        {
            var part = CreateObjectFillEdit(owner, source, values);
            var parts = new[] { part };
            part.PrepareComposition(parts);
            part.ValidateBeforeInstall();
            ValidateObjectEditComposition(owner, parts);
            return part.Writes;
        }

        private PreparedConfiguration CreateObjectFillEdit(
            Model owner,
            Shape source,
            IReadOnlyDictionary<ObjectEditField, object> values)
        {
            ArgumentNullException.ThrowIfNull(values);
            // A null map throws before this check. Any key outside FillEditFields is rejected, so
            // the fill page cannot write other fields.
            if (values.Keys.Any(key => !FillEditFields.Contains(key)))
                throw new ArgumentException(
                    "A fill page cannot edit unrelated object fields.",
                    nameof(values));
            return new PreparedConfiguration(
                owner, [source], this, values,
                history: false, includeFill: true);
        }

        internal PreparedObjectEditPart PrepareObjectEngravingEdit(
            Model owner,
            Shape source,
            ObjectEngravingValues values)
        {
            return new PreparedConfiguration(
                owner,
                [source],
                this,
                new Dictionary<ObjectEditField, object>
                {
                    [ObjectEditField.Speed] = values.Speed,
                    [ObjectEditField.Power] = values.Power,
                    [ObjectEditField.Frequency] = values.Frequency,
                    [ObjectEditField.PulseWidth] = values.PulseWidth,
                    [ObjectEditField.Passes] = values.Passes,
                    [ObjectEditField.CarvingsPasses] = values.CarvingsPasses,
                    [ObjectEditField.PointTime] = values.PointTime,
                    [ObjectEditField.IsOutlineEnabled] = values.Outline,
                    [ObjectEditField.IsFillEnabled] = values.Fill,
                    [ObjectEditField.FillBeforeOutline] = values.FillFirst,
                    [ObjectEditField.ObjectProcessOverrides] =
                        values.Overrides
                        & ~(ObjectProcessField.StartDelay
                            | ObjectProcessField.EndDelay
                            | ObjectProcessField.HatchDelay
                            | ObjectProcessField.JumpSpeed
                            | ObjectProcessField.JumpDelay
                            | ObjectProcessField.PolyDelay)
                },
                history: false,
                includeFill: false);
        }

        /// <summary>
        /// Reads every ObjectEditField value, not only the fill or material subsets.
        /// </summary>
        private Dictionary<ObjectEditField, object> CaptureObjectEditFields() =>
            Enum.GetValues<ObjectEditField>().ToDictionary(
                key => key, ReadObjectEditField);
    }
}
