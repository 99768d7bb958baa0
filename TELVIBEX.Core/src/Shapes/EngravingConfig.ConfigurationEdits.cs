/*
 * Applies engraving-configuration edits while keeping undo, serialization and change notifications
 * in step with them. Batch 2.5D and 3D edits are validated against the owning document and reduced
 * to one edit per configuration and per source shape. They are then written straight into backing
 * fields inside an owned undo change. After that the document is marked unsaved and runtime
 * property changes are raised, with listener errors logged rather than rethrown. The ordered
 * program and process overrides use custom reader and writer functions, and the QR module
 * signature hashes the module settings and custom tracks so callers can detect when module
 * geometry must be rebuilt.
 */
using System.Collections.Concurrent;
using System.Reflection;
using TELVIBEX.Common;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Topology;

namespace TELVIBEX.Core.Shapes
{
    public partial class EngravingConfig : Shape
    {
        /// <summary>
        /// Compares the two value sets field by field and raises a geometry change only for fields
        /// that differ, so an edit touching Power alone fires a single Power notification. The
        /// source's auto-text runtime state is reset after every comparison has run.
        /// </summary>
        private void PublishObjectEngraving(
            ObjectEngravingValues before, ObjectEngravingValues after, Shape source)
        {
            void Notify(string property)
            {
                // A failing listener must not prevent the remaining notifications.
                try { RaiseGeometryPropertyChanged(property); }
                catch (Exception ex)
                {
                    Messages.Error("Object engraving refresh: " + ex.Message);
                }
            }
            if (before.Speed != after.Speed) Notify(nameof(Speed));
            if (before.Power != after.Power) Notify(nameof(Power));
            if (before.Frequency != after.Frequency) Notify(nameof(Frequency));
            if (before.PulseWidth != after.PulseWidth) Notify(nameof(PulseWidth));
            if (before.Passes != after.Passes) Notify(nameof(Passes));
            if (before.CarvingsPasses != after.CarvingsPasses) Notify(nameof(CarvingsPasses));
            if (before.PointTime != after.PointTime) Notify(nameof(PointTime));
            // Outline, Fill and FillFirst are published under the configuration's
            // IsOutlineEnabled, IsFillEnabled and FillBeforeOutline property names, which is what
            // listeners bind to.
            if (before.Outline != after.Outline) Notify(nameof(IsOutlineEnabled));
            if (before.Fill != after.Fill) Notify(nameof(IsFillEnabled));
            if (before.FillFirst != after.FillFirst) Notify(nameof(FillBeforeOutline));
            if (before.Overrides != after.Overrides) Notify(nameof(ObjectProcessOverrides));
            // The reset has its own catch, so a failure there is logged and does not escape after
            // the notifications have gone out; a null source skips it.
            try { source?.InvalidateAutoTextRuntimeState(); }
            catch (Exception ex)
            {
                Messages.Error("Object engraving visual refresh: " + ex.Message);
            }
        }
        [SerializeMember(WriterFunc = nameof(WriteObjectProcessOverrides))]
        public ObjectProcessField ObjectProcessOverrides
        {
            get => _ObjectProcessOverrides;
            set
            {
                // Assigning the current value returns early, so no undo entry or notification is
                // produced; SaveUndo runs before the assignment so the snapshot holds the old
                // flags.
                if (_ObjectProcessOverrides == value) return;
                SaveUndo();
                _ObjectProcessOverrides = value;
                RaisePropertyChanged();
            }
        }

        private bool WriteObjectProcessOverrides(Writer writer, SerializationContext context)
        {
            // The flags are written as their integer value in invariant culture, so the stored
            // text does not depend on the machine's locale.
            var text = ((int)_ObjectProcessOverrides).ToString(
                System.Globalization.CultureInfo.InvariantCulture);
            writer.WriteValueString(ref text);
            return true;
        }

