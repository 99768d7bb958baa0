/*
 * Prepares reversible edits to an engraving configuration's 2.5D settings (enable flag and process
 * height) and its 3D backing model. Each prepared part snapshots the current values when it is
 * built and validates the edit at once. ValidateBeforeInstall rechecks that the live values still
 * match the snapshot. InstallRaw and RollbackRaw then swap fields without notifications, and
 * Publish queues change events afterwards. CaptureUndoState yields a state whose Prepare rebuilds
 * a part in history mode from the old values. Owned25DUndo restores a group of 2.5D values in two
 * phases, and CustomSurfaceEditPreparation disposes its per-entry work and preview objects.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Numerics;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core.Auxiliary;
using System.Runtime.CompilerServices;
using TELVIBEX.Core.Topology;
using Occt = TELVIBEX.Occt;

namespace TELVIBEX.Core.Shapes
{
    public partial class EngravingConfig: Shape
    {
        internal sealed partial class CustomSurfaceEditPreparation : IDisposable
        {
            /// <summary>
            /// One entry per prepared item; Dispose walks these to release work objects and any
            /// seeded geometry.
            /// </summary>
            private readonly List<Entry> _entries = new();
            private readonly Dictionary<Solid, SurfaceWorkpiecePreviewPreparation> _previews = new();

            /// <summary>
            /// Disposes each entry's Work. Unless the preparation was committed, it also takes each
            /// seed back out of the installed model before disposing it. Both collections are then
            /// cleared, so a repeated Dispose finds nothing left to release.
            /// </summary>
            public void Dispose()
            {
                foreach (var entry in _entries)
                {
                    entry.Work.Dispose();
                    if (!_committed && entry.Seed != null)
                    {
                        // The removal key is InstalledSource when set, otherwise Source. If
                        // Installed is null, the removal is skipped, but the seed is still
                        // disposed.
                        entry.Installed?.RemovePreparedGeometry(
                            entry.InstalledSource ?? entry.Source,
                            entry.Seed);
                        entry.Seed.Dispose();
                    }
                }
                _entries.Clear();
                foreach (var preview in _previews.Values)
                    preview.Dispose();
                _previews.Clear();
            }

            /// <summary>
            /// Mutable per-item record holding the source and target shapes, their revisions and
            /// poses, the original and installed backing models, the mapping work and the seed
            /// geometry.
            /// </summary>
            private sealed class Entry
            {
                internal Shape Source;
                internal Shape TargetShape;
                internal Shape InstalledSource;
                internal Body SourceBody;
                internal Body Target;
                internal Model Owner;
                internal long SourceRevision;
                internal long TargetRevision;
                internal Occt.Trsf SourcePose;
                internal Occt.Trsf TargetPose;
                internal bool Enabled;
                internal EngravingConfig Configuration;
                internal BackingModel Original;
                internal BackingModel OriginalValue;
                internal CustomBackingModel Settings;
                internal CustomBackingModel Installed;
                internal SurfaceMappingPreparation Work;
                internal PreparedSurfaceDocumentGeometry Seed;
            }
        }

        private sealed class Prepared25D : PreparedObjectEditPart
        {
            private readonly Shape _Source;
            private readonly EngravingConfig _Config;
            private readonly Object25DValues _Before;
            private readonly Object25DValues _After;
            private readonly bool _History;

            internal override Model Owner { get; }
            /// <summary>
            /// The "/25d" suffix keeps this part's key distinct from the "/3d" key of the 3D part
            /// for the same configuration.
            /// </summary>
            internal override string TargetKey => _Config.Guid + "/25d";
            internal override bool IsNoOp => _Before == _After;
            internal override IEnumerable<Shape> AffectedShapes
            {
                get { yield return _Source; }
            }

            internal Prepared25D(
                Model owner,
                Shape source,
                EngravingConfig config,
                Object25DValues values,
                bool history = false)
            {
                Owner = owner;
                _Source = source;
                _Config = config;
                _History = history;
                // The target is validated before _Before is read, so the snapshot comes from a
                // validated target.
                config.ValidateObjectEditTarget(owner, source);
                _Before = Object25DValues.Read(config);
                _After = values;
                // Running validation in the constructor makes a bad height fail while the edit is
                // being prepared, not only at install.
                ValidateBeforeInstall();
            }

            internal override void ValidateBeforeInstall()
            {
                _Config.ValidateObjectEditTarget(Owner, _Source);
                // The live values must still equal the snapshot; any change made after preparation
                // aborts the edit.
                if (Object25DValues.Read(_Config) != _Before)
                    throw new InvalidOperationException("The prepared 2.5D parameters changed before application.");
                // Finiteness is enforced only for non-history edits and only when the height
                // changes or 2.5D is being switched on. Equals treats NaN as equal to NaN. So
                // Before {true, NaN} to After {true, NaN} passes, while Before {false, NaN} to
                // After {true, NaN} throws.
                if (!_History &&
                    (!_Before.Height.Equals(_After.Height) ||
                    (!_Before.Enabled && _After.Enabled)) &&
                    !double.IsFinite(_After.Height))
                {
                    throw new ArgumentOutOfRangeException(nameof(ProcessHeight));
                }
            }

            /// <summary>
            /// Matches on the same configuration instance and equal target values; the source shape
            /// is not compared.
            /// </summary>
            internal override bool HasSameResult(PreparedObjectEditPart other)
            {
                return other is Prepared25D values &&
                    ReferenceEquals(values._Config, _Config) &&
                    values._After == _After;
            }

            /// <summary>
            /// The undo state carries _Before, so preparing it later writes the pre-edit values
            /// back.
            /// </summary>
            internal override ObjectEditState CaptureUndoState()
            {
                return new Object25DState(
                    ObjectEditSourceIdentity.Capture(_Source),
                    _Config.Guid,
                    _Before);
            }

            /// <summary>
            /// Applies the target values to the clone resolved by Guid, and silently does nothing
            /// if that entity is missing or is not an EngravingConfig.
            /// </summary>
            internal override void ProjectToClone(Func<Guid, Entity> resolve)
            {
                if (resolve(_Config.Guid) is not EngravingConfig config)
                    return;
                config._Enable25D = _After.Enabled;
                config._ProcessHeight = _After.Height;
            }

            /// <summary>
            /// Both raw paths write fields directly with no events; Publish raises them separately.
            /// </summary>
            internal override void InstallRaw() => Install(_After);
            internal override void RollbackRaw() => Install(_Before);

            private void Install(Object25DValues values)
            {
                _Config._Enable25D = values.Enabled;
                _Config._ProcessHeight = values.Height;
            }

            /// <summary>
            /// Raises one notification per property that actually changed, using the same
            /// NaN-tolerant Equals comparison for height.
            /// </summary>
            internal override void Publish()
            {
                if (_Before.Enabled != _After.Enabled)
                    ObjectEditTransaction.Notify(
                        () => _Config.RaiseGeometryPropertyChanged(nameof(Enable25D)));
                if (!_Before.Height.Equals(_After.Height))
                    ObjectEditTransaction.Notify(
                        () => _Config.RaiseGeometryPropertyChanged(nameof(ProcessHeight)));
            }
        }

        /// <summary>
        /// Resolves the configuration by Guid in the given owner and throws if it is missing. It
        /// rebuilds the part with history set, which skips the finiteness check.
        /// </summary>
        private sealed class Object25DState(
            ObjectEditSourceIdentity source,
            Guid config,
            Object25DValues values) : ObjectEditState
        {
            internal override PreparedObjectEditPart Prepare(Model owner)
            {
                EngravingConfig target = owner.FindInstance(config) as EngravingConfig
                    ?? throw new InvalidOperationException("The 2.5D history target is missing.");
                return new Prepared25D(owner, source.Resolve(owner, target), target, values, true);
            }
        }

        /// <summary>
        /// Keeps four models. _OriginalModel is the live reference before the edit and is restored
        /// on rollback. _Before is an id-preserving copy used for comparison and undo. _After is
        /// the requested value, and _InstalledModel is a further copy that is actually assigned on
        /// install.
        /// </summary>
        private sealed class PreparedThreeD : PreparedObjectEditPart
        {
            private readonly Shape _Source;
            private readonly EngravingConfig _Config;
            private readonly bool _BeforeEnabled;
            private readonly bool _AfterEnabled;
            private readonly bool _History;
            private readonly BackingModel _Before;
            private readonly BackingModel _After;
            private readonly BackingModel _OriginalModel;
            private readonly BackingModel _InstalledModel;
            internal EngravingConfig Configuration => _Config;
            internal Shape Source => _Source;
            internal bool IsHistory => _History;
            internal bool AfterEnabled => _AfterEnabled;
            internal BackingModel AfterModel => _After;

            internal override void ProjectToClone(Func<Guid, Entity> resolve)
            {
                if (resolve(_Config.Guid) is not EngravingConfig config)
                    return;
                config._Enable3D = _AfterEnabled;
                // The clone receives the result of CopyConfigurationValue with preserveId false,
                // not the _After instance itself.
                config._Model3D = _After?.CopyConfigurationValue(false);
            }

            /// <summary>
            /// Assigns the same _InstalledModel instance that InstallRaw installs.
            /// </summary>
            internal void ProjectScope(EngravingConfig target)
            {
                target._Enable3D = _AfterEnabled;
                target._Model3D = _InstalledModel;
            }

            internal override Model Owner { get; }
            internal override string TargetKey => _Config.Guid + "/3d";
            /// <summary>
            /// The edit is a no-op only if both the enabled flag and the model value are unchanged.
            /// </summary>
            internal override bool IsNoOp => _BeforeEnabled == _AfterEnabled && ThreeDModelsEqual(_Before, _After);
            /// <summary>
            /// Recomputed through ThreeDConfigurationShapes on every read.
            /// </summary>
            internal override IEnumerable<Shape> AffectedShapes =>
                ThreeDConfigurationShapes(
                    Owner, _Source, _Config);

            internal PreparedThreeD(
                Model owner,
                Shape source,
                EngravingConfig config,
                bool enabled,
                BackingModel model,
                bool history = false)
            {
                Owner = owner;
                _Source = source;
                _Config = config;
                _History = history;
                config.ValidateObjectEditTarget(owner, source);
                _BeforeEnabled = config._Enable3D;
                _OriginalModel = config._Model3D;
                _Before = config._Model3D?.CopyConfigurationValue(preserveId: true);
                // For a non-history edit whose requested model equals the current one, the current
                // model is copied with ids preserved, so the no-op keeps identities. History edits
                // also preserve ids, while any other new model is copied with preserveId false.
                bool reuseBefore = !history && ThreeDModelsEqual(config._Model3D, model);
                _AfterEnabled = enabled;
                _After = (reuseBefore ? config._Model3D : model)?
                    .CopyConfigurationValue(preserveId: history || reuseBefore);
                // The installed model is a second copy, so _After is never handed to the
                // configuration.
                _InstalledModel = _After?.CopyConfigurationValue(preserveId: true);
                ValidateBeforeInstall();
            }

            internal override void ValidateBeforeInstall()
            {
                _Config.ValidateObjectEditTarget(Owner, _Source);
                // Three checks run here: the enabled flag, the same model instance, and value
                // equality with the snapshot. The last one catches an in-place change to the same
                // instance.
                if (_BeforeEnabled != _Config._Enable3D ||
                    !ReferenceEquals(_OriginalModel, _Config._Model3D) ||
                    !ThreeDModelsEqual(_Before, _Config._Model3D))
                {
                    throw new InvalidOperationException("The 3D source changed before application.");
                }
                // History replays, disabling edits and no-ops skip the range checks below.
                if (_History || !_AfterEnabled || IsNoOp)
                    return;
                // A null model is invalid when enabling. Radius must be finite and above 0 only
                // for types other than slope, box, custom and frustum. A slope needs an angle
                // below 90 in magnitude, so SlopeAngle 90 fails. A frustum needs a bottom radius
                // of at least 0.001, so 0.0005 fails, and a top radius of at least 0. Cone and
                // half-pipe lengths must be at least 0, and box thickness must be above 0.
                bool invalid = _After == null ||
                    !double.IsFinite(_After.CenterX) ||
                    !double.IsFinite(_After.CenterY) ||
                    !double.IsFinite(_After.Rotation) ||
                    !double.IsFinite(_After.WorkHeight) ||
                    !Enum.IsDefined(_After.ZAlignment) ||
                    (_After is SlopeModel invalidSlope &&
                        (!double.IsFinite(invalidSlope.SlopeAngle) ||
                         Math.Abs(invalidSlope.SlopeAngle) >= 90d)) ||
                    (_After is not SlopeModel and not BoxModel and
                        not CustomBackingModel and not FrustumModel &&
                        (!double.IsFinite(_After.Radius) || _After.Radius <= 0d)) ||
                    (_After is FrustumModel invalidFrustum &&
                        (!double.IsFinite(invalidFrustum.BottomRadius) ||
                         invalidFrustum.BottomRadius < 0.001 ||
                         !double.IsFinite(invalidFrustum.TopRadius) ||
                         invalidFrustum.TopRadius < 0)) ||
                    (_After is ConeModel invalidCone &&
                        (!double.IsFinite(invalidCone.AxialLength) ||
                         invalidCone.AxialLength < 0)) ||
                    (_After is HalfPipeModel invalidPipe &&
                        (!double.IsFinite(invalidPipe.AxialLength) ||
                         invalidPipe.AxialLength < 0)) ||
                    (_After is BoxModel invalidBox &&
                        (!double.IsFinite(invalidBox.Thickness) ||
                         invalidBox.Thickness <= 0d));
                if (invalid)
                    throw new ArgumentOutOfRangeException(nameof(Model3D));
            }

            /// <summary>
            /// Matches the same configuration instance, the same target flag and an equal target
            /// model.
            /// </summary>
            internal override bool HasSameResult(PreparedObjectEditPart other)
            {
                return other is PreparedThreeD values &&
                    ReferenceEquals(values._Config, _Config) &&
                    values._AfterEnabled == _AfterEnabled &&
                    ThreeDModelsEqual(values._After, _After);
            }

            internal override ObjectEditState CaptureUndoState()
            {
                return new ThreeDState(
                    ObjectEditSourceIdentity.Capture(_Source),
                    _Config.Guid,
                    _BeforeEnabled,
                    _Before);
            }

            /// <summary>
            /// Installs _InstalledModel rather than _After, keeping _After owned by this part.
            /// </summary>
            internal override void InstallRaw()
            {
                _Config._Enable3D = _AfterEnabled;
                _Config._Model3D = _InstalledModel;
            }

            /// <summary>
            /// Restores the exact instance that was present before, not the _Before copy.
            /// </summary>
            internal override void RollbackRaw()
            {
                _Config._Enable3D = _BeforeEnabled;
                _Config._Model3D = _OriginalModel;
            }

            /// <summary>
            /// As in the 2.5D part, only changed properties are announced, and the model is
            /// compared by value.
            /// </summary>
            internal override void Publish()
            {
                if (_BeforeEnabled != _AfterEnabled)
                {
                    ObjectEditTransaction.Notify(() =>
                        _Config.RaiseGeometryPropertyChanged(nameof(Enable3D)));
                }
                if (!ThreeDModelsEqual(_Before, _After))
                {
                    ObjectEditTransaction.Notify(() =>
                        _Config.RaiseGeometryPropertyChanged(nameof(Model3D)));
                }
            }
        }

        /// <summary>
        /// Stores the result of CopyConfigurationValue taken when the state is built, not the
        /// passed reference.
        /// </summary>
        private sealed class ThreeDState(
            ObjectEditSourceIdentity source,
            Guid config,
            bool enabled,
            BackingModel model) : ObjectEditState
        {
            private readonly BackingModel _Model = model?.CopyConfigurationValue(preserveId: true);

            internal override PreparedObjectEditPart Prepare(Model owner)
            {
                EngravingConfig target = owner.FindInstance(config) as EngravingConfig
                    ?? throw new InvalidOperationException("3D history target missing.");
                // With history true, reuseBefore is false, the copy preserves ids, and range
                // validation is skipped.
                return new PreparedThreeD(owner, source.Resolve(owner, target), target, enabled, _Model, true);
            }
        }

        /// <summary>
        /// Pairs the edit to apply with the configuration's values read just before restoring,
        /// which feed the inverse.
        /// </summary>
        private sealed record Capture(Object25DParameterEdit Edit, Object25DParameterValues Before);
        /// <summary>
        /// Identifies the shape and configuration by Guid, so they are re-resolved in the owning
        /// model at restore time.
        /// </summary>
        private readonly record struct State(Guid Source, Guid Config, Object25DParameterValues Values);

        /// <summary>
        /// Restores a group of 2.5D values in two phases: PrepareRestore resolves and validates,
        /// then Restore installs.
        /// </summary>
        private sealed class Owned25DUndo : UndoAction, IOwned25DRestorePlan
        {
            private readonly Model _Owner;
            private readonly State[] _States;
            private Capture[] _RestoreCaptures;
            private Owned25DUndo _RestoreInverse;
            internal Owned25DUndo(Model owner, State[] states)
            {
                _Owner = owner;
                _States = states;
                // The action is tied to the owning document's Guid.
                InstanceGuid = owner.Guid;
            }

            /// <summary>
            /// Rejects a different document or undo handler. It resolves and validates every state
            /// before anything is installed, and builds the inverse from the current values so the
            /// restore can itself be undone.
            /// </summary>
            public void PrepareRestore(Entity instance, UndoHandler undoHandler)
            {
                if (!ReferenceEquals(instance, _Owner) ||
                    !ReferenceEquals(undoHandler, _Owner.UndoHandler))
                {
                    throw new InvalidOperationException(
                        "The 2.5D history belongs to another document.");
                }
                _RestoreCaptures = _States.Select(state =>
                {
                    Shape shape = _Owner.FindInstance(state.Source) as Shape;
                    EngravingConfig configuration = _Owner.FindInstance(state.Config) as EngravingConfig;
                    ValidateOwned25D(_Owner, shape, configuration);
                    return new Capture(
                        new Object25DParameterEdit(shape, configuration, state.Values),
                        Object25DParameterValues.Read(configuration));
                }).ToArray();
                _RestoreInverse = new Owned25DUndo(_Owner, _RestoreCaptures.Select(item =>
                    new State(item.Edit.Source.Guid, item.Edit.Config.Guid, item.Before)).ToArray());
                // Reserves room for the inverse, which Restore later adds.
                undoHandler.ReserveOwned25DInverse();
            }

            public override void Restore(Entity instance, UndoHandler undoHandler)
            {
                // Restore requires a preceding PrepareRestore.
                if (_RestoreCaptures is null || _RestoreInverse is null)
                {
                    throw new InvalidOperationException(
                        "The 2.5D restore was not prepared before history restoration.");
                }
                using (undoHandler.BeginOwned25DChange(true))
                {
                    Capture[] restore = _RestoreCaptures;
                    Owned25DUndo inverse = _RestoreInverse;
                    // The prepared data are cleared before installing, so a second Restore without
                    // a new PrepareRestore throws.
                    _RestoreCaptures = null;
                    _RestoreInverse = null;
                    undoHandler.AddOwned25DInverse(inverse);
                    // Restore data were already validated by PrepareRestore.
                    foreach (Capture item in restore)
                        item.Edit.Config.InstallOwned25D(item.Edit.Values);
                    // The document is flagged as unsaved once the whole group is installed.
                    _Owner.MarkAsUnsaved();
                    // Notifications run only after the complete group has been installed.
                    PublishOwned25D(restore);
                }
            }
        }

        /// <summary>
        /// Groups a 3D edit with the enabled flag, original instance, before copy and installed
        /// copy, mirroring the fields PreparedThreeD keeps.
        /// </summary>
        private sealed record ThreeDCapture(
            ObjectThreeDParameterEdit Edit,
            bool BeforeEnabled,
            BackingModel Original,
            BackingModel Before,
            BackingModel Installed);

        private readonly partial record struct OwnedThreeDState(
            Guid Source,
            Guid Config,
            bool Enabled,
            BackingModel Model);
    }
}
