/*
 * Turns a design height and a planar point into a laser command: a truncated focus value plus
 * quantized X/Y values. The constructor reads a calibration profile once and picks one of three
 * height mappings: piecewise-linear over sorted STF samples, a quadratic for schema versions below
 * 3, or a constant zero. Every later call follows that choice. Point mapping runs the height
 * mapping first. It then runs the planar chain of optional area correction, STF scale and offset,
 * and optional affine lens, then quantizes onto the DAC span. Optional plane correction comes
 * last; it shifts XY and adds a focus delta. TryResolvePreCorCommandHeight inverts the STF height
 * mapping for one command value.
 */
using TELVIBEX.Core.Laser.Calibration;

namespace TELVIBEX.Interaction.Tools.Laser;

/// <summary>
/// Converts a design geometry height into optical XYZ values for MM3D FOV correction.
/// </summary>
public sealed class DynamicFocusMapper
{
    /// <summary>
    /// Two sample heights within this distance count as the same height when samples are built. The
    /// same margin decides when a height beyond the first or last sample is reported as clamped
    /// rather than only snapped.
    /// </summary>
    private const double DuplicateHeightEpsilonMm = 0.001;
    /// <summary>
    /// Source X/Y may exceed half the field by this much before being rejected; values inside the
    /// margin are clamped onto the field edge.
    /// </summary>
    public const double SourceCoordinateToleranceMm = 1e-6;

    /// <summary>
    /// Valid STF samples sorted by ascending Z, each more than DuplicateHeightEpsilonMm above the
    /// previous kept one; empty when the profile has no points.
    /// </summary>
    private readonly FocusSample[] _samples;
    /// <summary>
    /// Quadratic coefficients, set only for the LegacyQuadratic mapping and left at zero otherwise.
    /// </summary>
    private readonly double _legacyA;
    private readonly double _legacyB;
    private readonly double _legacyC;
    /// <summary>
    /// Applied last, to already quantized XY, in CompletePoint.
    /// </summary>
    private readonly Mm3dCorGrid? _planeCorrection;
    private readonly double _fieldSizeMm;
    /// <summary>
    /// Full width of the signed DAC coordinate range in millimetres; defaults to the field size,
    /// and when given explicitly must be at least the field size.
    /// </summary>
    private readonly double _coordinateSpanMm;
    /// <summary>
    /// When true, MapPoint converts DAC input through millimetres so that the wider span is
    /// honoured.
    /// </summary>
    private readonly bool _hasExplicitCoordinateSpan;
    /// <summary>
    /// Per-axis height factors that scale STF coordinates by (1 + factor × Z); zero when the
    /// profile has no focus parameters.
    /// </summary>
    private readonly double _xzFactor;
    private readonly double _yzFactor;
    private readonly Mm3dLensAffineTransform? _lensAffine;
    private readonly Cc3dAreaCorrection? _areaCorrection;

    public DynamicFocusMapper(
        CalibrationProfile? profile,
        Mm3dCorGrid? planeCorrection = null,
        Mm3dLensAffineTransform? lensAffine = null,
        double? coordinateSpanMm = null)
        : this(profile, planeCorrection, lensAffine, coordinateSpanMm, areaCorrection: null)
    {
    }