        /// <summary>
        /// Wraps a 3D request in a prepared edit part without changing the configuration;
        /// ApplyOwnedObjectThreeD builds these only to run the cylinder validation before any state
        /// is touched.
        /// </summary>
        internal PreparedObjectEditPart PrepareObjectThreeDEdit(
            Topology.Model owner, Shape source, bool enabled, BackingModel model)
            => new PreparedThreeD(owner, source, this, enabled, model, false);

        public static bool ThreeDModelsEqual(BackingModel left, BackingModel right)
        {
            // The same reference, including two nulls, counts as equal; one null or differing
            // runtime types count as unequal.
            if (ReferenceEquals(left, right)) return true;
            if (left == null || right == null || left.GetType() != right.GetType()) return false;
            // Compares every public readable instance property carrying SerializeMember (inherited
            // attributes included) except one named Guid, using object.Equals. Two model objects
            // with different identities but identical serialized settings therefore compare equal.
            foreach (var item in left.GetType().GetProperties(
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)
                .Where(p => p.CanRead && p.GetCustomAttribute<SerializeMemberAttribute>(true) != null
                    && p.Name != "Guid"))
            {
                if (!Equals(item.GetValue(left), item.GetValue(right))) return false;
            }
            return true;
        }

        private static IEnumerable<Shape> ThreeDConfigurationShapes(
            Topology.Model owner, Shape source, EngravingConfig config)
        {
            // Collects the shapes that ObjectProcessSelectionValues.Shapes returns for each body
            // in the model and keeps those engraved with this configuration. The source is
            // appended even when that search misses it, and reference-based Distinct keeps it from
            // appearing twice. ApplyOwnedObjectThreeD uses this to prepare caches for every shape
            // sharing the configuration.
            return owner.OfType<Topology.Body>()
                .SelectMany(body => ObjectProcessSelectionValues.Shapes(body.Shape))
                .Where(shape => shape is IEngravable engravable
                    && engravable.Engraving == config)
                .Concat(new[] { source })
                .Distinct<Shape>(ReferenceEqualityComparer.Instance);
        }

        [SerializeMember(ReaderFunc = nameof(ReadOrderedProgram),
            WriterFunc = nameof(WriteOrderedProgram))]
        public ObjectEngravingProgram OrderedProgram
        {
            get => _OrderedProgram;
            set
            {
                // A null program is rejected outright; an equal program returns before SaveUndo,
                // so no undo entry is recorded.
                ArgumentNullException.ThrowIfNull(value);
                if (_OrderedProgram.Equals(value)) return;
                SaveUndo();
                _OrderedProgram = value;
                RaisePropertyChanged();
            }
        }

        internal PreparedObjectEditPart PrepareObjectEngravingProgramEdit(
            Topology.Model owner, Shape source, ObjectEngravingProgram program)
        {
            ArgumentNullException.ThrowIfNull(program);
            // Builds a single-field prepared edit for the one source, with history off and hatch
            // rotation left unchanged.
            return new PreparedConfiguration(owner, new[] { source }, this,
                new Dictionary<ObjectEditField, object>
                {
                    [ObjectEditField.OrderedProgram] = program,
                }, history: false,
                resetsHatchRotation: false);
        }

