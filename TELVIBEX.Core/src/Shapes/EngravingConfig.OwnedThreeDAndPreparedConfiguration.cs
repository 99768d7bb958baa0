/*
 * Keeps two kinds of undoable object edits for an engraving configuration: a snapshot-and-restore
 * undo for 3D parameters, and a prepared edit of the object property pages. The undo works in two
 * steps. PrepareRestore turns each stored state into a prepared capture, records the inverse and
 * reserves room for it on the handler. Restore then installs, publishes and hands the inverse
 * back. A prepared edit records every field of the config at construction and keeps only the
 * values that change. Parts for the same config can merge, then gain a default fill style and a
 * synchronized program in PrepareComposition. They are checked again in ValidateBeforeInstall and
 * written by InstallRaw or ProjectToClone.
 */
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Shapes
{
    public partial class EngravingConfig : Shape
    {
        #region Edit history

        private readonly partial record struct OwnedThreeDState : IEquatable<OwnedThreeDState>
        {
            /// <summary>
            /// Folds the four members into one hash, in declaration order, with the same multiplier
            /// at each step. It hashes exactly the members that Equals compares, so equal states
            /// always give equal hashes.
            /// </summary>
            public override int GetHashCode()
            {
                return ((EqualityComparer<Guid>.Default.GetHashCode(Source) * -1521134295 +
                    EqualityComparer<Guid>.Default.GetHashCode(Config)) * -1521134295 +
                    EqualityComparer<bool>.Default.GetHashCode(Enabled)) * -1521134295 +
                    EqualityComparer<BackingModel>.Default.GetHashCode(Model);
            }

            // Equals(object) is the record struct's own, which calls Equals(OwnedThreeDState).

            public bool Equals(OwnedThreeDState other)
            {
                // Two states are equal only when all four members match. The record struct's
                // generated operators and Equals(object) depend on this method.
                return EqualityComparer<Guid>.Default.Equals(Source, other.Source) &&
                    EqualityComparer<Guid>.Default.Equals(Config, other.Config) &&
                    EqualityComparer<bool>.Default.Equals(Enabled, other.Enabled) &&
                    EqualityComparer<BackingModel>.Default.Equals(Model, other.Model);
            }

            /// <summary>
            /// Lets callers deconstruct positionally as (Source, Config, Enabled, Model).
            /// </summary>
            public void Deconstruct(out Guid Source, out Guid Config, out bool Enabled, out BackingModel Model)
            {
                Source = this.Source;
                Config = this.Config;
                Enabled = this.Enabled;
                Model = this.Model;
            }
        }

        /// <summary>Undo for the configuration and its canonical raised solids.</summary>
        private sealed class OwnedThreeDUndo : UndoAction, IOwned25DRestorePlan
        {
            /// <summary>
            /// The document whose instances the stored Guids are resolved against.
            /// </summary>
            private readonly Topology.Model _owner;
            /// <summary>
            /// Snapshots by Guid rather than by reference, so instances are looked up again at each
            /// restore.
            /// </summary>
            private readonly OwnedThreeDState[] _states;
            /// <summary>
            /// Set by PrepareRestore and cleared by Restore together with _caches and _inverse, so
            /// one preparation serves exactly one restore.
            /// </summary>
            private ThreeDCapture[] _prepared;
            private ObjectEditCacheState _caches;
            private OwnedThreeDUndo _inverse;

            internal OwnedThreeDUndo(Topology.Model owner, OwnedThreeDState[] states)
            {
                _owner = owner;
                _states = states;
                // Ties the undo action to the owning model entity.
                InstanceGuid = owner.Guid;
            }

            public void PrepareRestore(Entity instance, UndoHandler handler)
            {
                // Restores only into the same model instance and that model's own undo handler.
                if (instance != _owner || handler != _owner.UndoHandler)
                {
                    throw new InvalidOperationException(
                        "The 3D history belongs to another document.");
                }

                // Resolves each Guid through FindInstance. The `as` casts give null when an
                // instance is missing or has another type. revertOnFailure is passed as true.
                _prepared = PrepareThreeD(_owner, _states.Select(state =>
                    new ObjectThreeDParameterEdit(_owner.FindInstance(state.Source) as Shape,
                        _owner.FindInstance(state.Config) as EngravingConfig, state.Enabled,
                        state.Model)), revertOnFailure: true);
                // The inverse is captured from the prepared captures before anything is installed,
                // so it holds the state that this restore will replace.
                _inverse = new(_owner, [.. _prepared.Select(CaptureThreeDState)]);
                // Prepares edit caches for every shape that belongs to each prepared source and
                // config pair.
                _caches = PrepareObjectEditCaches(_prepared.SelectMany(c =>
                    ThreeDConfigurationShapes(_owner, c.Edit.Source, c.Edit.Config)));
                // Reserves the inverse slot now. Restore fills it through AddOwned25DInverse.
                handler.ReserveOwned25DInverse();
            }

            public override void Restore(Entity instance, UndoHandler handler)
            {
                // Restore must follow a PrepareRestore.
                if (_prepared == null || _inverse == null)
                    throw new InvalidOperationException("3D restore is not prepared.");
                using (handler.BeginOwned25DChange(allowMissingPreparation: true))
                {
                    // Copies the prepared data to locals and clears the fields first. A second
                    // Restore without a new preparation then throws instead of reinstalling stale
                    // captures.
                    var states = _prepared;
                    var inverse = _inverse;
                    var caches = _caches;
                    _prepared = null;
                    _inverse = null;
                    _caches = null;
                    // Installs, hands the inverse to the handler, marks the model unsaved and
                    // publishes, in that order, all inside one owned 2.5D change scope.
                    InstallThreeD(states, caches);
                    handler.AddOwned25DInverse(inverse);
                    _owner.MarkAsUnsaved();
                    PublishThreeD(states, caches);
                }
            }
        }

        private sealed partial class PreparedConfiguration : PreparedObjectEditPart
        {
            /// <summary>
            /// The distinct source shapes that the page edits. ValidateBeforeInstall rejects an
            /// empty array.
            /// </summary>
            internal readonly Shape[] Sources;
            internal readonly EngravingConfig Config;
            /// <summary>
            /// The value of every object edit field at construction. It detects changes made before
            /// installation and supplies the undo values.
            /// </summary>
            internal readonly Dictionary<ObjectEditField, object> Before;
            /// <summary>
            /// Only fields whose value differs from Before, plus forced override masks and an
            /// injected default fill style.
            /// </summary>
            internal readonly Dictionary<ObjectEditField, object> Writes;
            /// <summary>
            /// History parts skip composition and all checks after the staleness check.
            /// </summary>
            internal readonly bool History;
            /// <summary>
            /// False keeps the auto-rotate success count even when a written field would reset
            /// the hatch rotation.
            /// </summary>
            private readonly bool _ResetsHatchRotation;
            /// <summary>
            /// Refreshed from the config's auto-rotate success count on each ValidateBeforeInstall.
            /// </summary>
            private long _RuntimeCount;
            internal override Topology.Model Owner { get; }
            /// <summary>
            /// One key per config, so every page part that edits this config shares a target.
            /// </summary>
            internal override string TargetKey => Config.Guid + "/object-config";
            internal override bool IsNoOp => Writes.Count == 0;

            /// <summary>
            /// Expands each source (its Body.Shape when present) into its shapes and keeps those
            /// whose Engraving is this Config. It then adds the sources and removes duplicates by
            /// reference.
            /// </summary>
            internal override IEnumerable<Shape> AffectedShapes => Sources
                .SelectMany(source => ObjectProcessSelectionValues.Shapes(source.Body?.Shape ?? source))
                .Where(shape => shape is IEngravable engravable && engravable.Engraving == Config)
                .Concat(Sources)
                .Distinct<Shape>(ReferenceEqualityComparer.Instance);

            /// <summary>
            /// Each value must name a captured field and have exactly the runtime type of the
            /// current value. For example, a boxed int for a double field throws ArgumentException.
            /// Values equal to the current one are dropped from Writes.
            /// </summary>
            internal PreparedConfiguration(Topology.Model owner, IEnumerable<Shape> sources,
                EngravingConfig config, IReadOnlyDictionary<ObjectEditField, object> values,
                bool history = false, bool includeFill = false, bool resetsHatchRotation = true)
            {
                Owner = owner;
                Sources = sources.Distinct().ToArray();
                Config = config;
                History = history;
                _ResetsHatchRotation = resetsHatchRotation;
                Before = config.CaptureObjectEditFields();
                Writes = [];
                foreach (var (field, value) in values)
                {
                    if (!Before.TryGetValue(field, out var current) || value == null ||
                        value.GetType() != current.GetType())
                    {
                        throw new ArgumentException("The object property has an invalid value type.",
                            nameof(values));
                    }
                    if (!Equals(current, value)) Writes.Add(field, value);
                    // With includeFill, the three fill slot switches, IsOutlineEnabled and
                    // FillBeforeOutline are recorded as bools even when unchanged.
                    // SynchronizeFillPageSwitches and merging read them later.
                    if (includeFill && (IsFillSlotSwitch(field) || field is
                        ObjectEditField.IsOutlineEnabled or ObjectEditField.FillBeforeOutline))
                    {
                        _FillPageSwitches.Add(field, (bool)value);
                    }
                }

                // An override mask goes into Writes whenever Writes holds a field of its group,
                // even if the mask equals the current value. For example, writing StartDelay
                // forces ObjectDelayOverrides to the passed mask. This only works when values
                // contains that mask key.
                foreach (var key in new[] { ObjectEditField.ObjectProcessOverrides,
                    ObjectEditField.ObjectDelayOverrides })
                {
                    if (values.TryGetValue(key, out var value) && ProcessIntent(Writes, key) != ObjectProcessField.None)
                        Writes[key] = value;
                }
                // Validates last, so an invalid part is never constructed.
                ValidateBeforeInstall();
            }

            /// <summary>Merges the property pages only if no setting changes meaning.</summary>
            private PreparedConfiguration(PreparedConfiguration left, PreparedConfiguration right)
            {
                // TryMerge only merges parts with equal Config, Owner and History, so taking them
                // from left is exact.
                Owner = left.Owner;
                Config = left.Config;
                History = left.History;
                // The merged part resets when either page would.
                _ResetsHatchRotation = left._ResetsHatchRotation || right._ResetsHatchRotation;
                Sources = left.Sources.Concat(right.Sources).Distinct().ToArray();
                Before = new(left.Before);
                Writes = new(left.Writes);
                // Injected default fill styles from either side are dropped; PrepareComposition
                // decides again for the merged part.
                if (left._UsesDefaultFillStyle) Writes.Remove(ObjectEditField.Style);
                foreach (var (field, value) in left._FillPageSwitches)
                    _FillPageSwitches.Add(field, value);
                // Both pages may record the same switch only with the same value.
                foreach (var (field, value) in right._FillPageSwitches)
                {
                    if (!_FillPageSwitches.TryAdd(field, value) &&
                        _FillPageSwitches[field] != value)
                    {
                        throw new InvalidOperationException(
                            "The property pages contain conflicting output switches.");
                    }
                }
                // Every value that right captured must equal left's. The two parts therefore saw
                // the same config state.
                foreach (var (field, value) in right.Before)
                    if (!Before.TryGetValue(field, out var current) || !Equals(current, value))
                        throw new InvalidOperationException("The property pages captured different source values.");
                foreach (var (field, value) in right.Writes)
                {
                    if (field == ObjectEditField.Style && right._UsesDefaultFillStyle) continue;
                    if (field is ObjectEditField.ObjectProcessOverrides
                        or ObjectEditField.ObjectDelayOverrides)
                    {
                        // Override masks are merged bit by bit instead of compared as a whole.
                        Writes[field] = MergeProcessMask(left, right, field);
                    }
                    else
                    {
                        // Other fields conflict only when both sides write different values.
                        if (Writes.TryGetValue(field, out var current) && !Equals(current, value))
                            throw new InvalidOperationException("The property pages contain conflicting values.");
                        Writes[field] = value;
                    }
                }
                ValidateBeforeInstall();
            }

            /// <summary>
            /// Collects the ObjectProcessField flags named by keys in values. A key counts when its
            /// name parses to a defined ObjectProcessField, which excludes numeric or combined
            /// values. The flag must also be in the delay group (StartDelay, EndDelay, HatchDelay,
            /// JumpSpeed, JumpDelay, PolyDelay) exactly when mask is ObjectDelayOverrides. For
            /// example, keys {StartDelay, Style} with mask ObjectDelayOverrides give StartDelay.
            /// </summary>
            private static ObjectProcessField ProcessIntent(IReadOnlyDictionary<ObjectEditField, object> values,
                ObjectEditField mask)
            {
                var result = ObjectProcessField.None;
                foreach (var key in values.Keys)
                {
                    if (Enum.TryParse(key.ToString(), out ObjectProcessField field) &&
                        Enum.IsDefined(field) && (field &
                            (ObjectProcessField.StartDelay | ObjectProcessField.EndDelay |
                             ObjectProcessField.HatchDelay | ObjectProcessField.JumpSpeed |
                             ObjectProcessField.JumpDelay | ObjectProcessField.PolyDelay)) != 0 ==
                        (mask == ObjectEditField.ObjectDelayOverrides))
                    {
                        result |= field;
                    }
                }
                return result;
            }

            private static ObjectProcessField MergeProcessMask(PreparedConfiguration left,
                PreparedConfiguration right, ObjectEditField key)
            {
                // Each side's mask covers the bits it changed from initial plus the bits its other
                // writes name. Worked case: initial None, left writes StartDelay (leftMask
                // StartDelay), right's mask is None but it writes PolyDelay (rightMask PolyDelay).
                // The conflict test is StartDelay & StartDelay & PolyDelay = 0, and the result is
                // StartDelay. Bits that neither side owns keep their initial value.
                var initial = (ObjectProcessField)left.Before[key];
                var leftValue = left.Writes.TryGetValue(key, out var value)
                    ? (ObjectProcessField)value : initial;
                var rightValue = right.Writes.TryGetValue(key, out value)
                    ? (ObjectProcessField)value : initial;
                var leftMask = (leftValue ^ initial) | ProcessIntent(left.Writes, key);
                var rightMask = (rightValue ^ initial) | ProcessIntent(right.Writes, key);
                // Throws only when both sides own a bit and set it to different values.
                if (((leftValue ^ rightValue) & leftMask & rightMask) != 0)
                {
                    throw new InvalidOperationException(
                        "The property pages contain conflicting process inheritance.");
                }
                return (initial & ~(leftMask | rightMask)) | (leftValue & leftMask) | (rightValue & rightMask);
            }

            /// <summary>
            /// Refuses a merge across configs, documents or history modes and leaves merged null.
            /// </summary>
            internal override bool TryMerge(PreparedObjectEditPart other, out PreparedObjectEditPart merged)
            {
                merged = null;
                if (other is not PreparedConfiguration edit || edit.Config != Config ||
                    edit.Owner != Owner || edit.History != History)
                {
                    return false;
                }
                merged = new PreparedConfiguration(this, edit);
                return true;
            }

            /// <summary>
            /// Selects the unconnected parallel fill for a default engravable that gains filling, unless a
            /// fill style is edited beside it. Reset and selection ordering cannot change the evaluated style.
            /// </summary>
            internal override void PrepareComposition(IReadOnlyList<PreparedObjectEditPart> parts)
            {
                if (History) return;
                if (_UsesDefaultFillStyle) Writes.Remove(ObjectEditField.Style);
                _UsesDefaultFillStyle = false;
                SynchronizeFillPageSwitches(OffsetCurrentValue<ObjectEngravingProgram>(
                    ObjectEditField.OrderedProgram));
                if (!((Writes.TryGetValue(ObjectEditField.IsFillEnabled, out var filling) &&
                        (bool)filling) ||
                        (Writes.TryGetValue(ObjectEditField.OrderedProgram, out var program) &&
                         program is ObjectEngravingProgram operations &&
                         operations.Stages.Take(operations.ActiveStageCount).Any(stage =>
                             stage.Parameters.Fill)))
                    || Writes.ContainsKey(ObjectEditField.Style) ||
                    OffsetCurrentValue<HatchStyle>(ObjectEditField.Style) != default(HatchStyle) ||
                    OffsetCurrentValue<bool>(ObjectEditField.UseSourceCurvesAsHatch) ||
                    (OffsetCurrentValue<bool>(ObjectEditField.Slot2Enabled) &&
                     OffsetCurrentValue<HatchStyle>(ObjectEditField.Slot2Style) != default(HatchStyle)) ||
                    (OffsetCurrentValue<bool>(ObjectEditField.Slot3Enabled) &&
                     OffsetCurrentValue<HatchStyle>(ObjectEditField.Slot3Style) != default(HatchStyle)) ||
                    Sources.Any(ContainsUnsupportedTextFillTarget)) return;
                Writes.Add(ObjectEditField.Style, HatchStyle.ParallelNoConnect);
                _UsesDefaultFillStyle = true;
            }
            private readonly Dictionary<ObjectEditField, bool> _FillPageSwitches = [];
            private bool _UsesDefaultFillStyle;

            private static bool IsFillSlotSwitch(ObjectEditField key) =>
                key is ObjectEditField.IsFillEnabled or ObjectEditField.Slot2Enabled or
                    ObjectEditField.Slot3Enabled;

            private void SynchronizeFillPageSwitches(ObjectEngravingProgram program)
            {
                // Legacy programs and pages that recorded no switches are left as they are.
                if (program.IsLegacy || _FillPageSwitches.Count == 0) return;
                var editFill = _FillPageSwitches.Keys.Any(IsFillSlotSwitch);
                var hadFill = program.Stages.Take(program.ActiveStageCount).Any(stage => stage.Parameters.Fill);
                // When the page changes slot switches other than IsFillEnabled on a program that
                // already fills, and the config uses the implicit primary slot, IsFillEnabled is
                // written true to keep the primary slot.
                if (editFill && hadFill && Config.UsesImplicitPrimaryFillSlot &&
                    !_FillPageSwitches.ContainsKey(ObjectEditField.IsFillEnabled))
                    Writes[ObjectEditField.IsFillEnabled] = true;
                var fillEnabled = OffsetCurrentValue<bool>(ObjectEditField.IsFillEnabled) ||
                    OffsetCurrentValue<bool>(ObjectEditField.Slot2Enabled) ||
                    OffsetCurrentValue<bool>(ObjectEditField.Slot3Enabled);
                // Index of the first active stage with RepeatCount above zero, or -1 if none. With
                // -1, no stage matches below.
                var firstExecutingStage = Array.FindIndex(program.Stages.Take(program.ActiveStageCount).ToArray(),
                    stage => stage.RepeatCount > 0);
                var adapted = program.Stages.Select((stage, index) =>
                {
                    var parameters = stage.Parameters;
                    Config._EnsureFillSlotParadigm(ref parameters);
                    var hadActualFill = hadFill && index < program.ActiveStageCount && parameters.Fill;
                    // When the page switched no fill slot, only the first executing stage that
                    // actually fills, with some slot enabled, changes. Each of its slot flags
                    // becomes the stage flag ORed with OffsetCurrentValue for that slot. Every
                    // other stage keeps its flags, after _EnsureFillSlotParadigm.
                    bool newFill(ObjectEditField key, bool current) =>
                        !editFill && hadActualFill && index == firstExecutingStage && fillEnabled &&
                        !_FillPageSwitches.ContainsKey(key) ? current || OffsetCurrentValue<bool>(key) : current;
                    parameters.Slot1Fill = newFill(ObjectEditField.IsFillEnabled, parameters.Slot1Fill);
                    parameters.Slot2Fill = newFill(ObjectEditField.Slot2Enabled,
                        parameters.Slot2Fill);
                    parameters.Slot3Fill = newFill(ObjectEditField.Slot3Enabled,
                        parameters.Slot3Fill);
                    return stage.WithParameters(parameters);
                });
                var result = ObjectEngravingProgram.Create(program.ActiveStageCount, adapted);
                // The program is written only if adapting it changed it.
                if (!result.Equals(program)) Writes[ObjectEditField.OrderedProgram] = result;
            }

            /// <summary>
            /// Builds the general values from the field values reported for the before or after
            /// state. The process and delay override masks are ORed into one Overrides.
            /// </summary>
            internal ObjectEngravingValues GeneralValues(bool after)
            {
                var overrides = OffsetCurrentValue<ObjectProcessField>(
                    ObjectEditField.ObjectProcessOverrides, after) |
                    OffsetCurrentValue<ObjectProcessField>(ObjectEditField.ObjectDelayOverrides, after);
                return new(OffsetCurrentValue<double>(ObjectEditField.Speed, after),
                    OffsetCurrentValue<double>(ObjectEditField.Power, after),
                    OffsetCurrentValue<double>(ObjectEditField.Frequency, after),
                    OffsetCurrentValue<int>(ObjectEditField.PulseWidth, after),
                    OffsetCurrentValue<int>(ObjectEditField.Passes, after),
                    OffsetCurrentValue<int>(ObjectEditField.CarvingsPasses, after),
                    OffsetCurrentValue<double>(ObjectEditField.PointTime, after),
                    OffsetCurrentValue<bool>(ObjectEditField.IsOutlineEnabled, after),
                    OffsetCurrentValue<bool>(ObjectEditField.IsFillEnabled, after),
                    OffsetCurrentValue<bool>(ObjectEditField.FillBeforeOutline, after), overrides)
                {
                    PolyDelay = OffsetCurrentValue<double>(ObjectEditField.PolyDelay, after),
                    StartDelay = OffsetCurrentValue<double>(ObjectEditField.StartDelay, after),
                    EndDelay = OffsetCurrentValue<double>(ObjectEditField.EndDelay, after),
                    HatchDelay = OffsetCurrentValue<double>(ObjectEditField.HatchDelay, after),
                    JumpSpeed = OffsetCurrentValue<double>(ObjectEditField.JumpSpeed, after),
                    JumpDelay = OffsetCurrentValue<double>(ObjectEditField.JumpDelay, after),
                };
            }

            internal override void ValidateBeforeInstall()
            {
                // Checks run in order: sources exist, each is a valid target, and no captured
                // field has changed since construction. History parts stop after recording the
                // auto-rotate count.
                if (Sources.Length == 0)
                    throw new InvalidOperationException("The edit has no source object.");
                foreach (var source in Sources) Config.ValidateObjectEditTarget(Owner, source);
                if (Before.Any(pair => !Equals(Config.ReadObjectEditField(pair.Key), pair.Value)))
                    throw new InvalidOperationException("The prepared object configuration changed before application.");
                _RuntimeCount = Config._AutoRotateSuccessfulMarkCount;
                if (History) return;
                Config.ValidateQrModuleEdit(Sources, Writes);
                if (Sources.Any(source => !Config.SupportsObjectFillChange(source, Writes)))
                    throw new InvalidOperationException("Single-line and bitmap text do not support contour filling.");
                if (Writes.TryGetValue(ObjectEditField.OrderedProgram, out var program))
                    EngravingConfig.ValidateOrderedProgramEdit((ObjectEngravingProgram)
                        Before[ObjectEditField.OrderedProgram], (ObjectEngravingProgram)program,
                        Owner, Sources);
                var before = GeneralValues(false);
                var after = GeneralValues(true);
                // Delay override bits are cleared before the process check. The delay check then
                // receives the full masks.
                var beforeProcess = before with { Overrides = before.Overrides &
                    ~(ObjectProcessField.StartDelay | ObjectProcessField.EndDelay |
                      ObjectProcessField.HatchDelay | ObjectProcessField.JumpSpeed |
                      ObjectProcessField.JumpDelay | ObjectProcessField.PolyDelay) };
                var afterProcess = after with { Overrides = after.Overrides &
                    ~(ObjectProcessField.StartDelay | ObjectProcessField.EndDelay |
                      ObjectProcessField.HatchDelay | ObjectProcessField.JumpSpeed |
                      ObjectProcessField.JumpDelay | ObjectProcessField.PolyDelay) };
                EngravingConfig.ValidateChangedProcessValues(beforeProcess, afterProcess);
                EngravingConfig.ValidateChangedDelayValues(before, after);
                // Range checks apply only to fill edit fields. Doubles must be finite and enums
                // defined. HatchCount must lie within MinHatchCount..MaxHatchCount, ActiveFillSlot
                // within 0..2, DisplayFillSlot within -1..2, loop counts must be at least 0 and
                // loop spacings at least 0.001. Snake tolerance ratios must lie within 0.001..20,
                // so LoopSpacing 0.0005 throws with the field name.
                foreach (var (field, value) in Writes)
                {
                    if (!EngravingConfig.FillEditFields.Contains(field)) continue;
                    var valid = value is not double number || double.IsFinite(number);
                    if (value is HatchStyle style) valid &= Enum.IsDefined(style);
                    if (value is OffsetStrategy strategy) valid &= Enum.IsDefined(strategy);
                    if (field == ObjectEditField.HatchCount)
                        valid &= (int)value >= EngravingConfig.MinHatchCount && (int)value <= EngravingConfig.MaxHatchCount;
                    if (field == ObjectEditField.ActiveFillSlot)
                        valid &= (int)value is >= 0 and <= 2;
                    if (field == ObjectEditField.DisplayFillSlot)
                        valid &= (int)value is >= -1 and <= 2;
                    if (field is ObjectEditField.LoopCount or ObjectEditField.Slot2LoopCount or
                        ObjectEditField.Slot3LoopCount) valid &= (int)value >= 0;
                    if (field is ObjectEditField.LoopSpacing or ObjectEditField.Slot2LoopSpacing or
                        ObjectEditField.Slot3LoopSpacing) valid &= (double)value >= 0.001;
                    if (field is ObjectEditField.OptimizedSnakeConnectionToleranceRatio or
                        ObjectEditField.Slot2OptimizedSnakeConnectionToleranceRatio or
                        ObjectEditField.Slot3OptimizedSnakeConnectionToleranceRatio)
                        valid &= (double)value is >= 0.001 and <= 20;
                    if (!valid) throw new ArgumentOutOfRangeException(field.ToString());
                }
            }

            /// <summary>
            /// Compares only the config and the written values; sources and Before are ignored.
            /// </summary>
            internal override bool HasSameResult(PreparedObjectEditPart other)
            {
                return other is PreparedConfiguration edit && Config == edit.Config &&
                    Writes.Count == edit.Writes.Count && Writes.All(pair =>
                        edit.Writes.TryGetValue(pair.Key, out var value) && Equals(pair.Value, value));
            }

            /// <summary>
            /// Stores the Before values of the written keys only, with source identities and the
            /// config Guid.
            /// </summary>
            internal override ObjectEditState CaptureUndoState()
            {
                return new ConfigurationState([.. Sources.Select(ObjectEditSourceIdentity.Capture)],
                    Config.Guid, Writes.Keys.ToDictionary(key => key, key => Before[key]));
            }

            /// <summary>
            /// Applies the writes to the clone's config resolved by Guid, and does nothing if it
            /// can't be found. The hatch rotation reset matches InstallRaw.
            /// </summary>
            internal override void ProjectToClone(System.Func<Guid, Entity> resolve)
            {
                if (resolve(Config.Guid) is not EngravingConfig config)
                    return;
                foreach (var (field, value) in Writes)
                    config.InstallObjectEditField(field, value);
                if (_ResetsHatchRotation && Writes.Keys.Any(ResetsHatchRotation)) config._AutoRotateSuccessfulMarkCount = 0;
            }

            /// <summary>
            /// Writes the fields without further checks; ValidateBeforeInstall is expected to have
            /// run. The auto-rotate count resets only when the part allows it and a written field
            /// resets hatch rotation.
            /// </summary>
            internal override void InstallRaw()
            {
                foreach (var (field, value) in Writes) Config.InstallObjectEditField(field, value);
                if (_ResetsHatchRotation && Writes.Keys.Any(ResetsHatchRotation)) Config._AutoRotateSuccessfulMarkCount = 0;
            }
        }
        #endregion
    }
}