    /// <summary>
    /// Validates that every supplied correction shares the profile's field size and fixes the
    /// height mapping kind. It throws ArgumentOutOfRangeException for a bad explicit span and
    /// ArgumentException for a field mismatch.
    /// </summary>
    public DynamicFocusMapper(
        CalibrationProfile? profile,
        Mm3dCorGrid? planeCorrection,
        Mm3dLensAffineTransform? lensAffine,
        double? coordinateSpanMm,
        Cc3dAreaCorrection? areaCorrection)
    {
        var focus = profile?.FocusParams;
        _samples = BuildDistinctSamples(focus);
        _planeCorrection = planeCorrection;
        // A missing profile gives field size 0, which later makes the millimetre paths throw.
        _fieldSizeMm = profile?.EffectiveFieldSizeMm ?? 0;
        _coordinateSpanMm = coordinateSpanMm ?? _fieldSizeMm;
        _hasExplicitCoordinateSpan = coordinateSpanMm.HasValue;
        // The span check applies only to an explicit span: with field 100, span 120 passes and
        // span 80 throws.
        if (coordinateSpanMm.HasValue &&
            (!double.IsFinite(_coordinateSpanMm) ||
             !double.IsFinite(_fieldSizeMm) ||
             _fieldSizeMm <= 0 ||
             _coordinateSpanMm < _fieldSizeMm))
        {
            throw new ArgumentOutOfRangeException(nameof(coordinateSpanMm));
        }
        _xzFactor = focus?.XZFactor ?? 0;
        _yzFactor = focus?.YZFactor ?? 0;
        _lensAffine = lensAffine;
        _areaCorrection = areaCorrection;
        // Field sizes are compared exactly, so 100 and 100.0000001 count as different fields.
        if (areaCorrection is not null &&
            areaCorrection.FieldMm != _fieldSizeMm)
        {
            throw new ArgumentException(
                "Area adjustment and optical lens must use the same field.",
                nameof(areaCorrection));
        }
        if (lensAffine is not null &&
            (!double.IsFinite(_fieldSizeMm) || lensAffine.FieldMm != _fieldSizeMm))
        {
            throw new ArgumentException(
                "The affine lens and focus profile must use the same physical field.",
                nameof(lensAffine));
        }
        // The reference is the lowest-Z finite point flagged as reference. Only for schema
        // versions below 3 does it fall back to the lowest finite point of any kind; a missing
        // profile counts as version int.MaxValue, so it gets no fallback.
        var reference = focus?.Points
                            ?.Where(point => point is { IsReference: true } &&
                                             double.IsFinite(point.Z) &&
                                             double.IsFinite(point.E))
                            .OrderBy(point => point.Z)
                            .FirstOrDefault() ??
                        ((profile?.SchemaVersion ?? int.MaxValue) < 3
                            ? focus?.Points
                                  ?.Where(point => point is not null &&
                                                   double.IsFinite(point.Z) &&
                                                   double.IsFinite(point.E))
                                  .OrderBy(point => point.Z)
                                  .FirstOrDefault()
                            : null);
        // NaN marks a missing reference, which HasReferenceHeight tests.
        ReferenceZMm = reference?.Z ?? double.NaN;
        // The STF mapping needs calibration and at least two distinct samples, which also
        // guarantees InterpolateStfSample never sees an empty array.
        if (focus?.IsCalibrated == true && _samples.Length >= 2)
        {
            HeightMappingKind = DynamicFocusHeightMappingKind.Mm3dStfPiecewiseLinear;
            MinimumCalibratedZMm = _samples[0].Z;
            MaximumCalibratedZMm = _samples[^1].Z;
        }
        else if ((profile?.SchemaVersion ?? int.MaxValue) < 3 &&
                 focus?.IsCalibrated == true &&
                 double.IsFinite(focus.CoeffA) &&
                 double.IsFinite(focus.CoeffB) &&
                 double.IsFinite(focus.CoeffC))
        {
            HeightMappingKind = DynamicFocusHeightMappingKind.LegacyQuadratic;
            _legacyA = focus.CoeffA;
            _legacyB = focus.CoeffB;
            _legacyC = focus.CoeffC;
            // The quadratic has no calibrated range, so its bounds are infinite and heights are
            // never reported as clamped.
            MinimumCalibratedZMm = double.NegativeInfinity;
            MaximumCalibratedZMm = double.PositiveInfinity;
        }
        else
        {
            HeightMappingKind = DynamicFocusHeightMappingKind.UncalibratedZero;
            MinimumCalibratedZMm = double.NaN;
            MaximumCalibratedZMm = double.NaN;
        }
    }

    public DynamicFocusHeightMappingKind HeightMappingKind { get; }
    public bool HasHeightCalibration =>
        HeightMappingKind != DynamicFocusHeightMappingKind.UncalibratedZero;
    public bool HasPlaneFocusCalibration => _planeCorrection?.HasZ == true;
    public double ReferenceZMm { get; }
    public bool HasReferenceHeight => double.IsFinite(ReferenceZMm);
    public double MinimumCalibratedZMm { get; }
    public double MaximumCalibratedZMm { get; }

