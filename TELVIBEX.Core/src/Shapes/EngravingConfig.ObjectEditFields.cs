/*
 * Gives uniform access to this engraving configuration's private fields through an ObjectEditField
 * key. ReadObjectEditField returns a field's current value boxed as object, and
 * InstallObjectEditField unboxes a value of the matching type back into that field, so a value
 * read for a key can later be installed under the same key. The single _ObjectProcessOverrides
 * flags field is exposed as two keys: the six delay-group flags, and everything else. Writing
 * either key leaves the other key's bits in place. ApplyObjectEngraving hands one edit, built by
 * PrepareObjectEngravingEdit, to ObjectEditTransaction.Apply, while the private helpers check the
 * edit target, range-check changed process values, copy process values in and bound the product of
 * pass counts.
 */
using System;
using System.Linq;
using TELVIBEX.Common;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Topology;
namespace TELVIBEX.Core.Shapes
{
    /// <summary>
    /// 雕刻配置类
    /// </summary>
    public partial class EngravingConfig : Shape
    {
        /// <summary>
        /// Every arm returns the field boxed, so the result's runtime type is the field's type, and
        /// InstallObjectEditField casts each key back to exactly that type. The two override keys
        /// are masked views of one flags field. For example, with overrides holding Speed |
        /// StartDelay, ObjectProcessOverrides reads back Speed and ObjectDelayOverrides reads back
        /// StartDelay. CustomShapeTracks is read through QrPatternSnapshot.Capture rather than by
        /// returning the field itself. An unlisted key throws ArgumentOutOfRangeException naming
        /// key.
        /// </summary>
        private object ReadObjectEditField(ObjectEditField key) => key switch
        {
            ObjectEditField.OrderedProgram => _OrderedProgram,
            ObjectEditField.Speed => _Speed,
            ObjectEditField.Power => _Power,
            ObjectEditField.Frequency => _Frequency,
            ObjectEditField.PulseWidth => _PulseWidth,
            ObjectEditField.Passes => _Passes,
            ObjectEditField.CarvingsPasses => _CarvingsPasses,
            ObjectEditField.PointTime => _PointTime,
            ObjectEditField.IsOutlineEnabled => _IsOutlineEnabled,
            ObjectEditField.IsFillEnabled => _IsFillEnabled,
            ObjectEditField.FillBeforeOutline => _FillBeforeOutline,
            ObjectEditField.ObjectProcessOverrides =>
                _ObjectProcessOverrides & ~(ObjectProcessField.StartDelay
                    | ObjectProcessField.EndDelay | ObjectProcessField.HatchDelay
                    | ObjectProcessField.JumpSpeed | ObjectProcessField.JumpDelay
                    | ObjectProcessField.PolyDelay),
            ObjectEditField.ObjectDelayOverrides =>
                _ObjectProcessOverrides & (ObjectProcessField.StartDelay
                    | ObjectProcessField.EndDelay | ObjectProcessField.HatchDelay
                    | ObjectProcessField.JumpSpeed | ObjectProcessField.JumpDelay
                    | ObjectProcessField.PolyDelay),
            ObjectEditField.PolyDelay => _PolyDelay,
            ObjectEditField.StartDelay => _StartDelay,
            ObjectEditField.EndDelay => _EndDelay,
            ObjectEditField.HatchDelay => _HatchDelay,
            ObjectEditField.JumpSpeed => _JumpSpeed,
            ObjectEditField.JumpDelay => _JumpDelay,
            ObjectEditField.Style => _Style,
            ObjectEditField.HatchSpacing => _HatchSpacing,
            ObjectEditField.StartAngle => _StartAngle,
            ObjectEditField.IncrementAngle => _IncrementAngle,
            ObjectEditField.HatchOffset => _HatchOffset,
            ObjectEditField.HatchEndOffset => _HatchEndOffset,
            ObjectEditField.LineShorten => _LineShorten,
            ObjectEditField.HatchCount => _HatchCount,
            ObjectEditField.AutoRotateHatchAngle => _AutoRotateHatchAngle,
            ObjectEditField.DistributeEvenly => _DistributeEvenly,
            ObjectEditField.OutlineMargin => _OutlineMargin,
            ObjectEditField.OptimizedSnakeConnectionToleranceRatio => _OptimizedSnakeConnectionToleranceRatio,
            ObjectEditField.FillEdgeOnce => _FillEdgeOnce,
            ObjectEditField.CrossFill => _CrossFill,
            ObjectEditField.CalculateAsWhole => _CalculateAsWhole,
            ObjectEditField.OffsetStrategy => _OffsetStrategy,
            ObjectEditField.ReverseFillDirection => _ReverseFillDirection,
            ObjectEditField.LoopCount => _LoopCount,
            ObjectEditField.LoopSpacing => _LoopSpacing,
            ObjectEditField.HatchCalculationAccuracy => _HatchCalculationAccuracy,
            ObjectEditField.HatchSourceAttribute => _HatchSourceAttribute,
            ObjectEditField.UseSourceCurvesAsHatch => _UseSourceCurvesAsHatch,
            ObjectEditField.HatchPenNumber => _HatchPenNumber,
            ObjectEditField.HatchColor => _HatchColor,
            ObjectEditField.Slot2Style => _Slot2Style,
            ObjectEditField.Slot2StartAngle => _Slot2StartAngle,
            ObjectEditField.Slot2HatchSpacing => _Slot2HatchSpacing,
            ObjectEditField.Slot2OutlineMargin => _Slot2OutlineMargin,
            ObjectEditField.Slot2OptimizedSnakeConnectionToleranceRatio => _Slot2OptimizedSnakeConnectionToleranceRatio,
            ObjectEditField.Slot2HatchOffset => _Slot2HatchOffset,
            ObjectEditField.Slot2HatchEndOffset => _Slot2HatchEndOffset,
            ObjectEditField.Slot2IncrementAngle => _Slot2IncrementAngle,
            ObjectEditField.Slot2AutoRotateHatchAngle => _Slot2AutoRotateHatchAngle,
            ObjectEditField.Slot2LineShorten => _Slot2LineShorten,
            ObjectEditField.Slot2LoopSpacing => _Slot2LoopSpacing,
            ObjectEditField.Slot2LoopCount => _Slot2LoopCount,
            ObjectEditField.Slot2FillEdgeOnce => _Slot2FillEdgeOnce,
            ObjectEditField.Slot2CrossFill => _Slot2CrossFill,
            ObjectEditField.Slot2DistributeEvenly => _Slot2DistributeEvenly,
            ObjectEditField.Slot2CalculationAccuracy => _Slot2CalculationAccuracy,
            ObjectEditField.Slot2SourceAttribute => _Slot2SourceAttribute,
            ObjectEditField.Slot2PenNumber => _Slot2PenNumber,
            ObjectEditField.Slot2HatchColor => _Slot2HatchColor,
            ObjectEditField.Slot3Style => _Slot3Style,
            ObjectEditField.Slot3StartAngle => _Slot3StartAngle,
            ObjectEditField.Slot3HatchSpacing => _Slot3HatchSpacing,
            ObjectEditField.Slot3OutlineMargin => _Slot3OutlineMargin,
            ObjectEditField.Slot3OptimizedSnakeConnectionToleranceRatio => _Slot3OptimizedSnakeConnectionToleranceRatio,
            ObjectEditField.Slot3HatchOffset => _Slot3HatchOffset,
            ObjectEditField.Slot3HatchEndOffset => _Slot3HatchEndOffset,
            ObjectEditField.Slot3IncrementAngle => _Slot3IncrementAngle,
            ObjectEditField.Slot3AutoRotateHatchAngle => _Slot3AutoRotateHatchAngle,
            ObjectEditField.Slot3LineShorten => _Slot3LineShorten,
            ObjectEditField.Slot3LoopSpacing => _Slot3LoopSpacing,
            ObjectEditField.Slot3LoopCount => _Slot3LoopCount,
            ObjectEditField.Slot3FillEdgeOnce => _Slot3FillEdgeOnce,
            ObjectEditField.Slot3CrossFill => _Slot3CrossFill,
            ObjectEditField.Slot3DistributeEvenly => _Slot3DistributeEvenly,
            ObjectEditField.Slot3CalculationAccuracy => _Slot3CalculationAccuracy,
            ObjectEditField.Slot3SourceAttribute => _Slot3SourceAttribute,
            ObjectEditField.Slot3PenNumber => _Slot3PenNumber,
            ObjectEditField.Slot3HatchColor => _Slot3HatchColor,
            ObjectEditField.ActiveFillSlot => _ActiveFillSlot,
            ObjectEditField.DisplayFillSlot => _DisplayFillSlot,
            ObjectEditField.Slot2Enabled => _Slot2Enabled,
            ObjectEditField.Slot3Enabled => _Slot3Enabled,
            ObjectEditField.UseQrModuleEngraving => _UseQrModuleEngraving,
            ObjectEditField.EngravingStyle => _EngravingStyle,
            ObjectEditField.QrModuleMargin => _QrModuleMargin,
            ObjectEditField.QrModuleSpacing => _QrModuleSpacing,
            ObjectEditField.SecondarySpeedMultiplier => _SecondarySpeedMultiplier,
            ObjectEditField.InwardSpeedMultiplier => _InwardSpeedMultiplier,
            ObjectEditField.QrModuleInterleaved => _QrModuleInterleaved,
            ObjectEditField.QrSpiralInward => _QrSpiralInward,
            ObjectEditField.QrSpiralCounterClockwise => _QrSpiralCounterClockwise,
            ObjectEditField.QrSpiralOuterRing => _QrSpiralOuterRing,
            ObjectEditField.QrLineExtension => _QrLineExtension,
            ObjectEditField.QrLineSkipRows => _QrLineSkipRows,
            ObjectEditField.QrLineBidirectional => _QrLineBidirectional,
            ObjectEditField.FillStyle => _FillStyle,
            ObjectEditField.FillCount => _FillCount,
            ObjectEditField.ProgressAngle => _ProgressAngle,
            ObjectEditField.EnableLineConnect => _EnableLineConnect,
            ObjectEditField.CustomShapeTracks => QrPatternSnapshot.Capture(_CustomShapeTracks),
            _ => throw new ArgumentOutOfRangeException(nameof(key)),
        };