        private static void ValidateOrderedProgramEdit(
            ObjectEngravingProgram before, ObjectEngravingProgram after,
            Topology.Model owner, IEnumerable<Shape> sources)
        {
            // A legacy target program skips all stage validation.
            if (after.IsLegacy) return;
            bool TargetsSources(ObjectEngravingStage stage) =>
                sources.Any(source => source.IsObjectEngravingStageTarget(owner, stage));
            const ObjectProcessField cornerAngle =
                ObjectProcessField.LightKey | ObjectProcessField.LightKeyE;
            // Only the first ActiveStageCount stages are checked, and only those that outline or
            // fill and target at least one of the sources.
            for (int index = 0; index < after.ActiveStageCount; index++)
            {
                var stage = after.Stages[index];
                if (!stage.Parameters.Outline && !stage.Parameters.Fill) continue;
                if (!TargetsSources(stage)) continue;
                // Looks for the earlier active stage that a source matches by stage id; when the
                // earlier program is legacy there is no earlier stage to compare against.
                var beforeStage = before.IsLegacy ? null :
                    before.Stages.Take(before.ActiveStageCount)
                        .FirstOrDefault(previous => sources.Any(source =>
                            source.IsObjectEngravingStageTarget(owner, stage) &&
                            source.MatchesObjectEngravingReference(previous.StageId)));
                ObjectEngravingValues beforeValues;
                if (beforeStage == null)
                {
                    // A stage with no earlier counterpart is compared against its own parameters
                    // with overrides set to None, so any override it carries is validated as a
                    // change.
                    beforeValues = stage.Parameters;
                    beforeValues.Overrides = ObjectProcessField.None;
                }
                else beforeValues = beforeStage.Parameters;
                var afterValues = stage.Parameters;
                var beforeProcess = beforeValues;
                // The LightKey and LightKeyE override bits are removed from both sides for the
                // process check only. The delay check below still sees the full override flags.
                beforeProcess.Overrides &= ~cornerAngle;
                var afterProcess = afterValues;
                afterProcess.Overrides &= ~cornerAngle;
                ValidateChangedProcessValues(beforeProcess, afterProcess);
                ValidateChangedDelayValues(beforeValues, afterValues);
            }
        }

        private bool WriteOrderedProgram(Writer writer, SerializationContext context)
        {
            var text = _OrderedProgram.ToStorageString();
            // The program is stored as its storage string written in quoted form;
            // ReadOrderedProgram parses the same form back.
            writer.WriteQuotedString(ref text);
            return true;
        }

        private bool ReadOrderedProgram(Reader reader, SerializationContext context)
        {
            // Loading assigns the backing field directly rather than the property, so
            // deserialization records no undo and raises no change notification.
            _OrderedProgram = ObjectEngravingProgram.FromStorageString(
                reader.ReadQuotedString());
            return true;
        }
        /// <summary>
        /// Returns false when no edit changes anything, and in that case no undo change is opened.
        /// Every edit is validated before any value is installed, so a bad entry anywhere in the
        /// list aborts the whole batch unchanged.
        /// </summary>
        public static bool ApplyOwnedObject25D(
            Topology.Model owner, IReadOnlyList<Object25DParameterEdit> edits)
        {
            ArgumentNullException.ThrowIfNull(owner);
            ArgumentNullException.ThrowIfNull(edits);
            var seen = new Dictionary<Guid, Capture>();
            var ordered = new List<Capture>();
            foreach (var edit in edits)
            {
                ValidateOwned25D(owner, edit.Source, edit.Config);
                var before = Object25DParameterValues.Read(edit.Config);
                // The height must be finite only when it changes or when 2.5D is being switched
                // on. For example, a stored 1.5 with a requested NaN throws. Disabling an enabled
                // object whose stored height is already NaN passes, because double.Equals treats
                // NaN as equal to NaN.
                if ((!before.HeightMm.Equals(edit.Values.HeightMm) ||
                    (!before.Enabled && edit.Values.Enabled)) &&
                    !double.IsFinite(edit.Values.HeightMm))
                    throw new ArgumentOutOfRangeException(nameof(ProcessHeight));
                // Repeated edits for one configuration Guid must name the same object with
                // identical values, otherwise the batch throws; consistent repeats are allowed.
                if (seen.TryGetValue(edit.Config.Guid, out var existing))
                {
                    if (!ReferenceEquals(existing.Edit.Config, edit.Config) ||
                        existing.Edit.Values != edit.Values)
                        throw new InvalidOperationException(
                            "Conflicting 2.5D values target one configuration.");
                }
                else seen.Add(edit.Config.Guid, new Capture(edit, before));
                ordered.Add(new Capture(edit, before));
            }
            // Drops edits that leave the values as they were, then keeps only the first edit per
            // source Guid.
            var changes = ordered.Where(item => item.Before != item.Edit.Values)
                .GroupBy(item => item.Edit.Source.Guid)
                .Select(group => group.First()).ToArray();
            if (changes.Length == 0) return false;
            // The owned change scope stays open until the method returns; it is disposed by the
            // using declaration even if installation throws.
            using var change = owner.UndoHandler.BeginOwned25DChange(historyParticipant: false);
            // The undo record keeps each source Guid, configuration Guid and the values read
            // before the edit, which is what an undo restores.
            var undo = new Owned25DUndo(owner, changes.Select(item =>
                new State(item.Edit.Source.Guid, item.Edit.Config.Guid, item.Before)).ToArray());
            var publish = owner.UndoHandler.PrepareOwned25DChange(undo);
            // Values are written straight into the backing fields; the matching property
            // notifications are raised by PublishOwned25D only after the undo is published and the
            // document marked unsaved.
            foreach (var item in changes) item.Edit.Config.InstallOwned25D(item.Edit.Values);
            publish();
            owner.MarkAsUnsaved();
            PublishOwned25D(changes);
            return true;
        }