    /// <summary>
    /// Computes the raw focus signal for a height and its truncated, clamped short value; for
    /// example, signal 40000.2 becomes FocusDac 32767 with FocusWasSaturated set.
    /// </summary>
    public DynamicFocusHeightResult MapHeight(double designZMm)
    {
        if (!double.IsFinite(designZMm))
        {
            throw new ArgumentOutOfRangeException(
                nameof(designZMm),
                "Design Z must be finite.");
        }
        // Stays false for the quadratic and uncalibrated mappings.
        var clamped = false;
        var signal = HeightMappingKind switch
        {
            DynamicFocusHeightMappingKind.Mm3dStfPiecewiseLinear =>
                InterpolateStf(designZMm, out clamped),
            DynamicFocusHeightMappingKind.LegacyQuadratic =>
                _legacyA * designZMm * designZMm + _legacyB * designZMm + _legacyC,
            _ => 0.0
        };
        var focus = TruncateAndClampFocus(signal, out _, out var saturated);
        return new DynamicFocusHeightResult(
            designZMm, signal, focus, HeightMappingKind, clamped, saturated);
    }

    /// <summary>
    /// Finds an original design height that, after the exact MM3D STF conversion,
    /// produces a given pre-correction <c>ComDataEnd.S</c> command. Affine XY lens
    /// calibration is not used.
    /// </summary>
    public bool TryResolvePreCorCommandHeight(short commandS, out double heightMm)
    {
        heightMm = double.NaN;
        if (HeightMappingKind != DynamicFocusHeightMappingKind.Mm3dStfPiecewiseLinear)
        {
            return false;
        }

        // These bound the signals whose truncation toward zero gives commandS: for 5 that is [5,
        // 6), for −5 it is (−6, −5], and for 0 it is (−1, 1). The closed bounds used here are
        // tightened later by Matches.
        var minSignal = commandS > 0 ? (double)commandS : commandS - 1.0;
        var maxSignal = commandS < 0 ? (double)commandS : commandS + 1.0;
        double? selectedMm = null, selectedCanonical = null;
        double selectedHigh = double.NaN;
        // A height counts only when the full forward mapping yields commandS without clamping or
        // saturation, which also rejects interval ends that truncation excludes.
        bool Matches(double value)
        {
            var resolved = MapHeight(value);
            return !resolved.HeightWasClamped &&
                   !resolved.FocusWasSaturated &&
                   resolved.FocusDac == commandS;
        }

        // Each segment contributes the height sub-range whose interpolated signal lies in the
        // command's signal range. All matching sub-ranges must touch to form one contiguous range;
        // otherwise the height is ambiguous and false is returned.
        for (var segment = 1; segment < _samples.Length; segment++)
        {
            var left = _samples[segment - 1];
            var right = _samples[segment];
            var difference = right.E - left.E;
            // Inverse interpolation from signal back to height within this segment, returning
            // exact sample heights at the ends so rounding cannot push them off the segment.
            double Interpolate(double signal) => signal == left.E
                ? left.Z
                : signal == right.E
                    ? right.Z
                    : left.Z + (signal - left.E) / difference * (right.Z - left.Z);
            // A flat segment whose signal truncates to commandS maps a whole height interval to
            // the same command, so no single height can be chosen.
            if (difference == 0.0)
            {
                if (Math.Truncate(left.E) == commandS)
                {
                    return false;
                }
                continue;
            }

            // Example with samples (Z 0, E 100) and (Z 10, E 200) and commandS 150: the signal
            // range is 150 to 151, giving heights 5.0 and 5.1 and representative 5.05, whose
            // signal 150.5 truncates to 150.
            var lowSignal = Math.Max(Math.Min(left.E, right.E), minSignal);
            var highSignal = Math.Min(Math.Max(left.E, right.E), maxSignal);
            if (lowSignal > highSignal)
            {
                continue;
            }

            var lowHeight = Interpolate(lowSignal);
            var highHeight = Interpolate(highSignal);
            // Sorting the two heights handles segments whose signal falls as Z rises; clipping
            // keeps them within the segment.
            var low = Math.Max(left.Z, Math.Min(lowHeight, highHeight));
            var high = Math.Min(right.Z, Math.Max(lowHeight, highHeight));
            var representative = low + (high - low) / 2.0;
            if (low > high || !Matches(representative))
            {
                continue;
            }
            // A later segment whose range starts beyond the collected range, or only touches it at
            // a height that itself fails, means two separate height ranges produce commandS.
            if (selectedMm.HasValue &&
                (low > selectedHigh || (low == selectedHigh && !Matches(low))))
            {
                return false;
            }
            // selectedHigh tracks the upper end of the joined range; selectedMm keeps the first
            // segment's representative as the fallback answer.
            selectedHigh = double.IsNaN(selectedHigh) ? high : Math.Max(selectedHigh, high);
            selectedMm ??= representative;
            // When commandS is itself a signal on this segment, the height mapping exactly to it
            // is preferred; in the example above that is 5.0.
            if (commandS >= Math.Min(left.E, right.E) &&
                commandS <= Math.Max(left.E, right.E))
            {
                var canonical = Interpolate(commandS);
                // Rounding can make the inverse height map to a neighbouring command, so it is
                // moved one representable double at a time toward the representative, at most
                // eight times.
                for (var attempt = 0; !Matches(canonical) && attempt < 8; attempt++)
                {
                    canonical = canonical < representative
                        ? Math.BitIncrement(canonical)
                        : Math.BitDecrement(canonical);
                }

                if (canonical >= low && canonical <= high && Matches(canonical))
                {
                    // Canonical heights from different segments must agree within 1e-9 mm, as at a
                    // shared sample; otherwise the result is ambiguous.
                    if (selectedCanonical.HasValue &&
                        Math.Abs(selectedCanonical.Value - canonical) > 1e-9)
                    {
                        return false;
                    }
                    selectedCanonical = canonical;
                }
            }
        }
        if (!selectedMm.HasValue)
        {
            return false;
        }

        heightMm = selectedCanonical ?? selectedMm.Value;
        return true;
    }