        /// <summary>
        /// Writes value into the field selected by key. The value must be boxed as exactly the type
        /// each case casts to, because unboxing needs an exact match: a boxed int given for Speed
        /// throws InvalidCastException, and null given for a value-type field throws
        /// NullReferenceException. No range checks are made in this method, so a value is stored as
        /// given.
        /// </summary>
        private void InstallObjectEditField(ObjectEditField key, object value)
        {
            // Each key here has a matching arm in ReadObjectEditField. A key added to only one of
            // the two switches reaches the throwing default in the other.
            switch (key)
            {
                case ObjectEditField.OrderedProgram:
                    _OrderedProgram = (ObjectEngravingProgram)value;
                    break;
                case ObjectEditField.Speed: _Speed = (double)value; break;
                case ObjectEditField.Power: _Power = (double)value; break;
                case ObjectEditField.Frequency: _Frequency = (double)value; break;
                // PulseWidth, Passes and CarvingsPasses are int fields, so they take a boxed int,
                // not a double like the neighbouring speed and power values.
                case ObjectEditField.PulseWidth: _PulseWidth = (int)value; break;
                case ObjectEditField.Passes: _Passes = (int)value; break;
                case ObjectEditField.CarvingsPasses: _CarvingsPasses = (int)value; break;
                case ObjectEditField.PointTime: _PointTime = (double)value; break;
                case ObjectEditField.IsOutlineEnabled: _IsOutlineEnabled = (bool)value; break;
                case ObjectEditField.IsFillEnabled: _IsFillEnabled = (bool)value; break;
                case ObjectEditField.FillBeforeOutline: _FillBeforeOutline = (bool)value; break;
                case ObjectEditField.ObjectProcessOverrides:
                    // Operator precedence makes this value | (current & delay flags). The incoming
                    // flags are combined with the delay bits already set, so writing this key
                    // keeps the delay overrides. For example, current Speed | StartDelay with
                    // value Power gives Power | StartDelay. Because value itself is not masked,
                    // any delay bits it carries are set as well.
                    _ObjectProcessOverrides = (ObjectProcessField)value
                        | _ObjectProcessOverrides & (ObjectProcessField.StartDelay
                            | ObjectProcessField.EndDelay | ObjectProcessField.HatchDelay
                            | ObjectProcessField.JumpSpeed | ObjectProcessField.JumpDelay
                            | ObjectProcessField.PolyDelay);
                    break;
                case ObjectEditField.ObjectDelayOverrides:
                    // Operator precedence makes this (current & ~delay flags) | value. Every
                    // delay-group bit is cleared and replaced by the incoming flags, while the
                    // non-delay bits stay. For example, current Speed | StartDelay with value
                    // EndDelay gives Speed | EndDelay. As with the other key, value is not masked,
                    // so non-delay bits it carries are also set.
                    _ObjectProcessOverrides = _ObjectProcessOverrides
                        & ~(ObjectProcessField.StartDelay
                            | ObjectProcessField.EndDelay | ObjectProcessField.HatchDelay
                            | ObjectProcessField.JumpSpeed | ObjectProcessField.JumpDelay
                            | ObjectProcessField.PolyDelay)
                        | (ObjectProcessField)value;
                    break;
                case ObjectEditField.PolyDelay: _PolyDelay = (double)value; break;
                case ObjectEditField.StartDelay: _StartDelay = (double)value; break;
                case ObjectEditField.EndDelay: _EndDelay = (double)value; break;
                case ObjectEditField.HatchDelay: _HatchDelay = (double)value; break;
                case ObjectEditField.JumpSpeed: _JumpSpeed = (double)value; break;
                case ObjectEditField.JumpDelay: _JumpDelay = (double)value; break;
                case ObjectEditField.Style: _Style = (HatchStyle)value; break;
                case ObjectEditField.HatchSpacing: _HatchSpacing = (double)value; break;
                case ObjectEditField.StartAngle: _StartAngle = (double)value; break;
                case ObjectEditField.IncrementAngle: _IncrementAngle = (double)value; break;
                case ObjectEditField.HatchOffset: _HatchOffset = (double)value; break;
                case ObjectEditField.HatchEndOffset: _HatchEndOffset = (double)value; break;
                case ObjectEditField.LineShorten: _LineShorten = (double)value; break;
                case ObjectEditField.HatchCount: _HatchCount = (int)value; break;
                case ObjectEditField.AutoRotateHatchAngle: _AutoRotateHatchAngle = (bool)value; break;
                case ObjectEditField.DistributeEvenly: _DistributeEvenly = (bool)value; break;
                case ObjectEditField.OutlineMargin: _OutlineMargin = (double)value; break;
                case ObjectEditField.OptimizedSnakeConnectionToleranceRatio: _OptimizedSnakeConnectionToleranceRatio = (double)value; break;
                case ObjectEditField.FillEdgeOnce: _FillEdgeOnce = (bool)value; break;
                case ObjectEditField.CrossFill: _CrossFill = (bool)value; break;
                case ObjectEditField.CalculateAsWhole: _CalculateAsWhole = (bool)value; break;
                case ObjectEditField.OffsetStrategy: _OffsetStrategy = (OffsetStrategy)value; break;
                case ObjectEditField.ReverseFillDirection: _ReverseFillDirection = (bool)value; break;
                case ObjectEditField.LoopCount: _LoopCount = (int)value; break;
                case ObjectEditField.LoopSpacing: _LoopSpacing = (double)value; break;
                case ObjectEditField.HatchCalculationAccuracy: _HatchCalculationAccuracy = (double)value; break;
                case ObjectEditField.HatchSourceAttribute: _HatchSourceAttribute = (int)value; break;
                case ObjectEditField.UseSourceCurvesAsHatch: _UseSourceCurvesAsHatch = (bool)value; break;
                case ObjectEditField.HatchPenNumber: _HatchPenNumber = (int)value; break;
                case ObjectEditField.HatchColor: _HatchColor = (Color)value; break;
                case ObjectEditField.Slot2Style: _Slot2Style = (HatchStyle)value; break;
                case ObjectEditField.Slot2StartAngle: _Slot2StartAngle = (double)value; break;
                case ObjectEditField.Slot2HatchSpacing: _Slot2HatchSpacing = (double)value; break;
                case ObjectEditField.Slot2OutlineMargin: _Slot2OutlineMargin = (double)value; break;
                case ObjectEditField.Slot2OptimizedSnakeConnectionToleranceRatio: _Slot2OptimizedSnakeConnectionToleranceRatio = (double)value; break;
                case ObjectEditField.Slot2HatchOffset: _Slot2HatchOffset = (double)value; break;
                case ObjectEditField.Slot2HatchEndOffset: _Slot2HatchEndOffset = (double)value; break;
                case ObjectEditField.Slot2IncrementAngle: _Slot2IncrementAngle = (double)value; break;
                case ObjectEditField.Slot2AutoRotateHatchAngle: _Slot2AutoRotateHatchAngle = (bool)value; break;
                case ObjectEditField.Slot2LineShorten: _Slot2LineShorten = (double)value; break;
                case ObjectEditField.Slot2LoopSpacing: _Slot2LoopSpacing = (double)value; break;
                case ObjectEditField.Slot2LoopCount: _Slot2LoopCount = (int)value; break;
                case ObjectEditField.Slot2FillEdgeOnce: _Slot2FillEdgeOnce = (bool)value; break;
                case ObjectEditField.Slot2CrossFill: _Slot2CrossFill = (bool)value; break;
                case ObjectEditField.Slot2DistributeEvenly: _Slot2DistributeEvenly = (bool)value; break;
                case ObjectEditField.Slot2CalculationAccuracy: _Slot2CalculationAccuracy = (double)value; break;
                case ObjectEditField.Slot2SourceAttribute: _Slot2SourceAttribute = (int)value; break;
                case ObjectEditField.Slot2PenNumber: _Slot2PenNumber = (int)value; break;
                case ObjectEditField.Slot2HatchColor: _Slot2HatchColor = (Color)value; break;
                case ObjectEditField.Slot3Style: _Slot3Style = (HatchStyle)value; break;
                case ObjectEditField.Slot3StartAngle: _Slot3StartAngle = (double)value; break;
                case ObjectEditField.Slot3HatchSpacing: _Slot3HatchSpacing = (double)value; break;
                case ObjectEditField.Slot3OutlineMargin: _Slot3OutlineMargin = (double)value; break;
                case ObjectEditField.Slot3OptimizedSnakeConnectionToleranceRatio: _Slot3OptimizedSnakeConnectionToleranceRatio = (double)value; break;
                case ObjectEditField.Slot3HatchOffset: _Slot3HatchOffset = (double)value; break;
                case ObjectEditField.Slot3HatchEndOffset: _Slot3HatchEndOffset = (double)value; break;
                case ObjectEditField.Slot3IncrementAngle: _Slot3IncrementAngle = (double)value; break;
                case ObjectEditField.Slot3AutoRotateHatchAngle: _Slot3AutoRotateHatchAngle = (bool)value; break;
                case ObjectEditField.Slot3LineShorten: _Slot3LineShorten = (double)value; break;
                case ObjectEditField.Slot3LoopSpacing: _Slot3LoopSpacing = (double)value; break;
                case ObjectEditField.Slot3LoopCount: _Slot3LoopCount = (int)value; break;
                case ObjectEditField.Slot3FillEdgeOnce: _Slot3FillEdgeOnce = (bool)value; break;
                case ObjectEditField.Slot3CrossFill: _Slot3CrossFill = (bool)value; break;
                case ObjectEditField.Slot3DistributeEvenly: _Slot3DistributeEvenly = (bool)value; break;
                case ObjectEditField.Slot3CalculationAccuracy: _Slot3CalculationAccuracy = (double)value; break;
                case ObjectEditField.Slot3SourceAttribute: _Slot3SourceAttribute = (int)value; break;
                case ObjectEditField.Slot3PenNumber: _Slot3PenNumber = (int)value; break;
                case ObjectEditField.Slot3HatchColor: _Slot3HatchColor = (Color)value; break;
                case ObjectEditField.ActiveFillSlot: _ActiveFillSlot = (int)value; break;
                case ObjectEditField.DisplayFillSlot: _DisplayFillSlot = (int)value; break;
                case ObjectEditField.Slot2Enabled: _Slot2Enabled = (bool)value; break;
                case ObjectEditField.Slot3Enabled: _Slot3Enabled = (bool)value; break;
                case ObjectEditField.UseQrModuleEngraving: _UseQrModuleEngraving = (bool)value; break;
                case ObjectEditField.EngravingStyle: _EngravingStyle = (QREngravingStyle)value; break;
                case ObjectEditField.QrModuleMargin: _QrModuleMargin = (double)value; break;
                case ObjectEditField.QrModuleSpacing: _QrModuleSpacing = (double)value; break;
                case ObjectEditField.SecondarySpeedMultiplier: _SecondarySpeedMultiplier = (double)value; break;
                case ObjectEditField.InwardSpeedMultiplier: _InwardSpeedMultiplier = (double)value; break;
                case ObjectEditField.QrModuleInterleaved: _QrModuleInterleaved = (bool)value; break;
                case ObjectEditField.QrSpiralInward: _QrSpiralInward = (bool)value; break;
                case ObjectEditField.QrSpiralCounterClockwise: _QrSpiralCounterClockwise = (bool)value; break;
                case ObjectEditField.QrSpiralOuterRing: _QrSpiralOuterRing = (bool)value; break;
                case ObjectEditField.QrLineExtension: _QrLineExtension = (double)value; break;
                case ObjectEditField.QrLineSkipRows: _QrLineSkipRows = (bool)value; break;
                case ObjectEditField.QrLineBidirectional: _QrLineBidirectional = (bool)value; break;
                case ObjectEditField.FillStyle: _FillStyle = (LineFillStyle)value; break;
                case ObjectEditField.FillCount: _FillCount = (int)value; break;
                case ObjectEditField.ProgressAngle: _ProgressAngle = (double)value; break;
                case ObjectEditField.EnableLineConnect: _EnableLineConnect = (bool)value; break;
                // The value must be a QrPatternSnapshot, which is what ReadObjectEditField
                // produces for this key. The field takes the tracks returned by CloneTracks
                // instead of keeping the snapshot object.
                case ObjectEditField.CustomShapeTracks:
                    _CustomShapeTracks = ((QrPatternSnapshot)value).CloneTracks();
                    break;
                // An unlisted key throws before any field is written.
                default:
                    throw new ArgumentOutOfRangeException(nameof(key));
            }
        }