        private static void ValidateOwned25D(
            Topology.Model owner, Shape source, EngravingConfig config)
        {
            // Throws if any link is broken. The source must be engravable with exactly this
            // configuration, the configuration and the source's body must belong to the owner, and
            // the body, source and configuration must each resolve by Guid to the same instance. A
            // null owner, source or configuration also ends here in the exception.
            var body = source?.Body;
            if (owner == null || !(source is IEngravable engravable) ||
                config == null || engravable.Engraving != config ||
                config.OwnerDocument != owner || body?.Model != owner ||
                !owner.Contains(body) || owner.FindInstance(body.Guid) != body ||
                owner.FindInstance(source.Guid) != source ||
                owner.FindInstance(config.Guid) != config)
                throw new InvalidOperationException(
                    "The captured 2.5D object is no longer registered in its document.");
        }

        private void InstallOwned25D(Object25DParameterValues values)
        {
            _Enable25D = values.Enabled;
            _ProcessHeight = values.HeightMm;
        }

        private static void NotifyOwned25D(Action action)
        {
            // Logs a failing listener so that the remaining notifications still run after values
            // are already committed.
            try { action(); }
            catch (Exception ex)
            { Messages.Error("Committed 2.5D parameter refresh: " + ex.Message); }
        }

        private static void PublishOwned25D(Capture[] changes)
        {
            // Raises at most one notification per property per configuration Guid, and only for
            // the fields that actually changed.
            foreach (var item in changes.GroupBy(item => item.Edit.Config.Guid)
                .Select(group => group.First()))
            {
                var config = item.Edit.Config;
                if (item.Before.Enabled != item.Edit.Values.Enabled)
                    NotifyOwned25D(() => config.RaiseRuntimePropertyChanged(
                        nameof(Enable25D)));
                if (!item.Before.HeightMm.Equals(item.Edit.Values.HeightMm))
                    NotifyOwned25D(() => config.RaiseRuntimePropertyChanged(
                        nameof(ProcessHeight)));
            }
        }

        public static bool ApplyOwnedObjectThreeD(
            Topology.Model owner, IReadOnlyList<ObjectThreeDParameterEdit> edits)
        {
            ArgumentNullException.ThrowIfNull(owner);
            ArgumentNullException.ThrowIfNull(edits);
            // With history off, unchanged edits are dropped and the range checks apply; an empty
            // result means there is nothing to do and no undo is opened.
            var captures = PrepareThreeD(owner, edits, history: false);
            if (captures.Length == 0) return false;
            // Validate every prepared edit before touching state or undo.
            ValidateCylinderObjectEdits(captures.Select(capture =>
                capture.Edit.Config.PrepareObjectThreeDEdit(owner,
                    capture.Edit.Source, capture.Edit.Enabled, capture.Edit.Model)).ToArray());
            using var change = owner.UndoHandler.BeginOwned25DChange(
                historyParticipant: false);
            var undo = new OwnedThreeDUndo(owner,
                captures.Select(CaptureThreeDState).ToArray());
            var publishUndo = owner.UndoHandler.PrepareOwned25DChange(undo);
            // Caches are prepared for every shape sharing each edited configuration, not just the
            // sources, before any field changes.
            var caches = Shape.PrepareObjectEditCaches(captures.SelectMany(capture =>
                ThreeDConfigurationShapes(owner, capture.Edit.Source, capture.Edit.Config)));
            // InstallThreeD rolls fields and caches back on failure and rethrows, so the prepared
            // undo is never published for a half-applied batch.
            InstallThreeD(captures, caches);
            publishUndo();
            owner.MarkAsUnsaved();
            PublishThreeD(captures, caches);
            return true;
        }