    /// <summary>
    /// With a lens affine, explicit span or area correction present, converts DAC values to
    /// millimetres and goes through MapPointMm. Otherwise it applies the STF transform directly in
    /// the field's DAC scale.
    /// </summary>
    public DynamicFocusPointResult MapPoint(
        short xDac,
        short yDac,
        double designZMm)
    {
        if (_lensAffine is not null ||
            _hasExplicitCoordinateSpan ||
            _areaCorrection is not null)
        {
            return MapPointMm(
                DacToMillimetres(xDac),
                DacToMillimetres(yDac),
                designZMm);
        }

        var height = MapHeight(designZMm);
        // Keeps the truncated but unclamped focus so that plane correction can add its delta
        // before clamping.
        _ = TruncateAndClampFocus(height.FocusSignal, out var requestedFocus, out _);
        var correctedX = xDac;
        var correctedY = yDac;
        // For the quadratic and uncalibrated mappings the DAC coordinates pass through unchanged
        // until plane correction.
        if (HeightMappingKind == DynamicFocusHeightMappingKind.Mm3dStfPiecewiseLinear)
        {
            var sample = InterpolateStfSample(designZMm, out _);
            // The sign of the source value picks the positive or negative scale, so each half-axis
            // has its own gain.
            var xScale = xDac >= 0 ? sample.ScaleXPositive : sample.ScaleXNegative;
            var yScale = yDac >= 0 ? sample.ScaleYPositive : sample.ScaleYNegative;
            correctedX = ApplyStfCoordinateTransform(
                xDac, xScale, sample.OffsetX, _xzFactor, designZMm, "X");
            correctedY = ApplyStfCoordinateTransform(
                yDac, yScale, sample.OffsetY, _yzFactor, designZMm, "Y");
        }

        return CompletePoint(correctedX, correctedY, height, requestedFocus);
    }

    public DynamicFocusPointResult MapPointMm(
        double xMm,
        double yMm,
        double designZMm)
    {
        var height = MapHeight(designZMm);
        _ = TruncateAndClampFocus(height.FocusSignal, out var requestedFocus, out _);
        (xMm, yMm) = MapPlanarPointMm(xMm, yMm, designZMm);
        return CompletePoint(
            QuantizeMillimetres(xMm, "X"),
            QuantizeMillimetres(yMm, "Y"), height, requestedFocus);
    }

