using TELVIBEX.Occt;

namespace TELVIBEX.Laser.Protocol.CC3D;

public static partial class CC3DProtocolTraceExporter
{
    private sealed partial class TraceBuilder
    {
        /// <summary>
        /// Emits one 3D absolute jump or mark from the current position to target. A move longer
        /// than one record allows, or any move through a nonlinear field, is split into parts;
        /// only the last part receives the jump or mark settling delay. explicitSteps replaces the
        /// computed duration of a single record (1 for a stationary anchor jump).
        /// </summary>
        private void EmitMove(CC3DOpcode opcode, Pnt target, double speedMmPerS, bool laserOn,
            int? groupIndex, int? trackIndex, int? passIndex, int? pointIndex, int? penNumber,
            bool fromFieldClip, bool toFieldClip, long? explicitSteps = null)
        {
            RequireFinite(target);
            var origin = _currentSource;
            var encodedTarget = _options.EncodePosition!(target);
            // A clip-boundary move that does not displace the wire carries no record; it is
            // counted so a job clipped to nothing is reported as such.
            if ((fromFieldClip || toFieldClip) && explicitSteps is null && SameXyz(encodedTarget, _currentEncoded))
            {
                _omittedFieldBoundaryMoves++;
                _currentSource = target;
                return;
            }
            if (laserOn)
            {
                // Polygon preparation comes before Fiber preparation, as for spots.
                PreparePolygonMark();
                PrepareFiberMark();
            }
            var distance = origin.Distance(target);
            var totalSteps = explicitSteps ?? CalculateSteps(distance, speedMmPerS);
            if (totalSteps < 1) throw new InvalidDataException("CC3D movement requires at least one step.");
            var requiredParts = checked((int)((totalSteps + MaxMovementSteps - 1) / MaxMovementSteps));
            var nonlinear = explicitSteps is null &&
                (_options.EvaluatePlanarPositionMm is not null || _options.EvaluateFocusSignal is not null);
            List<double> fractions;
            if (nonlinear) fractions = SubdivideNonlinearMove(origin, target, requiredParts);
            else
            {
                fractions = _subdivisionFractions;
                fractions.Clear();
                for (var part = 1; part <= requiredParts; part++) fractions.Add((double)part / requiredParts);
            }
            var mnemonic = laserOn ? "list_mark_3d_absolute" : "list_jump_3d_absolute";
            var previousFraction = 0d;
            for (var part = 0; part < fractions.Count; part++)
            {
                _options.CancellationToken.ThrowIfCancellationRequested();
                var last = part == fractions.Count - 1;
                var fraction = fractions[part];
                // The last part ends exactly on target so interpolation rounding cannot move it.
                var source = last ? target : new Pnt(
                    origin.X + (target.X - origin.X) * fraction,
                    origin.Y + (target.Y - origin.Y) * fraction,
                    origin.Z + (target.Z - origin.Z) * fraction);
                var encoded = last ? encodedTarget : _options.EncodePosition!(source);
                var pieceDistance = _currentSource.Distance(source);
                var steps = explicitSteps is { } fixedSteps && fractions.Count == 1
                    ? fixedSteps
                    : Math.Max(1L, checked((long)Math.Ceiling(totalSteps * (fraction - previousFraction))));
                if (steps > MaxMovementSteps)
                    throw new InvalidDataException("CC3D movement part exceeds the firmware step range.");
                var duration = checked((int)steps * InterpolationTickUs);
                var start = _elapsedUs;
                var partIndex = part;
                var partCount = fractions.Count;
                var payload = new CC3DPayloadWriter()
                    .I16(encoded.X).I16(encoded.Y).I16(encoded.Z)
                    .U32((uint)steps).U32((uint)duration).ToArray();
                EmitList(opcode, payload, mnemonic,
                    laserOn ? "3D absolute mark" : "3D absolute jump",
                    groupIndex, trackIndex, passIndex, pointIndex, penNumber, value =>
                    {
                        value.LaserOn = laserOn;
                        value.XDac = encoded.X; value.YDac = encoded.Y; value.ZDac = encoded.Z;
                        value.BaseFocusDac = encoded.BaseFocusDac; value.FieldFocusDeltaDac = encoded.FieldFocusDeltaDac;
                        value.SourceXMm = source.X; value.SourceYMm = source.Y; value.SourceZMm = source.Z;
                        value.Steps = (int)steps; value.TimeFieldUs = duration;
                        if (partCount > 1) { value.SegmentPart = partIndex + 1; value.SegmentPartCount = partCount; }
                        value.StartTimeUs = start; value.EndTimeUs = checked(start + duration);
                    }, _movementFormat);
                // Only the part that reaches target settles; interior nodes carry no delay.
                var settle = !last ? 0 : laserOn ? _currentMarkDelayUs + _activePolygonDelay : _currentJumpDelayUs;
                _elapsedUs = checked(_elapsedUs + duration + settle);
                if (laserOn)
                {
                    _document.Summary.MarkCommandCount++;
                    _document.Summary.TotalMarkDistanceMm += pieceDistance;
                }
                else
                {
                    _document.Summary.JumpCommandCount++;
                    _document.Summary.TotalJumpDistanceMm += pieceDistance;
                }
                _currentSource = source;
                _currentEncoded = encoded;
                RecordSourcePoint(source);
                previousFraction = fraction;
            }
        }
    }
}