        /// <summary>
        /// With revertOnFailure a changed model that fails the range checks does not abort the
        /// batch: that edit reverts to the configuration's current flag and model and is dropped
        /// like an unchanged one. Missing sources and conflicts among the kept edits still throw.
        /// </summary>
        private static ThreeDCapture[] PrepareThreeD(
            Topology.Model owner, IEnumerable<ObjectThreeDParameterEdit> edits, bool history = false,
            bool revertOnFailure = false)
        {
            var ordered = new List<ThreeDCapture>();
            var seen = new Dictionary<Guid, ThreeDCapture>();
            foreach (var edit in edits)
            {
                ValidateOwned25D(owner, edit.Source, edit.Config);
                // The stored and requested models are both passed through
                // CopyConfigurationValue(false); a null model stays null.
                var current = edit.Config._Model3D;
                var before = current?.CopyConfigurationValue(false);
                var requested = edit.Model?.CopyConfigurationValue(false);
                // An edit is unchanged when the enable flag matches and ThreeDModelsEqual finds
                // the settings identical.
                var unchanged = edit.Config._Enable3D == edit.Enabled &&
                    ThreeDModelsEqual(before, requested);
                // Range checks apply only when not recording history, when 3D is being enabled,
                // and when something changes, so a disable request is never range-checked. A slope
                // angle must be finite with magnitude below 90 (89.9 passes, -90 fails). Models
                // other than slope, box and custom need a finite positive radius, and a box needs
                // a finite positive thickness.
                if (!history && edit.Enabled && !unchanged && (requested == null ||
                    !double.IsFinite(requested.CenterX) || !double.IsFinite(requested.CenterY) ||
                    !double.IsFinite(requested.Rotation) || !double.IsFinite(requested.WorkHeight) ||
                    !Enum.IsDefined(requested.ZAlignment) ||
                    (requested is SlopeModel { SlopeAngle: var slopeAngle } &&
                        (!double.IsFinite(slopeAngle) || Math.Abs(slopeAngle) >= 90d)) ||
                    ((requested is not SlopeModel && requested is not BoxModel &&
                        requested is not CustomBackingModel) &&
                        (!double.IsFinite(requested.Radius) || requested.Radius <= 0d)) ||
                    (requested is BoxModel box && (!double.IsFinite(box.Thickness) ||
                        box.Thickness <= 0d))))
                {
                    if (!revertOnFailure)
                        throw new ArgumentOutOfRangeException(nameof(Model3D));
                    continue;
                }
                // The capture's edit carries the requested value in place of the caller's model
                // object.
                var installedEdit = edit;
                installedEdit.Model = requested;
                // The capture stores the configuration's previous flag, its live model for
                // rollback, the before value for undo and comparison, and a further
                // CopyConfigurationValue(false) result of the request as the value to install.
                var capture = new ThreeDCapture(installedEdit,
                    edit.Config._Enable3D, current,
                    before, requested?.CopyConfigurationValue(false));
                if (seen.TryGetValue(edit.Config.Guid, out var existing))
                {
                    // Repeats for one configuration must agree on object, flag and model settings;
                    // model equality is by ThreeDModelsEqual, so separate but identical models do
                    // not conflict.
                    if (!ReferenceEquals(existing.Edit.Config, edit.Config) ||
                        existing.Edit.Enabled != edit.Enabled ||
                        !ThreeDModelsEqual(existing.Edit.Model, requested))
                        throw new InvalidOperationException(
                            "Conflicting 3D values target one configuration.");
                }
                else seen.Add(edit.Config.Guid, capture);
                // In history mode unchanged edits are kept as well.
                if (!unchanged || history) ordered.Add(capture);
            }
            // Keeps the first capture per source Guid.
            return ordered.GroupBy(c => c.Edit.Source.Guid)
                .Select(g => g.First()).ToArray();
        }

