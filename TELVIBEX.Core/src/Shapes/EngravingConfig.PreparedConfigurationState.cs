/*
 * Supplies the undo and redo pieces for object-level edits of an engraving configuration, along
 * with the catalog of editable fields and a value type for QR track payloads. A ConfigurationState
 * stores the identities of the edit sources, the Guid of the target configuration and the field
 * values. Its Prepare resolves these against a Model and builds a PreparedConfiguration. That
 * object's RollbackRaw restores the earlier values, and its Publish raises property notifications
 * and invalidates the geometry runtime of each source. QrPatternSnapshot gives track lists value
 * equality through their serialized text, and Object25DValues reads the 2.5D pair from a
 * configuration.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Numerics;
using Clipper2Lib;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Resources;

namespace TELVIBEX.Core.Shapes
{
    /// <summary>
    /// Represents an engraving process configuration shape, storing and managing parameters for processing speed, power, frequency, pulse width, and execution passes.
    /// </summary>
    public partial class EngravingConfig : Shape
    {
        private sealed partial class PreparedConfiguration : PreparedObjectEditPart
        {
            /// <summary>
            /// Only fields that have an entry in Writes are reinstalled from Before, so fields this
            /// part never wrote are left alone. Every key in Writes needs a matching Before entry,
            /// or the indexer throws KeyNotFoundException. The auto-rotate mark counter is not part
            /// of the field dictionary, so it is restored separately from _RuntimeCount.
            /// </summary>
            internal override void RollbackRaw()
            {
                foreach (var key in Writes.Keys)
                    Config.InstallObjectEditField(key, Before[key]);
                Config._AutoRotateSuccessfulMarkCount = _RuntimeCount;
            }
            internal override void Publish()
            {
                // ObjectDelayOverrides is announced under the ObjectProcessOverrides property
                // name. Every other field uses its enum member name as the property name. All
                // notifications go through ObjectEditTransaction.Notify rather than being raised
                // directly.
                foreach (var key in Writes.Keys)
                    ObjectEditTransaction.Notify(() => Config.RaiseGeometryPropertyChanged(key == ObjectEditField.ObjectDelayOverrides ? nameof(Config.ObjectProcessOverrides) : key.ToString()));
                // Each resolved source gets its object-edit geometry runtime invalidated, using
                // the same Notify wrapper as the property changes.
                foreach (var source in Sources)
                    ObjectEditTransaction.Notify(source.InvalidateObjectEditGeometryRuntime);
            }
        }

        /// <summary>
        /// A history entry keeps identities and a Guid rather than live object references, so it
        /// can be resolved again against the model each time it is replayed.
        /// </summary>
        private sealed class ConfigurationState : ObjectEditState
        {
            private readonly ObjectEditSourceIdentity[] _Sources;
            private readonly Guid _Config;
            /// <summary>
            /// The field values are handed on unchanged to every PreparedConfiguration built from
            /// this state.
            /// </summary>
            private readonly Dictionary<ObjectEditField, object> _Values;
            internal ConfigurationState(
                ObjectEditSourceIdentity[] sources, Guid config, Dictionary<ObjectEditField, object> values)
            {
                _Sources = sources; _Config = config; _Values = values;
            }
            internal override PreparedObjectEditPart Prepare(Model owner)
            {
                // The `as` cast yields null when the instance is missing or is not an
                // EngravingConfig, and both cases end in InvalidOperationException.
                var target = owner.FindInstance(_Config) as EngravingConfig ?? throw new InvalidOperationException("The object configuration history target is missing.");
                // Each source identity is resolved with both the owning model and the target
                // configuration that was just found.
                return new PreparedConfiguration(
                    owner, _Sources.Select(id => id.Resolve(owner, target)),
                    target, _Values, true, false);
            }
        }
        /// <summary>
        /// Canonical immutable QR payload state.  Empty is represented by null or
        /// zero tracks; an explicit non-empty collection is preserved exactly.
        /// </summary>
        internal sealed class QrPatternSnapshot : IEquatable<QrPatternSnapshot>
        {
            /// <summary>
            /// Null or zero-count input to Capture returns this one shared instance instead of
            /// allocating a new snapshot.
            /// </summary>
            private static readonly QrPatternSnapshot Empty =
                new QrPatternSnapshot(Array.Empty<LaserTrack>());

            private readonly LaserTrack[] _Tracks;
            private readonly string _Identity;

            /// <summary>
            /// Tracks are deep-cloned so later changes to the caller's tracks cannot alter the
            /// snapshot, and null entries stay null. The identity joins each track's geometry-scope
            /// serialization with newlines, writing "&lt;null&gt;" for null entries. For example,
            /// tracks [A, null] give A's text, then a newline, then "&lt;null&gt;", so the order of
            /// tracks is significant.
            /// </summary>
            private QrPatternSnapshot(IEnumerable<LaserTrack> tracks)
            {
                _Tracks = tracks
                    .Select(track => track?.DeepClone()).ToArray();
                _Identity = string.Join(
                    "\n",
                    _Tracks.Select(track => track == null ? "<null>"
                        : Serializer.Serialize(track, new SerializationContext(
                            SerializationScope.Geometry))));
            }
            /// <summary>
            /// Any non-empty collection is kept exactly as given, including its order and null
            /// entries.
            /// </summary>
            internal static QrPatternSnapshot Capture(
                IReadOnlyCollection<LaserTrack> tracks)
                => tracks == null || tracks.Count == 0 ? Empty : new QrPatternSnapshot(tracks);
            /// <summary>
            /// Each call returns fresh deep clones, so callers cannot change the stored tracks
            /// through the returned list.
            /// </summary>
            internal List<LaserTrack> CloneTracks()
                => _Tracks.Select(track => track?.DeepClone()).ToList();
            /// <summary>
            /// Only the identity strings are compared. Two separately captured snapshots with
            /// identical serialized tracks in the same order are equal, while the same tracks in a
            /// different order are not.
            /// </summary>
            public bool Equals(QrPatternSnapshot other) =>
                other != null && _Identity == other._Identity;
            public override bool Equals(object obj) =>
                obj is QrPatternSnapshot pattern && Equals(pattern);
            /// <summary>
            /// The hash uses the same identity string with ordinal comparison, which keeps it
            /// consistent with Equals.
            /// </summary>
            public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(_Identity);
        }
        /// <summary>
        /// Unified object-level edit fields
        /// </summary>
        internal enum ObjectEditField
        {
            // === Basic parameters ===
            Speed,
            Power,
            Frequency,
            PulseWidth,
            Passes,
            CarvingsPasses,
            PointTime,
            IsOutlineEnabled,
            IsFillEnabled,
            FillBeforeOutline,
            /// <summary>
            /// A field's member name is also the property name that Publish announces, except for
            /// ObjectDelayOverrides, which is announced under this member's name.
            /// </summary>
            ObjectProcessOverrides,
            OrderedProgram,
            ObjectDelayOverrides,
            PolyDelay,
            StartDelay,
            EndDelay,
            HatchDelay,
            JumpSpeed,
            JumpDelay,

            // === Fill hatch parameters ===
            Style,
            HatchSpacing,
            StartAngle,
            IncrementAngle,
            HatchOffset,
            HatchEndOffset,
            LineShorten,
            HatchCount,
            AutoRotateHatchAngle,
            DistributeEvenly,
            OutlineMargin,
            OptimizedSnakeConnectionToleranceRatio,
            FillEdgeOnce,
            CrossFill,
            CalculateAsWhole,
            OffsetStrategy,
            ReverseFillDirection,
            LoopCount,
            LoopSpacing,
            HatchCalculationAccuracy,
            HatchSourceAttribute,
            UseSourceCurvesAsHatch,
            HatchPenNumber,
            HatchColor,

            // === Slot2 fill hatch parameters ===
            Slot2Style,
            Slot2StartAngle,
            Slot2HatchSpacing,
            Slot2OutlineMargin,
            Slot2OptimizedSnakeConnectionToleranceRatio,
            Slot2HatchOffset,
            Slot2HatchEndOffset,
            Slot2IncrementAngle,
            Slot2AutoRotateHatchAngle,
            Slot2LineShorten,
            Slot2LoopSpacing,
            Slot2LoopCount,
            Slot2FillEdgeOnce,
            Slot2CrossFill,
            Slot2DistributeEvenly,
            Slot2CalculationAccuracy,
            Slot2SourceAttribute,
            Slot2PenNumber,
            Slot2HatchColor,

            // === Slot3 fill hatch parameters ===
            Slot3Style,
            Slot3StartAngle,
            Slot3HatchSpacing,
            Slot3OutlineMargin,
            Slot3OptimizedSnakeConnectionToleranceRatio,
            Slot3HatchOffset,
            Slot3HatchEndOffset,
            Slot3IncrementAngle,
            Slot3AutoRotateHatchAngle,
            Slot3LineShorten,
            Slot3LoopSpacing,
            Slot3LoopCount,
            Slot3FillEdgeOnce,
            Slot3CrossFill,
            Slot3DistributeEvenly,
            Slot3CalculationAccuracy,
            Slot3SourceAttribute,
            Slot3PenNumber,
            Slot3HatchColor,
            ActiveFillSlot,
            DisplayFillSlot,
            Slot2Enabled,
            Slot3Enabled,

            // === QR / Lattice engraving ===
            UseQrModuleEngraving,
            EngravingStyle,
            QrModuleMargin,
            QrModuleSpacing,
            QrModuleInterleaved,
            QrSpiralInward,
            QrSpiralCounterClockwise,
            QrSpiralOuterRing,
            QrLineExtension,
            QrLineSkipRows,
            QrLineBidirectional,

            FillStyle,
            FillCount,
            ProgressAngle,
            EnableLineConnect,
            CustomShapeTracks,
            SecondarySpeedMultiplier,
            InwardSpeedMultiplier,
        }
    }

    /// <summary>
    /// Canonical object-level 2.5D configuration.
    /// </summary>
    public readonly record struct Object25DValues(
        bool Enabled,
        double Height)
    {
        /// <summary>
        /// The values are captured at call time, and later changes to the configuration do not
        /// affect the returned struct. A null config throws NullReferenceException.
        /// </summary>
        public static Object25DValues Read(EngravingConfig config)
            => new(config.Enable25D, config.ProcessHeight);
    }
}