    /// <summary>Maps a point and gives callers the virtual command before plane correction.</summary>
    public DynamicFocusMappedPoint MapPointMmWithWire(
        double xMm,
        double yMm,
        double designZMm)
    {
        var height = MapHeight(designZMm);
        _ = TruncateAndClampFocus(height.FocusSignal, out var requestedFocus, out _);
        var (wireX, wireY) = MapPlanarPointMm(xMm, yMm, designZMm);
        var correctedX = QuantizeMillimetres(wireX, "X");
        var correctedY = QuantizeMillimetres(wireY, "Y");
        // The wire result is the point before plane correction: zero focus delta, wire focus equal
        // to the height focus, and no plane-calibration flag.
        var wire = new DynamicFocusPointResult(
            correctedX, correctedY, height.FocusDac, requestedFocus, 0, height.FocusDac,
            designZMm, height.MappingKind, height.HeightWasClamped,
            height.FocusWasSaturated, false);
        // Without plane correction the corrected result is the same object as the wire result.
        return new DynamicFocusMappedPoint(
            wireX, wireY, height, wire,
            _planeCorrection is null
                ? wire
                : CompletePoint(correctedX, correctedY, height, requestedFocus));
    }

    /// <summary>
    /// Order matters here. Area correction works on the clamped source point, STF scale and offset
    /// work on the area-corrected point, and the affine lens works on the STF result.
    /// </summary>
    public (double XMm, double YMm) MapPlanarPointMm(
        double xMm, double yMm, double designZMm)
    {
        var normalizedX = NormalizePhysicalCoordinate(xMm, "source X");
        var normalizedY = NormalizePhysicalCoordinate(yMm, "source Y");
        if (!double.IsFinite(designZMm))
        {
            throw new ArgumentOutOfRangeException(nameof(designZMm));
        }
        xMm = normalizedX;
        yMm = normalizedY;
        if (_areaCorrection is not null)
        {
            (xMm, yMm) = _areaCorrection.MapPointMm(xMm, yMm);
        }
        if (HeightMappingKind == DynamicFocusHeightMappingKind.Mm3dStfPiecewiseLinear)
        {
            var calibrationSample = InterpolateStfSample(designZMm, out var clamped);
            // The positive scale applies from zero upward, chosen on the area-corrected
            // coordinate.
            var scaleX = xMm >= 0
                ? calibrationSample.ScaleXPositive
                : calibrationSample.ScaleXNegative;
            var scaleY = yMm >= 0
                ? calibrationSample.ScaleYPositive
                : calibrationSample.ScaleYNegative;
            // Example with scaleX 1.01, XZ factor 0.001, Z 2 and offset 0.2: x 10 becomes 1.01 ×
            // 1.002 × 10 + 0.2 = 10.3202.
            xMm = scaleX * (1.0 + _xzFactor * designZMm) * xMm +
                  calibrationSample.OffsetX;
            yMm = scaleY * (1.0 + _yzFactor * designZMm) * yMm +
                  calibrationSample.OffsetY;
        }

        if (_lensAffine is not null)
        {
            (xMm, yMm) = _lensAffine.MapPointMm(xMm, yMm);
        }

        // Out-of-span results are not rejected here; QuantizeMillimetres saturates them to the
        // short limits.
        if (!double.IsFinite(xMm) || !double.IsFinite(yMm))
        {
            throw new InvalidOperationException(
                "The optical XY mapping is not finite.");
        }
        return (xMm, yMm);
    }