        /// <summary>
        /// Builds one edit with PrepareObjectEngravingEdit from owner, source and values, and
        /// passes it as a one-element collection to ObjectEditTransaction.Apply. The method returns
        /// whatever bool that call returns, and a null owner is handed on unchanged to both calls.
        /// </summary>
        public bool ApplyObjectEngraving(Model? owner, Shape source,
            ObjectEngravingValues values)
            => ObjectEditTransaction.Apply(owner,
            [PrepareObjectEngravingEdit(owner, source, values)]);

        /// <summary>
        /// Throws InvalidOperationException unless the whole ownership chain still matches. owner
        /// must be given, and source must be an IEngravable whose Engraving is this configuration.
        /// This configuration's OwnerDocument must be owner, and source's body must belong to owner
        /// and be contained in it. The FindInstance checks further require that looking up the
        /// body, the source and this configuration by Guid returns these same instances, not other
        /// objects carrying the same Guid.
        /// </summary>
        private void ValidateObjectEditTarget(Model? owner, Shape source)
        {
            var targetBody = source?.Body;
            // Short-circuit evaluation orders the checks so no null is dereferenced. A null source
            // fails the IEngravable test before source! is used. A null body makes
            // targetBody?.Model null, which differs from the non-null owner, so the throw happens
            // before targetBody.Guid is read.
            if (owner == null || (source is not IEngravable engravable)
                || engravable.Engraving != this || OwnerDocument != owner
                || targetBody?.Model != owner || !owner.Contains(targetBody)
                || owner.FindInstance(targetBody.Guid) != targetBody
                || owner.FindInstance(source!.Guid) != source
                || owner.FindInstance(Guid) != this) throw new InvalidOperationException(
                    "The object no longer belongs to this property page.");
        }

