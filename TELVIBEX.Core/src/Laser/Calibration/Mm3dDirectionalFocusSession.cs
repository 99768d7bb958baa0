/*
 * Holds a directional focus calibration draft: one centre sample plus one sample per ring and
 * direction, placed on rays from the middle of a 65 by 65 correction grid. Create lays out the
 * samples and their positions. ReadFocusFromCor fills focus values from a baseline COR byte table,
 * and SetFocusS edits single values. BuildCor writes an interpolated value into every node of a
 * copy of that table. Interpolation fits one natural cubic spline per direction over radius and
 * blends the two neighbouring directions linearly by angle. Validate recomputes the whole layout
 * from the configuration and guards reading, evaluating, JSON saving and loading; FromJson also
 * counts samples against a memory budget before deserializing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Buffers.Binary;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TELVIBEX.Core.Laser.Calibration;

/// <summary>Disconnected focus-surface calibration draft.</summary>
public sealed class Mm3dDirectionalFocusSession
{
    public const string FormatName = "SOLROVIA.DirectionalFocus/1";
    public const string AlgorithmRevision = "DIRECTIONAL_NATURAL_CUBIC_ANGULAR_LINEAR/1";
    public const int MaximumSamples = 2_000_000;
    /// <summary>
    /// ValidateSampleBudget allows the fixed 1 MiB plus 8 KiB per sample, so (64 − 1) MiB / 8 KiB =
    /// 8064 samples in total is the most that passes, far below MaximumSamples.
    /// </summary>
    public const long MaximumWorkingBytes = 64L * 1024L * 1024L;
    public const long FixedWorkingBytes = 1L * 1024L * 1024L;
    public const int EstimatedBytesPerSample = 8 * 1024;
    public const int MaximumJsonCharacters = 8 * 1024 * 1024;
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    public string Format { get; set; } = FormatName;
    public string Algorithm { get; set; } = AlgorithmRevision;
    /// <summary>
    /// Physical width of the full 64-unit grid; Geometry converts grid units to millimetres as
    /// value / 64 × AddressSpanMm.
    /// </summary>
    public double AddressSpanMm { get; set; }
    /// <summary>
    /// Scales the calibrated extent: the outer ring sits 32 × ratio grid units from the centre
    /// along each axis.
    /// </summary>
    public double CalibrationExtentRatio { get; set; } = 1.0;
    public int RingCount { get; set; }
    public double AngleStepDegrees { get; set; } = 90.0;
    public double StartAngleDegrees { get; set; } = 45.0;

    /// <summary>
    /// Selects the focus range ValidateFocus accepts: ±65535 when true, the Int16 range when false.
    /// </summary>
    public bool NativeStoredValues { get; set; } = true;
    /// <summary>
    /// Order is fixed: index 0 is the centre, then ring-major and direction-minor; Validate and
    /// CreateEvaluator depend on it.
    /// </summary>
    public List<Mm3dDirectionalFocusSample> Samples { get; set; } = [];

    [JsonIgnore]
    public int DirectionCount => CountDirections(AngleStepDegrees, RingCount);

    [JsonIgnore]
    public double FieldWidthMm => AddressSpanMm * CalibrationExtentRatio;

    [JsonIgnore]
    public double FieldHeightMm => FieldWidthMm;

    /// <summary>
    /// Four diagonal directions at 45°, 135°, 225° and 315°; this layout switches geometry to exact
    /// square corners and changes how COR nodes are read and how angles are blended.
    /// </summary>
    [JsonIgnore]
    public bool UsesNativeFourDirectionLayout =>
        DirectionCount == 4 && AngleStepDegrees == 90.0 && StartAngleDegrees == 45.0;

    /// <summary>
    /// Start angle is normalized here because Validate rejects an unnormalized one. For example, 2
    /// rings at a 90° step give 1 + 2 × 4 = 9 samples.
    /// </summary>
    public static Mm3dDirectionalFocusSession Create(
        double addressSpanMm,
        int ringCount,
        double calibrationExtentRatio = 1.0,
        double angleStepDegrees = 90.0,
        double startAngleDegrees = 45.0)
    {
        var result = new Mm3dDirectionalFocusSession
        {
            AddressSpanMm = addressSpanMm,
            RingCount = ringCount,
            CalibrationExtentRatio = calibrationExtentRatio,
            AngleStepDegrees = angleStepDegrees,
            StartAngleDegrees = NormalizeAngle(startAngleDegrees)
        };
        // Runs before the list is allocated, so an oversized ring or direction count throws before
        // any capacity is reserved.
        int directionCount = result.ValidateConfiguration();
        result.Samples = new(1 + ringCount * directionCount);
        // The centre keeps all-zero geometry, matching Geometry(0, -1) returning default, so
        // Validate accepts it.
        result.Samples.Add(new Mm3dDirectionalFocusSample { DirectionIndex = -1 });
        for (int ring = 1; ring <= ringCount; ring++)
        {
            for (int direction = 0; direction < directionCount; direction++)
            {
                var geometry = result.Geometry(ring, direction);
                result.Samples.Add(new Mm3dDirectionalFocusSample
                {
                    Index = result.Samples.Count,
                    RingIndex = ring,
                    DirectionIndex = direction,
                    AngleDegrees = geometry.Angle,
                    GridRadius = geometry.Radius,
                    GridX = geometry.X,
                    GridY = geometry.Y,
                    Xmm = geometry.Xmm,
                    Ymm = geometry.Ymm,
                    RadiusMm = geometry.RadiusMm
                });
            }
        }
        return result;
    }

    private readonly record struct SampleGeometry(
        double Angle,
        double Radius,
        double X,
        double Y,
        double Xmm,
        double Ymm,
        double RadiusMm);

    /// <summary>
    /// Places a sample so that the outer ring touches the square of half-width 32 × ratio. For
    /// example, with ratio 1 and 4 rings, ring 2 at 0° gets radius 32 / 1 / 4 × 2 = 16, while at
    /// 45° it gets 32 / 0.7071 / 4 × 2 ≈ 22.63.
    /// </summary>
    private SampleGeometry Geometry(int ring, int direction)
    {
        if (ring == 0) return default;
        double extent = 32 * CalibrationExtentRatio;
        double angle = NormalizeAngle(StartAngleDegrees + direction * AngleStepDegrees);
        double radians = angle * Math.PI / 180.0;
        double cos = Math.Cos(radians);
        double sin = Math.Sin(radians);
        double requested = extent / Math.Max(Math.Abs(cos), Math.Abs(sin)) / RingCount * ring;
        double x = requested * cos;
        double y = requested * sin;
        // The native layout uses exact corner coordinates instead of cos and sin. Direction 0 is
        // (+,+), 1 is (−,+), 2 is (−,−) and 3 is (+,−), with radius √2 × side.
        if (AngleStepDegrees == 90 && StartAngleDegrees == 45)
        {
            requested = Math.Sqrt(2) * (extent / RingCount) * ring;
            double side = extent / RingCount * ring;
            x = direction is 0 or 3 ? side : -side;
            y = direction is 0 or 1 ? side : -side;
        }
        // Grid units are converted to millimetres: with AddressSpanMm 100, x = 16 gives 25 mm.
        double physicalX = x / 64.0 * AddressSpanMm;
        double physicalY = y / 64.0 * AddressSpanMm;
        double physicalRadius = requested / 64.0 * AddressSpanMm;
        if (!double.IsFinite(requested) || requested <= 0 ||
            !double.IsFinite(physicalX) || !double.IsFinite(physicalY) ||
            !double.IsFinite(physicalRadius) || physicalRadius <= 0)
            throw new InvalidDataException("The directional sample position cannot be represented.");
        return new(angle, requested, x, y, physicalX, physicalY, physicalRadius);
    }

    public static Mm3dDirectionalFocusSession FromCor(
        double addressSpanMm,
        int ringCount,
        double calibrationExtentRatio,
        double angleStepDegrees,
        double startAngleDegrees,
        byte[] baselineCor)
    {
        var result = Create(addressSpanMm, ringCount, calibrationExtentRatio,
            angleStepDegrees, startAngleDegrees);
        result.ReadFocusFromCor(baselineCor);
        return result;
    }

    /// <summary>
    /// Overwrites every sample's FocusS, including the centre's, from the baseline table. The
    /// stored integers are divided by 10 and clamped to ±65535.
    /// </summary>
    public void ReadFocusFromCor(byte[] baselineCor)
    {
        Validate();
        // Its result is not used here; the Read helper below indexes the bytes directly.
        Mm3dCorGrid.Parse(baselineCor);
        // Node (x, y) is 12 bytes, row-major with 65 nodes per row, and its focus is a
        // little-endian Int32 at byte 8. Coordinates are clamped to 0..64, so node (1, 0) is at
        // offset 20.
        double Read(int x, int y) => BinaryPrimitives.ReadInt32LittleEndian(baselineCor.AsSpan(
            (Math.Clamp(y, 0, 64) * 65 + Math.Clamp(x, 0, 64)) * 12 + 8, 4));
        foreach (var sample in Samples)
        {
            // The native layout reads a single node at the truncated position, with no
            // interpolation.
            if (UsesNativeFourDirectionLayout)
            {
                int x = (int)Math.Clamp((sample.RingIndex == RingCount
                    ? 32 + sample.GridX : 32 + Math.Floor(sample.GridX)), 0, 64);
                int y = (int)Math.Clamp((sample.RingIndex == RingCount
                    ? 32 + sample.GridY : 32 + Math.Floor(sample.GridY)), 0, 64);
                int signedTenthMicrons = (int)Read(x, y);
                // Integer division truncates toward zero, so −17 becomes −1 and only whole values
                // are stored.
                sample.FocusS = Math.Clamp(signedTenthMicrons / 10, -65535, 65535);
                continue;
            }
            // Other layouts use bilinear interpolation of the four surrounding nodes at the exact
            // position.
            double fx = Math.Clamp(32 + sample.GridX, 0, 64);
            double fy = Math.Clamp(32 + sample.GridY, 0, 64);
            // Capping at 63 keeps x0 + 1 ≤ 64. At fx = 64, x0 = 63 and dx = 1, so node 64 gets the
            // full weight. At fx = 40.25, node 40 weighs 0.75 and node 41 weighs 0.25.
            int x0 = Math.Min((int)Math.Floor(fx), 63);
            int y0 = Math.Min((int)Math.Floor(fy), 63);
            double dx = fx - x0;
            double dy = fy - y0;
            double signedTenthMicronsInterpolated =
                (1 - dx) * (1 - dy) * Read(x0, y0) +
                dx * (1 - dy) * Read(x0 + 1, y0) +
                (1 - dx) * dy * Read(x0, y0 + 1) +
                dx * dy * Read(x0 + 1, y0 + 1);
            sample.FocusS = Math.Clamp(signedTenthMicronsInterpolated / 10, -65535, 65535);
        }
        // Rejects read values outside the focus range, for example above 32767 when
        // NativeStoredValues is false. The samples have already been changed when this throws.
        Validate();
    }

    public void SetFocusS(int index, double focusS)
    {
        // The unsigned cast rejects negative indexes and indexes ≥ Count in one comparison; index
        // 0 is the centre.
        if ((uint)index >= Samples.Count)
            throw new ArgumentOutOfRangeException(nameof(index));
        ValidateFocus(focusS);
        Samples[index].FocusS = focusS;
    }

    public double InterpolateFocusS(double gridX, double gridY)
    {
        // Builds every spline again on each call; BuildCor instead builds one evaluator and uses
        // it for all nodes.
        return CreateEvaluator()(gridX, gridY);
    }

    public byte[] BuildCor(byte[] baselineCor)
    {
        Mm3dCorGrid.Parse(baselineCor);
        var evaluate = CreateEvaluator();
        // Only the focus field of each node is overwritten; all other bytes come from the baseline
        // copy.
        var result = (byte[])baselineCor.Clone();
        for (int y = 0; y < 65; y++)
        {
            for (int x = 0; x < 65; x++)
            {
                // Node x maps to evaluator coordinate x − 32. Multiplying by 10 restores the
                // stored units, and the cast truncates toward zero. The evaluator clamps to
                // ±65535, so the result is at most 655350.
                int focus = checked((int)(evaluate(x - 32, y - 32) * 10.0));
                BinaryPrimitives.WriteInt32LittleEndian(
                    result.AsSpan((y * 65 + x) * 12 + 8, 4), focus);
            }
        }
        return result;
    }

    public Func<double, double, double> CreateEvaluator()
    {
        Validate();
        int directions = DirectionCount;
        var curves = new NaturalSpline[directions];
        for (int d = 0; d < directions; d++)
        {
            // radii[0] stays 0, which anchors each spline at the centre value.
            var radii = new double[RingCount + 1];
            var values = new double[RingCount + 1];
            values[0] = Samples[0].FocusS;
            for (int ring = 1; ring <= RingCount; ring++)
            {
                // Follows the Samples order: with 4 directions, ring 2 and direction 1 gives index
                // 1 + 4 + 1 = 6.
                var sample = Samples[1 + (ring - 1) * directions + d];
                radii[ring] = sample.GridRadius;
                values[ring] = sample.FocusS;
            }
            curves[d] = new NaturalSpline(radii, values);
        }

        // Values are captured now, so later SetFocusS or property changes do not affect an
        // evaluator already returned.
        double centre = Samples[0].FocusS;
        double start = StartAngleDegrees;
        double step = AngleStepDegrees;
        bool native = UsesNativeFourDirectionLayout;
        return (x, y) =>
        {
            if (!double.IsFinite(x) || !double.IsFinite(y))
                throw new InvalidDataException("Focus coordinates must be finite.");
            if (x == 0 && y == 0) return centre;
            double r = Hypot(x, y);
            // Angle is measured from the first direction and normalized into [0, 360).
            double angle = NormalizeAngle(Math.Atan2(y, x) * 180.0 / Math.PI - start);
            // The cap keeps d0 valid when angle / step reaches the direction count; d1 wraps from
            // the last direction back to the first.
            int d0 = Math.Min((int)(angle / step), directions - 1);
            int d1 = (d0 + 1) % directions;
            // When 360 is not a multiple of the step, the last sector is shorter: a 100° step
            // gives 4 directions, and the last sector spans 360 − 300 = 60°.
            double span = d0 == directions - 1 ? 360 - d0 * step : step;
            double t = (angle - d0 * step) / span;
            if (native)
            {
                // Computes the fraction within each quarter-turn starting at 45°: a point at 90°
                // gives (π/2 − π/4 + 2π) % (π/2) = π/4, so t = 0.5.
                t = (Math.Atan2(y, x) - Math.PI / 4.0 + Math.PI * 2.0) % (Math.PI / 2.0) / (Math.PI / 2.0);
            }
            // Both directional splines are evaluated at the same radius and then blended by angle.
            double v = t * curves[d1].Evaluate(r) + (1 - t) * curves[d0].Evaluate(r);
            if (!double.IsFinite(v))
                throw new InvalidDataException("The directional focus interpolation is not finite.");
            return Math.Clamp(v, -65535, 65535);
        };
    }

    public string ToJson()
    {
        Validate();
        return JsonSerializer.Serialize(this, JsonOptions);
    }

    public static Mm3dDirectionalFocusSession FromJson(string json)
    {
        // A null input also throws here, before any parsing.
        if (json is null || json.Length > MaximumJsonCharacters)
            throw new InvalidDataException(
                "Directional focus JSON exceeds the x86 parsing-memory budget.");
        // Pre-scans the tokens so that an oversized sample array fails the budget before the
        // deserializer builds the list.
        var trajectory = new System.Text.Json.Utf8JsonReader(Encoding.UTF8.GetBytes(json));
        long sampleReads = 0;
        while (trajectory.Read())
        {
            // Only a top-level "Samples" property is matched, and the match is case-sensitive.
            if (trajectory.TokenType != System.Text.Json.JsonTokenType.PropertyName ||
                trajectory.CurrentDepth != 1 ||
                !trajectory.ValueTextEquals("Samples"))
                continue;
            if (!trajectory.Read() || trajectory.TokenType !=
                System.Text.Json.JsonTokenType.StartArray)
                throw new InvalidDataException("Directional focus samples must be an array.");
            int arrayDepth = trajectory.CurrentDepth;
            while (trajectory.Read() && (trajectory.TokenType !=
                System.Text.Json.JsonTokenType.EndArray ||
                trajectory.CurrentDepth != arrayDepth))
            {
                // Counts only tokens directly inside the array: each element is counted once at
                // its start, and nested tokens are skipped.
                if (trajectory.CurrentDepth != arrayDepth + 1) continue;
                if (trajectory.TokenType is System.Text.Json.JsonTokenType.EndObject or
                    System.Text.Json.JsonTokenType.EndArray)
                    continue;
                ValidateSampleBudget(++sampleReads);
            }
        }
        var result = JsonSerializer.Deserialize<Mm3dDirectionalFocusSession>(json, JsonOptions)
            ?? throw new InvalidDataException("The directional focus session is empty.");
        result.Validate();
        return result;
    }

    public void Validate()
    {
        // Recomputes every sample's geometry and compares it with exact equality, so any edited
        // coordinate or reordered sample fails.
        if (Format != FormatName || Algorithm != AlgorithmRevision)
            throw new InvalidDataException("Unknown directional focus session format or algorithm.");
        int directions = ValidateConfiguration();
        if (Samples is null || Samples.Count != 1 + RingCount * directions ||
            StartAngleDegrees != NormalizeAngle(StartAngleDegrees))
            throw new InvalidDataException("Directional focus samples do not match their layout.");
        for (int index = 0; index < Samples.Count; index++)
        {
            // Maps a position to ring and direction: with 4 directions, index 6 is ring 2,
            // direction 1.
            int ring = index == 0 ? 0 : (index - 1) / directions + 1;
            int direction = index == 0 ? -1 : (index - 1) % directions;
            var sample = Samples[index];
            var geometry = Geometry(ring, direction);
            if (sample is null || sample.Index != index || sample.RingIndex != ring ||
                sample.DirectionIndex != direction ||
                sample.AngleDegrees != geometry.Angle ||
                sample.GridRadius != geometry.Radius ||
                sample.GridX != geometry.X || sample.GridY != geometry.Y ||
                sample.Xmm != geometry.Xmm || sample.Ymm != geometry.Ymm ||
                sample.RadiusMm != geometry.RadiusMm)
                throw new InvalidDataException("Invalid directional focus sample geometry.");
            ValidateFocus(sample.FocusS);
        }
    }

    private int ValidateConfiguration()
    {
        Positive(AddressSpanMm, nameof(AddressSpanMm));
        Positive(CalibrationExtentRatio, nameof(CalibrationExtentRatio));
        if (!double.IsFinite(FieldWidthMm) || !double.IsFinite(64.0 * 0.5 * CalibrationExtentRatio))
            throw new InvalidDataException("The directional calibration field is not finite.");
        if (!double.IsFinite(StartAngleDegrees))
            throw new InvalidDataException("The first direction must be finite.");
        ValidateConfigurationBudget(AngleStepDegrees, RingCount);
        return CountDirections(AngleStepDegrees, RingCount);
    }

    /// <summary>
    /// Adds retained samples from elsewhere to this layout's count, guarding the sum against long
    /// overflow. A 1° step with 16 rings gives 5761 samples and passes; a 0.5° step gives 11521 and
    /// exceeds the 8064 limit.
    /// </summary>
    public static int ValidateConfigurationBudget(
        double angleStepDegrees, int ringCount, long retainedSampleCount = 0)
    {
        if (ringCount is < 1 or > 16)
            throw new InvalidDataException("Set 1 to 16 focus rings.");
        int directions = CountDirections(angleStepDegrees, ringCount);
        int total = checked(1 + ringCount * directions);
        if (retainedSampleCount < 0 || retainedSampleCount > long.MaxValue - total)
            throw new InvalidDataException("Invalid retained focus sample count.");
        ValidateSampleBudget(retainedSampleCount + total);
        return total;
    }

    public static long EstimateWorkingBytes(long sampleCount)
    {
        // The cap keeps the multiply-add inside long range. Negative or larger counts return
        // long.MaxValue, which always fails the budget.
        if (sampleCount < 0 || sampleCount > 1_125_899_906_842_495L) return long.MaxValue;
        return FixedWorkingBytes + sampleCount * EstimatedBytesPerSample;
    }

    public static void ValidateSampleBudget(long totalSampleCount)
    {
        long estimatedBytes = EstimateWorkingBytes(totalSampleCount);
        if (estimatedBytes > MaximumWorkingBytes)
            throw new InvalidDataException(FormattableString.Invariant(
                $"Directional focus needs {totalSampleCount} samples (estimated {estimatedBytes / 1048576.0:0.##} MiB); the x86 calibration budget is {MaximumWorkingBytes / 1048576} MiB. Increase the angle interval or reduce the ring count; saved drafts are retained."
            ));
    }

    private void ValidateFocus(double value)
    {
        double minimum = NativeStoredValues ? -65535 : short.MinValue;
        double maximum = NativeStoredValues ? 65535 : short.MaxValue;
        if (!double.IsFinite(value) || value < minimum || value > maximum)
            throw new InvalidDataException("Focus S must be a finite supported controller correction.");
    }

    private static int CountDirections(double step, int rings)
    {
        if (!double.IsFinite(step) || step <= 0 || step > 360)
            throw new InvalidDataException("The direction interval must be greater than zero and at most 360 degrees.");
        // Ceiling covers steps that do not divide 360: 360 / 100 = 3.6 gives 4 directions. The
        // sample estimate treats fewer than 1 ring as 1.
        double directions = Math.Ceiling(360 / step);
        double samples = directions * Math.Max(rings, 1) + 1;
        if (!double.IsFinite(samples))
            throw new InvalidDataException(
                "This angle interval requires a non-finite sample count and cannot be allocated by the x86 calibration editor.");
        // Checked before the int cast, so the cast can only fail for counts already rejected here.
        if (samples > MaximumSamples)
            throw new InvalidDataException(FormattableString.Invariant(
                $"Directional focus needs {samples:G} samples (estimated {(FixedWorkingBytes + samples * EstimatedBytesPerSample) / 1048576.0:0.##} MiB); it exceeds both the {MaximumSamples} trajectory-point ceiling and the {MaximumWorkingBytes / 1048576} MiB x86 calibration budget."));
        return checked((int)directions);
    }
    /// <summary>
    /// C# % keeps the sign of the dividend: −30 becomes 330 and 720 becomes 0.
    /// </summary>
    private static double NormalizeAngle(double degrees)
    {
        double result = degrees % 360;
        return result < 0 ? result + 360 : result;
    }

    /// <summary>
    /// Scales the coordinates when the larger one is outside 1e±150, so squaring neither overflows
    /// nor underflows.
    /// </summary>
    private static double Hypot(double x, double y)
    {
        double scale = Math.Max(Math.Abs(x), Math.Abs(y));
        if (scale == 0) return 0;
        if (scale > 1e150 || scale < 1e-150)
        {
            double nx = x / scale, ny = y / scale;
            return scale * Math.Sqrt(nx * nx + ny * ny);
        }
        return Math.Sqrt(x * x + y * y);
    }

    private static void Positive(double value, string name)
    {
        if (!double.IsFinite(value) || value <= 0)
            throw new ArgumentOutOfRangeException(name);
    }

    /// <summary>
    /// Natural cubic spline: c[0] and c[n−1] stay 0, so the second derivative is zero at both ends.
    /// Each segment is y + b·t + c·t² + d·t³, with t measured from the segment start.
    /// </summary>
    private sealed class NaturalSpline
    {
        private readonly double[] _x, _y, _b, _c, _d;
        private readonly double _radiusScale;
        public NaturalSpline(double[] x, double[] y)
        {
            // Extreme radii are divided by the outer radius so the coefficients stay
            // representable; Evaluate applies the same scale.
            _radiusScale = x[^1] < 1e-90 || x[^1] > 1e90 ? x[^1] : 1;
            if (_radiusScale != 1) x = x.Select(value => value / _radiusScale).ToArray();
            _x = x; _y = y;
            int n = x.Length;
            var h = Enumerable.Range(0, n - 1).Select(i => x[i + 1] - x[i]).ToArray();
            // Radii must be strictly increasing from the centre's 0; equal or reversed ring radii
            // throw here.
            if (h.Any(v => !double.IsFinite(v) || v <= 0))
                throw new InvalidDataException("Focus radii must be finite and increasing.");
            _c = new double[n]; _b = new double[n - 1]; _d = new double[n - 1];
            if (n > 2)
            {
                // Builds the tridiagonal system for the interior c values, solved by forward
                // elimination and then back substitution.
                var diagonal = Enumerable.Range(0, n - 2).Select(i => 2.0 * (h[i] + h[i + 1])).ToArray();
                var right = Enumerable.Range(0, n - 2).Select(i => 3.0 * ((y[i + 2] - y[i + 1]) / h[i + 1] - (y[i + 1] - y[i]) / h[i])).ToArray();
                for (int i = 1; i < n - 2; i++)
                {
                    double scale = h[i] / diagonal[i - 1];
                    diagonal[i] -= scale * h[i];
                    right[i] -= scale * right[i - 1];
                }
                _c[n - 2] = right[^1] / diagonal[^1];
                for (int i = n - 4; i >= 0; i--) _c[i + 1] = (right[i] - h[i + 1] * _c[i + 2]) / diagonal[i];
            }
            for (int i = 0; i < n - 1; i++)
            {
                _b[i] = (y[i + 1] - y[i]) / h[i] - (2 * _c[i] + _c[i + 1]) * h[i] / 3;
                _d[i] = (_c[i + 1] - _c[i]) / (3 * h[i]);
            }
            if (_b.Any(value => !double.IsFinite(value)) ||
                _c.Any(value => !double.IsFinite(value)) ||
                _d.Any(value => !double.IsFinite(value)))
                throw new InvalidDataException("The focus spline coefficients cannot be represented.");
        }

        public double Evaluate(double radius)
        {
            radius /= _radiusScale;
            // With one ring there are only two knots, so the curve is the straight line through
            // the centre and that ring, extended without limit.
            if (_x.Length == 2)
            {
                double slope = (_y[1] - _y[0]) / (_x[1] - _x[0]);
                return slope == 0 ? _y[0] : _y[0] - _x[0] * slope + slope * radius;
            }
            // Beyond the outer ring, values extrapolate linearly using the slope of the last cubic
            // at its end. A zero slope returns the endpoint value directly.
            if (radius > _x[^1])
            {
                int last = _b.Length - 1;
                double extension = _x[^1] - _x[^2];
                double slope = _b[last] + 2 * _c[last] * extension +
                    3 * _d[last] * extension * extension;
                return slope == 0 ? _y[^1] : _y[^1] + slope * (radius - _x[^1]);
            }
            int segment = 0;
            while (segment < _b.Length - 1 && radius > _x[segment + 1]) segment++;
            double t = radius - _x[segment];
            return _y[segment] + t * _b[segment] + t * _c[segment] * t +
                t * _d[segment] * t * t;
        }
    }
}