    /// <summary>
    /// Adds the plane correction's focus delta to the unclamped height focus before clamping, so an
    /// out-of-range request can come back into range. For example, 40000 with delta −10000 gives
    /// 30000, while 32760 with delta 20 gives wire focus 32767 and sets the saturation flag.
    /// </summary>
    private DynamicFocusPointResult CompletePoint(
        short correctedX, short correctedY,
        DynamicFocusHeightResult height,
        long requestedHeightFocus)
    {
        var wireFocus = height.FocusDac;
        var focusDelta = 0;

        if (_planeCorrection is not null)
        {
            (correctedX, correctedY, _) = _planeCorrection.Apply3D(
                correctedX, correctedY, 0, out focusDelta);
            wireFocus = (short)Math.Clamp(
                SaturatingLongAdd(requestedHeightFocus, focusDelta),
                short.MinValue, short.MaxValue);
        }

        // Without plane correction the delta is 0, so the saturation flag reflects the height
        // focus alone.
        var finalFocus = SaturatingLongAdd(requestedHeightFocus, focusDelta);
        var focusSaturated = finalFocus < short.MinValue || finalFocus > short.MaxValue;
        return new DynamicFocusPointResult(
            correctedX, correctedY,
            height.FocusDac, requestedHeightFocus, focusDelta, wireFocus,
            height.DesignZMm, height.MappingKind, height.HeightWasClamped,
            focusSaturated, HasPlaneFocusCalibration);
    }

    /// <summary>
    /// Maps a point whose height is expressed as an offset relative to the
    /// calibration reference sample.
    /// </summary>
    public DynamicFocusPointResult MapPointFromReferenceOffset(
        short xDac,
        short yDac,
        double offsetMm)
    {
        if (!HasHeightCalibration)
        {
            // Without a height calibration, map at Z = 0.
            return MapPoint(xDac, yDac, 0.0);
        }

        // Both the STF and quadratic mappings need a reference here; the offset is added to it, so
        // reference 5 and offset −0.5 give design Z 4.5.
        if (!HasReferenceHeight)
        {
            throw new InvalidOperationException(
                "The calibrated STF profile has no finite reference-height sample.");
        }

        return MapPoint(xDac, yDac, ReferenceZMm + offsetMm);
    }

    public DynamicFocusPointResult MapPointMmFromReferenceOffset(
        double xMm,
        double yMm,
        double offsetMm)
    {
        // As in the DAC variant, the offset is ignored without a height calibration.
        if (!HasHeightCalibration)
        {
            return MapPointMm(xMm, yMm, 0.0);
        }

        if (!HasReferenceHeight)
        {
            throw new InvalidOperationException(
                "The calibrated STF profile has no finite reference-height sample.");
        }

        return MapPointMm(xMm, yMm, ReferenceZMm + offsetMm);
    }

    /// <summary>
    /// Example with a 100 mm field, which allows ±50: 50.0000005 is within the tolerance and
    /// clamped to 50, while 50.01 throws with the excess in the message.
    /// </summary>
    private double NormalizePhysicalCoordinate(double mm, string axisName)
    {
        if (!double.IsFinite(_fieldSizeMm) || _fieldSizeMm <= 0)
        {
            throw new InvalidOperationException(
                "MM3D XY mapping requires the exact physical field size.");
        }

        var half = _fieldSizeMm / 2.0;
        if (!double.IsFinite(mm) ||
            mm < -half - SourceCoordinateToleranceMm ||
            mm > half + SourceCoordinateToleranceMm)
        {
            throw new InvalidOperationException(FormattableString.Invariant(
                $"SOLROVIA {axisName} coordinate {mm:G17} mm is outside the source field [{-half:G17}, {half:G17}] mm (excess {Math.Max(0, Math.Abs(mm) - half):G17} mm)."));
        }
        return Math.Clamp(mm, -half, half);
    }

    /// <summary>
    /// Maps the span onto the asymmetric short range, so −half becomes −32768 and +half becomes
    /// 32767, and values past either end saturate. With span 100, 25 mm gives 16383.5, rounded away
    /// from zero to 16384, and −25 mm gives −16384.
    /// </summary>
    private short QuantizeMillimetres(double mm, string axisName)
    {
        var half = _coordinateSpanMm / 2.0;
        if (!double.IsFinite(mm) || !double.IsFinite(half) || half <= 0)
        {
            throw new InvalidOperationException(
                $"The calibrated {axisName} output exceeds its declared DAC coordinate span.");
        }
        if (mm <= -half)
        {
            return short.MinValue;
        }
        if (mm >= half)
        {
            return short.MaxValue;
        }
        var raw = mm >= 0 ? mm / half * 32767.0 : mm / half * 32768.0;
        return checked((short)Math.Round(raw, MidpointRounding.AwayFromZero));
    }