        /// <summary>
        /// Throws ArgumentOutOfRangeException, named after the offending field, when a process
        /// value that the edit authors is out of range. A field counts as authored only if its
        /// override bit is set in after and either its value changed or the bit was clear in
        /// before. An unchanged value on an already overridden field is therefore not checked. For
        /// example, Speed overridden before and after with 0 both times passes, but switching the
        /// Speed override on with Speed 0 throws.
        /// </summary>
        private static void ValidateChangedProcessValues(
            ObjectEngravingValues before, ObjectEngravingValues after)
        {
            bool Authored(ObjectProcessField field, bool valueChanged)
                => (after.Overrides & field) != 0
                    && (valueChanged || (before.Overrides & field) == 0);
            // Turns a failed range test into ArgumentOutOfRangeException, using field as the
            // parameter name.
            void Require(bool valid, string field)
            {
                if (!valid) throw new ArgumentOutOfRangeException(field);
            }
            // Rejects any override bit that is newly set in after and lies outside the low seven
            // bits (0x7F). Bits already present in before, and bits inside the mask, are allowed.
            // For example, before 0 and after with bit 0x80 set throws, while after with only bit
            // 0x01 set passes this check.
            if (((int)after.Overrides & ~(int)before.Overrides & ~0x7F) != 0)
                throw new ArgumentOutOfRangeException("ObjectProcessOverrides");
            // double.Equals treats NaN as equal to NaN, so a NaN left unchanged on an already
            // overridden field does not count as a change. A newly authored NaN fails
            // double.IsFinite. Speed must be finite and strictly positive.
            if (Authored(ObjectProcessField.Speed, !before.Speed.Equals(after.Speed)))
                Require(double.IsFinite(after.Speed) && after.Speed > 0,
                    nameof(after.Speed));
            // Power must be finite and within the closed range 0 to 100: 100 passes and 100.5
            // throws.
            if (Authored(ObjectProcessField.Power, !before.Power.Equals(after.Power)))
                Require(double.IsFinite(after.Power) && after.Power >= 0
                    && after.Power <= 100, nameof(after.Power));
            // Frequency, like Speed, must be finite and above zero.
            if (Authored(ObjectProcessField.Frequency,
                !before.Frequency.Equals(after.Frequency)))
                Require(double.IsFinite(after.Frequency)
                    && after.Frequency > 0, nameof(after.Frequency));
            // Integer fields are compared with != directly. PulseWidth may be zero but not
            // negative.
            if (Authored(ObjectProcessField.PulseWidth,
                before.PulseWidth != after.PulseWidth))
                Require(after.PulseWidth >= 0, nameof(after.PulseWidth));
            // Passes must be at least 1, whereas CarvingsPasses below accepts 0.
            if (Authored(ObjectProcessField.Passes, before.Passes != after.Passes))
                Require(after.Passes > 0, nameof(after.Passes));
            if (Authored(ObjectProcessField.CarvingsPasses,
                before.CarvingsPasses != after.CarvingsPasses))
                Require(after.CarvingsPasses >= 0,
                    nameof(after.CarvingsPasses));
            // PointTime must be finite and not negative, so zero is accepted.
            if (Authored(ObjectProcessField.PointTime,
                !before.PointTime.Equals(after.PointTime)))
                Require(double.IsFinite(after.PointTime)
                    && after.PointTime >= 0, nameof(after.PointTime));
        }