        private static void InstallThreeD(ThreeDCapture[] captures,
            Shape.ObjectEditCacheState caches)
        {
            try
            {
                // Writes the backing fields once per configuration Guid and then clears the
                // prepared caches.
                foreach (var item in captures.GroupBy(c => c.Edit.Config.Guid)
                    .Select(g => g.First()))
                {
                    item.Edit.Config._Enable3D = item.Edit.Enabled;
                    item.Edit.Config._Model3D = item.Installed;
                }
                caches.Clear();
            }
            catch
            {
                // On any failure each capture's configuration gets back its previous flag and live
                // model, the caches are restored, and the exception propagates.
                foreach (var item in captures)
                {
                    item.Edit.Config._Enable3D = item.BeforeEnabled;
                    item.Edit.Config._Model3D = item.Original;
                }
                caches.Restore();
                throw;
            }
        }

        private static void NotifyThreeD(Action action)
        {
            try { action(); }
            catch (Exception ex)
            { Messages.Error("Committed 3D parameter refresh: " + ex.Message); }
        }

        private static void PublishThreeD(ThreeDCapture[] captures,
            Shape.ObjectEditCacheState caches)
        {
            try
            {
                foreach (var item in captures.GroupBy(c => c.Edit.Config.Guid).Select(g => g.First()))
                {
                    // The flag notification compares against the flag captured before
                    // installation; the model notification compares the before value with the
                    // requested one.
                    if (item.BeforeEnabled != item.Edit.Enabled)
                        NotifyThreeD(() => item.Edit.Config.RaiseRuntimePropertyChanged(nameof(Enable3D)));
                    if (!ThreeDModelsEqual(item.Before, item.Edit.Model))
                        NotifyThreeD(() => item.Edit.Config.RaiseRuntimePropertyChanged(nameof(Model3D)));
                }
                caches.Publish();
            }
            finally
            {
                // Invalidation guards are restored in finally, so they come back even if Publish
                // throws.
                caches.RestoreInvalidationGuards();
            }
        }

        /// <summary>
        /// The undo state is source Guid, configuration Guid, the previous enable flag and the
        /// before model value.
        /// </summary>
        private static OwnedThreeDState CaptureThreeDState(ThreeDCapture c) =>
            new(c.Edit.Source.Guid, c.Edit.Config.Guid, c.BeforeEnabled, c.Before);

        /// <summary>
        /// True for fill enabling, source curves used as hatch, and the style, start angle,
        /// increment angle and auto-rotate fields of the primary, second and third slots, plus
        /// enabling the second or third slot.
        /// </summary>
        private static bool ResetsHatchRotation(ObjectEditField key) => key is
            ObjectEditField.IsFillEnabled or
            ObjectEditField.Style or ObjectEditField.StartAngle or ObjectEditField.IncrementAngle or ObjectEditField.AutoRotateHatchAngle or
            ObjectEditField.UseSourceCurvesAsHatch or
            ObjectEditField.Slot2Style or ObjectEditField.Slot2StartAngle or ObjectEditField.Slot2IncrementAngle or ObjectEditField.Slot2AutoRotateHatchAngle or
            ObjectEditField.Slot3Style or ObjectEditField.Slot3StartAngle or ObjectEditField.Slot3IncrementAngle or ObjectEditField.Slot3AutoRotateHatchAngle or
            ObjectEditField.Slot2Enabled or ObjectEditField.Slot3Enabled;

        /// <summary>Captures the QR-module field values the property page edits.</summary>
        internal IReadOnlyDictionary<ObjectEditField, object> CaptureQrModuleValues()
            => QrModuleEditFields.ToDictionary(field => field, ReadObjectEditField);