    /// <summary>
    /// Inverse of QuantizeMillimetres on the coordinate span, with the same split divisors so
    /// −32768 and 32767 map to the span edges; it still requires a valid field size, which the
    /// millimetre path needs next.
    /// </summary>
    private double DacToMillimetres(short dac)
    {
        if (!double.IsFinite(_fieldSizeMm) || _fieldSizeMm <= 0)
        {
            throw new InvalidOperationException(
                "MM3D XY mapping requires the exact physical field size.");
        }
        var half = _coordinateSpanMm / 2.0;
        return dac < 0
            ? dac * half / 32768.0
            : dac * half / 32767.0;
    }

    private double InterpolateStf(double z, out bool clamped) =>
        InterpolateStfSample(z, out clamped).E;

    /// <summary>
    /// One calibration sample: the focus signal E and the per-half-axis scales and offsets at
    /// height Z.
    /// </summary>
    private readonly record struct FocusSample(
        double Z,
        double E,
        double ScaleXPositive,
        double ScaleXNegative,
        double ScaleYPositive,
        double ScaleYNegative,
        double OffsetX,
        double OffsetY);

    /// <summary>
    /// Heights outside the sampled range snap to the nearest end sample, keeping that sample's Z;
    /// clamped is reported only beyond the epsilon margin.
    /// </summary>
    private FocusSample InterpolateStfSample(double z, out bool clamped)
    {
        var first = _samples[0];
        var last = _samples[^1];
        if (z <= first.Z)
        {
            clamped = z < first.Z - DuplicateHeightEpsilonMm;
            return first;
        }
        if (z >= last.Z)
        {
            clamped = z > last.Z + DuplicateHeightEpsilonMm;
            return last;
        }

        // The search keeps samples[low].Z ≤ z < samples[high].Z; for Z 0, 10, 20 and z 12 it ends
        // with low 1, high 2 and t 0.2.
        var low = 0;
        var high = _samples.Length - 1;
        while (high - low > 1)
        {
            var middle = low + (high - low) / 2;
            if (_samples[middle].Z <= z)
            {
                low = middle;
            }
            else
            {
                high = middle;
            }
        }

        var before = _samples[low];
        var after = _samples[high];
        // Kept samples differ in Z by more than the epsilon, so the divisor is never zero.
        var t = (z - before.Z) / (after.Z - before.Z);
        clamped = false;
        return new FocusSample(
            z,
            Lerp(before.E, after.E, t),
            Lerp(before.ScaleXPositive, after.ScaleXPositive, t),
            Lerp(before.ScaleXNegative, after.ScaleXNegative, t),
            Lerp(before.ScaleYPositive, after.ScaleYPositive, t),
            Lerp(before.ScaleYNegative, after.ScaleYNegative, t),
            Lerp(before.OffsetX, after.OffsetX, t),
            Lerp(before.OffsetY, after.OffsetY, t));
    }

    /// <summary>
    /// Works in the DAC scale of the physical field, not the coordinate span, and rejects results
    /// outside the field instead of saturating them.
    /// </summary>
    private short ApplyStfCoordinateTransform(
        short sourceDac,
        double interpolatedScale,
        double offsetMm,
        double heightFactor,
        double designZMm,
        string axisName)
    {
        if (!double.IsFinite(_fieldSizeMm) || _fieldSizeMm <= 0)
        {
            throw new InvalidOperationException(
                "The STF XY mapping requires the exact physical field size.");
        }
        if (!double.IsFinite(interpolatedScale) ||
            !double.IsFinite(offsetMm) ||
            !double.IsFinite(heightFactor))
        {
            throw new InvalidOperationException(
                $"The STF {axisName} scale/offset mapping contains a non-finite value.");
        }

        var physical = _fieldSizeMm / 2.0;
        var sourceMm = sourceDac >= 0
            ? sourceDac * physical / 32767.0
            : sourceDac * physical / 32768.0;
        var mappedMm = interpolatedScale * (1.0 + heightFactor * designZMm) *
                       sourceMm + offsetMm;
        if (!double.IsFinite(mappedMm) || mappedMm < -physical || mappedMm > physical)
        {
            throw new InvalidOperationException(
                $"The MM3D STF {axisName} mapping produced {mappedMm:0.######} mm, " +
                $"outside the signed {_fieldSizeMm:0.###} mm field.");
        }
        // The split divisors make the exact field edges correspond to the extreme shorts, returned
        // here directly.
        if (mappedMm == -physical)
        {
            return short.MinValue;
        }
        if (mappedMm == physical)
        {
            return short.MaxValue;
        }

        var raw = mappedMm >= 0
            ? mappedMm / physical * 32767.0
            : mappedMm / physical * 32768.0;
        // The physical range is validated above, so AwayFromZero rounding is symmetric.
        return checked((short)Math.Round(raw, MidpointRounding.AwayFromZero));
    }