        /// <summary>
        /// Copies the process values and the outline and fill switches from values into the fields,
        /// with no validation of its own. The whole overrides flags field is replaced, delay bits
        /// included. The ObjectProcessOverrides key of InstallObjectEditField, by contrast, keeps
        /// the delay bits.
        /// </summary>
        private void InstallObjectEngraving(ObjectEngravingValues values)
        {
            _Speed = values.Speed;
            _Power = values.Power;
            _Frequency = values.Frequency;
            _PulseWidth = values.PulseWidth;
            _Passes = values.Passes;
            _CarvingsPasses = values.CarvingsPasses;
            _PointTime = values.PointTime;
            _IsOutlineEnabled = values.Outline;
            // This comparison has to run before _IsFillEnabled is overwritten below. Switching
            // fill on or off, in either direction, resets _AutoRotateSuccessfulMarkCount to 0,
            // while writing the same fill setting leaves the count as it was.
            if (_IsFillEnabled != values.Fill)
                _AutoRotateSuccessfulMarkCount = 0;
            _IsFillEnabled = values.Fill;
            _FillBeforeOutline = values.FillFirst;
            _ObjectProcessOverrides = values.Overrides;
        }

        /// <summary>
        /// Throws ArgumentOutOfRangeException when an edit touches the pass counts or the fill or
        /// outline switches and leaves some scope whose Passes times CarvingsPasses exceeds
        /// int.MaxValue. Edited applies the same rule as Authored in ValidateChangedProcessValues.
        /// </summary>
        private static void ValidateEditedPassProduct(Model owner, Shape source,
            ObjectEngravingValues before, ObjectEngravingValues after)
        {
            bool Edited(ObjectProcessField field, bool changed)
                => (after.Overrides & field) != 0
                    && (changed || (before.Overrides & field) == 0);
            // Pass counts count as changed when the Passes or CarvingsPasses override bit flips,
            // since the XOR catches both switching on and switching off. They also count as
            // changed when an overridden count is edited. For example, dropping the Passes
            // override while its value stays 3 still sets changedPasses.
            bool changedPasses = ((before.Overrides ^ after.Overrides)
                    & (ObjectProcessField.Passes
                       | ObjectProcessField.CarvingsPasses)) != 0
                || Edited(ObjectProcessField.Passes,
                    before.Passes != after.Passes)
                || Edited(ObjectProcessField.CarvingsPasses,
                    before.CarvingsPasses != after.CarvingsPasses);
            // When the pass state and the fill and outline switches are all the same as before, no
            // scope is read and nothing is checked.
            if (!changedPasses && before.Fill == after.Fill
                && before.Outline == after.Outline)
                return;
            // ReadScopes receives after, the edited values, together with LaserPhysicalType.Fiber.
            // Each returned scope carries its own Fields, Active flag and Values, which the loop
            // tests.
            foreach (var scope in ObjectProcessSelectionValues.ReadScopes(
                source, owner, LaserPhysicalType.Fiber, false, after))
            {
                // Scopes whose fields include neither Passes nor CarvingsPasses are skipped.
                if ((scope.Fields & (ObjectProcessField.Passes
                    | ObjectProcessField.CarvingsPasses)) == 0)
                    continue;
                // When only the fill or outline switch changed, just active scopes are checked. A
                // pass change checks every scope that carries a pass field.
                if (!changedPasses && !scope.Active) continue;
                var values = scope.Values;
                // Passes below 1 count as 1, and negative CarvingsPasses count as 0. Casting the
                // first operand to long makes the multiplication 64-bit, so the product of two int
                // values cannot wrap. For example, Passes 0 and CarvingsPasses 7 give 7, while
                // Passes 50000 and CarvingsPasses 50000 give 2500000000, which is above
                // 2147483647.
                long products = (long)Math.Max(1, values.Passes)
                    * Math.Max(0, values.CarvingsPasses);
                // The exception names Passes as its parameter and states both counts and the
                // limit. The first scope over the limit ends the loop.
                if (products > int.MaxValue)
                    throw new ArgumentOutOfRangeException(nameof(values.Passes),
                        $"Object processing passes ({values.Passes}) × carving "
                        + $"passes ({values.CarvingsPasses}) exceeds "
                        + $"{int.MaxValue}.");
            }
        }
    }
}