        /// <summary>Prepares one atomic write for the property page's QR module fields.</summary>
        internal PreparedObjectEditPart PrepareQrModuleEdit(
            Topology.Model owner, TELVIBEX.Core.Shapes.Primitives.QrCode source,
            IReadOnlyDictionary<ObjectEditField, object> values)
        {
            ArgumentNullException.ThrowIfNull(values);
            // Only QR module fields and the four listed extra fields are accepted; any other key
            // throws before anything is built. An empty dictionary passes.
            if (values.Keys.Any(key =>
                !QrModuleEditFields.Contains(key) &&
                key is not (ObjectEditField.PointTime or
                ObjectEditField.ObjectProcessOverrides or
                ObjectEditField.SecondarySpeedMultiplier or
                ObjectEditField.InwardSpeedMultiplier)))
                throw new ArgumentException(
                    "A QR module page cannot write unrelated fields.", nameof(values));
            return new PreparedConfiguration(owner, new[] { source }, this, values,
                history: false, resetsHatchRotation: false);
        }
        internal long QrModuleParameterSignature
        {
            get
            {
                // With QR module engraving off, every configuration reports 0 whatever its other
                // settings.
                if (!UseQrModuleEngraving) return 0;
                // Each setting is folded into the running hash in a fixed order starting from a
                // fixed seed; reordering these calls changes every signature.
                var hash = 14695981039346656037UL;
                hash = _MixHatchSignature(hash, (int)EngravingStyle);
                hash = _MixHatchSignature(hash, QrModuleMargin);
                hash = _MixHatchSignature(hash, QrModuleSpacing); hash = _MixHatchSignature(hash, QrModuleInterleaved);
                hash = _MixHatchSignature(hash, QrSpiralInward); hash = _MixHatchSignature(hash, QrSpiralCounterClockwise);
                hash = _MixHatchSignature(hash, QrSpiralOuterRing); hash = _MixHatchSignature(hash, QrLineExtension);
                hash = _MixHatchSignature(hash, QrLineSkipRows); hash = _MixHatchSignature(hash, QrLineBidirectional);
                hash = _MixHatchSignature(hash, (int)FillStyle); hash = _MixHatchSignature(hash, FillCount);
                hash = _MixHatchSignature(hash, EffectiveHatchStartAngle); hash = _MixHatchSignature(hash, ProgressAngle);
                hash = _MixHatchSignature(hash, EnableLineConnect);
                // Custom tracks change the addressable modules and therefore
                // must change the signature as well.
                foreach (var track in CustomShapeTracks)
                {
                    // A presence flag is mixed for every track, so a null track still shifts the
                    // hash. The point count is mixed before the coordinates, so tracks whose
                    // points differ only in grouping do not collide.
                    hash = _MixHatchSignature(hash, track != null);
                    if (track == null) continue;
                    hash = _MixHatchSignature(hash, track.IsClosed);
                    hash = _MixHatchSignature(hash, track.IsPointCloud);
                    hash = _MixHatchSignature(hash, track.Points?.Count ?? 0);
                    if (track.Points != null) foreach (var point in track.Points)
                    { hash = _MixHatchSignature(hash, point.X); hash = _MixHatchSignature(hash, point.Y); hash = _MixHatchSignature(hash, point.Z); }
                }
                return (long)hash;
            }
        }
        [SerializeMember]
        public bool UseQrModuleEngraving
        {
            get => _UseQrModuleEngraving;
            // Turning this on or off also moves QrModuleParameterSignature between 0 and a hashed
            // value.
            set
            {
                if (_UseQrModuleEngraving == value) return;
                SaveUndo();
                _UseQrModuleEngraving = value;
                RaisePropertyChanged();
            }
        }

        [SerializeMember]
        public double QrModuleMargin
        {
            get => _QrModuleMargin;
            set
            {
                // Exact comparison: assigning the same double records no undo and raises no
                // change.
                if (_QrModuleMargin == value) return;
                SaveUndo();
                _QrModuleMargin = value;
                RaisePropertyChanged();
            }
        }
    }
}