    private static double Lerp(double first, double second, double t) =>
        first + (second - first) * t;

    /// <summary>
    /// Truncates toward zero, so −3.7 gives −3. The long output keeps the unclamped request for
    /// plane correction, while the short return and saturated flag reflect clamping to the short
    /// range.
    /// </summary>
    private static short TruncateAndClampFocus(
        double signal,
        out long requestedFocus,
        out bool saturated)
    {
        if (!double.IsFinite(signal))
        {
            throw new InvalidOperationException(
                "The dynamic-focus mapping produced a non-finite value.");
        }

        var truncated = Math.Truncate(signal);
        // Doubles at or beyond the long limits are saturated first, because casting an
        // out-of-range double to long in unchecked C# gives an unspecified result.
        requestedFocus = truncated <= long.MinValue
            ? long.MinValue
            : truncated >= long.MaxValue
                ? long.MaxValue
                : (long)truncated;
        saturated = requestedFocus < short.MinValue || requestedFocus > short.MaxValue;
        return (short)Math.Clamp(requestedFocus, short.MinValue, short.MaxValue);
    }

    /// <summary>
    /// Sums beyond the long range stick at long.MaxValue or long.MinValue instead of wrapping.
    /// </summary>
    private static long SaturatingLongAdd(long value, int delta)
    {
        if (delta > 0 && value > long.MaxValue - delta)
        {
            return long.MaxValue;
        }
        if (delta < 0 && value < long.MinValue - delta)
        {
            return long.MinValue;
        }
        return value + delta;
    }

    /// <summary>
    /// Drops points with any non-finite field and sorts by Z, with reference points first among
    /// equal heights. It keeps only points more than the epsilon above the last kept one; for Z 0,
    /// 0.0008 and 0.0016 the middle point is dropped, and 0.0016 is kept because it is compared
    /// with 0.
    /// </summary>
    private static FocusSample[] BuildDistinctSamples(FocusCalibrationParams? focus)
    {
        if (focus?.Points == null)
        {
            return Array.Empty<FocusSample>();
        }

        var samples = new List<FocusSample>();
        foreach (var point in focus.Points
                     .Where(point => point is not null &&
                                     double.IsFinite(point.Z) &&
                                     double.IsFinite(point.E) &&
                                     double.IsFinite(point.ScaleXPositive) &&
                                     double.IsFinite(point.ScaleXNegative) &&
                                     double.IsFinite(point.ScaleYPositive) &&
                                     double.IsFinite(point.ScaleYNegative) &&
                                     double.IsFinite(point.OffsetX) &&
                                     double.IsFinite(point.OffsetY))
                     .OrderBy(point => point.Z)
                     .ThenByDescending(point => point.IsReference))
        {
            if (samples.Count > 0 &&
                Math.Abs(point.Z - samples[^1].Z) <= DuplicateHeightEpsilonMm)
            {
                continue; // Keep the first reference sample at a duplicated height.
            }

            samples.Add(new FocusSample(
                point.Z, point.E,
                point.ScaleXPositive, point.ScaleXNegative,
                point.ScaleYPositive, point.ScaleYNegative,
                point.OffsetX, point.OffsetY));
        }
        return samples.ToArray();
    }
}
