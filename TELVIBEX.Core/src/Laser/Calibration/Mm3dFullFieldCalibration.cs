/*
 * Builds a 65 × 65 node correction table from field measurements. Each node holds three
 * little-endian 32-bit integers stored at ten times their unit value. The measurements can be a
 * full grid of measured points, cumulative ring distances along the four half-axes, or a sparse 3
 * × 3 grid fitted by least squares. Each builder validates its samples and models how nominal
 * positions land as measured ones, using a Surface over the grid, piecewise-linear ring
 * interpolation, an external polynomial grid or a fitted quadratic with radial terms. It then
 * either inverts that model and resamples it through the baseline table, or adds interpolated
 * residuals straight onto a copy of the baseline. RawComponent reads any table by bilinear
 * interpolation in controller counts, and each Build method checks value ranges and folded cells
 * before returning errors before and after together with counts of extrapolated, saturated,
 * inherited-fold or failed samples.
 */
using System.Buffers.Binary;
using System.Globalization;

namespace TELVIBEX.Core.Laser.Calibration;

public static class Mm3dFullFieldCalibration
{
    public const string ManualProportionalRevision = "ELCALIB.GENSCALE.CLASSIC/1";
    public const string ManualGridRevision = "ELCALIB.GENZGRID.CLASSIC/1";
    public const string PolynomialGridRevision = "GLOBAL_NATURAL_CUBIC_COORDINATE_INVERSE/1";
    public const string DirectProportionalRevision = "PROPORTIONAL_MEASURED_INVERSE/1";
    public const string SparseFitRevision = "SPARSE_XY_QUADRATIC_RADIAL_QR/1";
    /// <summary>
    /// A node stores X, Y and a third component (the one ApplyManualGridFocus adjusts), so a full
    /// table is 65 × 65 × 12 = 50,700 bytes, the literal length the validators check.
    /// </summary>
    public const int PointsPerAxis = 65;
    public const int PointsPerPlane = PointsPerAxis * PointsPerAxis;
    public const int ScxByteLength = PointsPerPlane * 12;
    /// <summary>
    /// Immutable 2D vector used both for millimetre positions and for controller counts, depending
    /// on the caller; Norm is the Euclidean length.
    /// </summary>
    private readonly record struct P(double X, double Y)
    {
        public static P operator +(P a, P b) => new(a.X + b.X, a.Y + b.Y);
        public static P operator -(P a, P b) => new(a.X - b.X, a.Y - b.Y);
        public static P operator *(P a, double s) => new(a.X * s, a.Y * s);
        public double Norm => Math.Sqrt(X * X + Y * Y);
    }

    /// <summary>
    /// Z component of the 2D cross product: positive when b turns counter-clockwise from a. It
    /// serves as the Jacobian determinant in fold tests and as the denominator in Cramer's-rule
    /// solves.
    /// </summary>
    private static double Cross(P a, P b) => a.X * b.Y - a.Y * b.X;
    public static IReadOnlyList<Mm3dGridCalibrationSample> ParseGridText(string text, int gridSize)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Only odd sizes from 3 to 65 pass, so a grid always has a centre point.
        if (gridSize is < 3 or > 65 || gridSize % 2 == 0) throw new ArgumentOutOfRangeException(nameof(gridSize));
        var list = new List<Mm3dGridCalibrationSample>();
        // A leading byte-order mark is dropped and lines are split on LF only; the Trim below
        // removes any CR, so CRLF files parse the same way.
        foreach (string raw in text.TrimStart('\uFEFF').Split('\n'))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#') || line.StartsWith(';')) continue;
            // Spaces, tabs, commas and semicolons all separate fields, and empty entries are
            // removed, so repeated separators are tolerated, but exactly three tokens are
            // required.
            var parts = line.Split([' ', '\t', ',', ';'], StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 3 ||
                !int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int i) ||
                !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double x) ||
                !double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double y))
                throw new InvalidDataException("格点 TXT 每行必须为从 1 开始的编号、实测 X(mm)、实测 Y(mm)。");
            // Line order does not matter, because ValidateSamples places each point by its Index
            // rather than by position.
            list.Add(new Mm3dGridCalibrationSample(i, x, y));
        }
        // For example, gridSize 5 needs exactly 25 data lines numbered 1 to 25; the parsed list is
        // returned unchanged, not reordered.
        ValidateSamples(list, gridSize);
        return list;
    }

    public static Mm3dFullFieldCalibrationResult BuildGrid(byte[] baselineCor, Mm3dCalibrationDomain domain, int gridSize,
        IReadOnlyList<Mm3dGridCalibrationSample> samples, Mm3dGridAlgorithm algorithm)
    {
        ArgumentNullException.ThrowIfNull(domain);
        domain.ValidateGridSize(gridSize);
        if (!Enum.IsDefined(algorithm)) throw new ArgumentOutOfRangeException(nameof(algorithm));
        // The polynomial path is handed off with default flags, raw range validation and focus
        // resampling.
        if (algorithm == Mm3dGridAlgorithm.Polynomial) return BuildPolynomialGrid(baselineCor, domain, gridSize, samples);
        P[] measured = ValidateSamples(samples, gridSize);
        // The Surface constructor throws on abnormal neighbour spacing or folded cells before any
        // table work starts; Map sends a nominal millimetre position to its measured position.
        var surface = new Surface(gridSize, domain.CalibrationSpanMm, measured, algorithm);
        // Nominal targets are taken in the same index order as the measured points, so measured[i]
        // and target[i] describe the same grid point.
        P[] target = domain.CreateGridTargets(gridSize).Select(s => new P(s.MeasuredXmm, s.MeasuredYmm)).ToArray();
        // Build receives the forward Map and the Newton-based Inverse, and writes the method tag
        // as GRID_ plus the upper-cased algorithm name.
        return Build(baselineCor, domain, surface.Map, surface.Inverse, "GRID_" + algorithm.ToString().ToUpperInvariant(), measured, target);
    }

    public static Mm3dFullFieldCalibrationResult BuildProportional(byte[] baselineCor, Mm3dCalibrationDomain domain,
        IReadOnlyList<Mm3dProportionalSample> samples, bool nativeStoredTable = false)
    {
        ArgumentNullException.ThrowIfNull(domain); ArgumentNullException.ThrowIfNull(samples); domain.ValidateRingCount(samples.Count);
        // Each sample goes into slot Ring − 1; a null, an out-of-range ring or a second sample for
        // the same ring throws, so rings must be exactly 1..n.
        int n = samples.Count; var ring = new Mm3dProportionalSample?[n];
        foreach (var s in samples) { if (s == null || s.Ring < 1 || s.Ring > n || ring[s.Ring - 1] != null) throw new InvalidDataException("比例法圈号必须从 1 连续编号且不能重复。"); ring[s.Ring - 1] = s; }
        // Index 0 stays 0 in every array, so the first increment is measured from the centre and
        // the piecewise-linear functions below start at the origin.
        double[] a = new double[n + 1], b = new double[n + 1], c = new double[n + 1], d = new double[n + 1];
        for (int i = 1; i <= n; i++) { a[i] = ring[i - 1]!.A; b[i] = ring[i - 1]!.B; c[i] = ring[i - 1]!.C; d[i] = ring[i - 1]!.D;
            // Each cumulative distance must be finite, strictly larger than the previous one, and
            // its increment must lie between 0.1 and 4 nominal steps; with a span of 100 mm and n
            // = 5 the step is 10 mm, so each increment must be within [1, 40] mm.
            foreach (var v in new[] { a, b, c, d }) if (!double.IsFinite(v[i]) || v[i] <= v[i - 1] || v[i] - v[i - 1] < domain.CalibrationSpanMm / (2 * n) * 0.1 || v[i] - v[i - 1] > domain.CalibrationSpanMm / (2 * n) * 4) throw new InvalidDataException("A/B/C/D 必须为由中心向外严格递增的正累计距离；请检查圈号、单位或异常测点。"); }
        double step = domain.CalibrationSpanMm / (2 * n); var measured = new List<P>(); var nominal = new List<P>();
        // Four points per ring in the order +X, +Y, −X, −Y; measured and nominal stay
        // index-aligned for the error sums below.
        for (int i = 1; i <= n; i++) { measured.AddRange([new P(a[i], 0), new P(0, b[i]), new P(-c[i], 0), new P(0, -d[i])]); nominal.AddRange([new P(step * i, 0), new P(0, step * i), new P(-step * i, 0), new P(0, -step * i)]); }
        if (nativeStoredTable) ValidateNativeStoredCor(baselineCor, domain); else ValidateRawCor(baselineCor);
        // The result starts as a copy of the baseline; direct collects only the added deltas and
        // stays zero elsewhere, including the whole third component.
        byte[] result = (byte[])baselineCor.Clone();
        // radius is the number of table nodes each ring covers, by integer division:
        // HalfGridIntervals 32 with 4 rings gives 8 nodes per ring, while 5 rings give 6, leaving
        // the outermost two nodes on each half-axis with a zero delta.
        var direct = new byte[50700]; int half = domain.HalfGridIntervals, radius = half / n;
        foreach (int axis in new[] {0,1,2,3})
        {
            double[] values = axis switch { 0 => a, 1 => b, 2 => c, _ => d };
            // Axes 0 and 1 run outward in the positive direction, axes 2 and 3 in the negative; t
            // picks the X (0) or Y (1) component.
            int sign = axis < 2 ? 1 : -1, t = axis % 2;
            double previous = 0;
            for (int ring2 = 1; ring2 <= n; ring2++)
            {
                // AddressSpanMm / 64 is the millimetre spacing between nodes, so this is the
                // measured cumulative distance minus the nominal distance of the ring's outermost
                // node, i.e. the radial error at that node.
                double current = values[ring2] - domain.AddressSpanMm / 32 * 0.5 * (ring2 * radius);
                for (int inner = 1; inner <= radius; inner++)
                {
                    // The error is interpolated linearly from the previous ring's outer node to
                    // this one, converted to counts by GalvoIntRange / AddressSpanMm and scaled by
                    // 10 for storage; the −sign factor makes a positive error (point landed too
                    // far out) pull the node back toward the centre on both sides. The checked
                    // cast throws OverflowException if the value does not fit.
                    int delta = checked((int)((previous + (current - previous) * (inner / (double)radius)) * (-sign * 10d) * (domain.GalvoIntRange / domain.AddressSpanMm)));
                    // Node 32 is the table centre; the node index walks outward by one per inner
                    // step, across successive rings.
                    int node = 32 + sign * ((ring2 - 1) * radius + inner);
                    for (int coordinate = 0; coordinate < 65; coordinate++)
                    {
                        // For X (t = 0) the same delta is written into column node of every row;
                        // for Y it fills row node of every column, so each half-axis correction is
                        // constant across the perpendicular direction.
                        int offset = ((t == 0 ? coordinate * 65 + node : node * 65 + coordinate) * 12) + t * 4;
                        BinaryPrimitives.WriteInt32LittleEndian(direct.AsSpan(offset, 4), delta);
                    }
                }
                previous = current;
            }
        }
        // Baseline and deltas are summed int by int over all three components; a checked overflow
        // throws OverflowException rather than wrapping.
        for (int index = 0; index < result.Length; index += 4)
        {
            int before = BinaryPrimitives.ReadInt32LittleEndian(baselineCor.AsSpan(index, 4));
            int after = BinaryPrimitives.ReadInt32LittleEndian(direct.AsSpan(index, 4));
            BinaryPrimitives.WriteInt32LittleEndian(result.AsSpan(index, 4), checked(before + after));
        }
        if (nativeStoredTable) ValidateNativeStoredCor(result, domain); else ValidateRawCor(result);
        // InspectTableFold is used instead of ValidateTableFold, so folds are reported as counts
        // in the result instead of rejecting the table.
        var inverseFold = InspectTableFold(result, baselineCor, domain);
        // Counts per millimetre: 65,536 controller counts span AddressSpanMm.
        double scale = 65536d / domain.AddressSpanMm;
        // The nodes from first to last span the measured block; inverseField holds the millimetre
        // positions the baseline table produces at those nodes, so it can map board output back to
        // nominal coordinates.
        int nodeCount = half * 2 + 1, first = 32 - half;
        var inverseField = new P[nodeCount * nodeCount];
        for (int y = 0; y < nodeCount; y++) for (int x = 0; x < nodeCount; x++)
            { var control = new P(-32768 + (x + first) * 1024, -32768 + (y + first) * 1024);
              inverseField[y * nodeCount + x] = (control + RawDelta(baselineCor, control)) * (1 / scale); }
        double before2 = 0, beforeMax = 0;
        // Error before correction is the distance between each measured ring point and its nominal
        // point.
        for (int i = 0; i < measured.Count; i++) { double e = (measured[i] - nominal[i]).Norm; before2 += e*e; beforeMax = Math.Max(beforeMax, e); }
        double afterMax = double.NaN, afterRms = double.NaN; string? reason = null;
        try { var inverseSurface = new Surface(nodeCount, domain.CalibrationSpanMm, inverseField, Mm3dGridAlgorithm.BiLinear);
            // For each nominal point: board output through the new table, converted to
            // millimetres, mapped back through the baseline-derived bilinear surface to a nominal
            // coordinate, then pushed through the measured proportional model; its distance from
            // the nominal point is the predicted residual.
            double ss = 0, max = 0; foreach (var p in nominal) { var actual = p * scale; var cmd = actual + RawDelta(result, actual); var measuredB = cmd * (1 / scale); double err = (ForwardPoint(inverseSurface.Inverse(measuredB)) - p).Norm; ss += err*err; max = Math.Max(max, err); }
            afterRms = Math.Sqrt(ss / nominal.Count); afterMax = max;
        } catch (InvalidDataException ex) { reason = ex.Message; }
        int saturated = 0;
        // Samples the working field on a 65 × 65 lattice; a point whose proportional inverse lies
        // beyond half the calibration span counts as saturated.
        for (int y = 0; y <= 64; y++) for (int x = 0; x <= 64; x++) {
            var q = new P(domain.WorkingFieldMm * (x / 64d - 0.5), domain.WorkingFieldMm * (y / 64d - 0.5));
            var solved = InversePoint(q);
            if (Math.Abs(solved.X) > domain.CalibrationSpanMm / 2 + 1e-8 || Math.Abs(solved.Y) > domain.CalibrationSpanMm / 2 + 1e-8)
                saturated++;
            // Throws if the new table yields a non-finite output anywhere in the working field.
            var scaled = q * scale; var output = scaled + RawDelta(result, scaled); ValidateFiniteControllerOutput(output); } 
        return new Mm3dFullFieldCalibrationResult(result, baselineCor, domain, "PROPORTIONAL_CUMULATIVE_ABCD_ITERATIVE",
            Math.Sqrt(before2 / measured.Count), beforeMax, afterRms, afterMax, 0, inverseFold.InheritedCells, saturated, 0, null, inverseFold.WorkingFieldFolds, inverseFold.NewFolds, reason);

        // Piecewise-linear map from nominal to measured distance. With step 10 and a = [0, 9.8,
        // 19.9], an input of 15 gives r = 1.5, i = 1 and 9.8 + 10.1 × 0.5 = 14.85. Beyond the last
        // ring, i is capped at n − 1, so the last segment is extended.
        double ProportionalForward(double value, double[] positive, double[] negative)
        {
            double r = Math.Abs(value) / step; int i = Math.Min(n - 1, (int)Math.Floor(r));
            double[] side = value < 0 ? negative : positive;
            return (value < 0 ? -1 : 1) * (side[i] + (side[i + 1] - side[i]) * (r - i));
        }
        // Reverse of ProportionalForward: it finds the segment that contains the distance and
        // interpolates back to nominal. With the same data, 15 lies in segment 1 and gives 10 × (1
        // + 5.2 / 10.1) ≈ 15.15. Distances past the last ring extrapolate along the last segment.
        double ProportionalInverse(double value, double[] positive, double[] negative)
        {
            double distance = Math.Abs(value); double[] side = value < 0 ? negative : positive;
            int i = 0; while (i < n - 1 && distance > side[i + 1]) i++;
            return (value < 0 ? -1 : 1) * step * (i + (distance - side[i]) / (side[i + 1] - side[i]));
        }
        // X uses a for positive and c for negative values, Y uses b and d, matching the +X, +Y,
        // −X, −Y sample order.
        P ForwardPoint(P point) => new(ProportionalForward(point.X, a, c), ProportionalForward(point.Y, b, d));
        P InversePoint(P point) => new(ProportionalInverse(point.X, a, c), ProportionalInverse(point.Y, b, d));
    }

    /// <summary>
    /// Returns the points placed at Index − 1, which Surface reads row-major (y × size + x). The
    /// count check comes first, so with every index in range and unique, no slot can stay empty.
    /// </summary>
    private static P[] ValidateSamples(IReadOnlyList<Mm3dGridCalibrationSample> samples, int size)
    {
        ArgumentNullException.ThrowIfNull(samples);
        if (samples.Count != size * size) throw new InvalidDataException("必须录入完整格点；选点试刻不会降低完整测量要求。");
        var p = new P[samples.Count]; var seen = new bool[samples.Count];
        foreach (var s in samples)
        {
            if (s == null || s.Index is < 1 || s.Index > p.Length || seen[s.Index - 1]) throw new InvalidDataException("格点编号必须从 1 开始、连续且不重复。");
            // Coordinates must be finite and within ±20,000 mm on each axis.
            if (!double.IsFinite(s.MeasuredXmm) || !double.IsFinite(s.MeasuredYmm) || Math.Abs(s.MeasuredXmm) > 20000 || Math.Abs(s.MeasuredYmm) > 20000)
                throw new InvalidDataException("格点坐标不是有效的毫米测量值。");
            seen[s.Index - 1] = true; p[s.Index - 1] = new P(s.MeasuredXmm, s.MeasuredYmm);
        }
        return p;
    }

    private static Mm3dFullFieldCalibrationResult Build(byte[] baseline, Mm3dCalibrationDomain domain, Func<P, P> forward, Func<P, P> inverse,
        string method, P[] measured, P[] target)
    {
        // The baseline must hold only in-range raw values before it is resampled.
        ValidateRawCor(baseline);
        // scale converts millimetres to controller counts; limit is half the calibration span, the
        // edge of the measured area in nominal coordinates.
        double scale = 65536d / domain.AddressSpanMm, limit = domain.CalibrationSpanMm / 2d;
        int saturated = 0;
        // Every working-field point must invert to a finite controller output through the
        // baseline; points whose nominal solution lies outside the measured area are counted as
        // saturated, not rejected.
        for (int row = 0; row <= 64; row++)
        {
            for (int column = 0; column <= 64; column++)
            {
                var desired = new P(domain.WorkingFieldMm * (column / 64d - 0.5), domain.WorkingFieldMm * (row / 64d - 0.5));
                var solved = inverse(desired);
                if (Math.Abs(solved.X) > limit + 1e-8 || Math.Abs(solved.Y) > limit + 1e-8)
                {
                    saturated++;
                }
                var command = solved * scale;
                ValidateFiniteControllerOutput(command + RawDelta(baseline, command));
            }
        }
        double before = 0, after = 0, beforeMax = 0, afterMax = 0;
        for (int i = 0; i < measured.Length; i++)
        {
            double e = (measured[i] - target[i]).Norm; before += e * e; beforeMax = Math.Max(beforeMax, e);
            // The after-correction error is only the model's own round trip
            // forward(inverse(target)) − target, so it measures how well the inverse converged,
            // not a new measurement.
            double r = (forward(inverse(target[i])) - target[i]).Norm; after += r * r; afterMax = Math.Max(afterMax, r);
        }
        var output = new byte[50700]; int extrapolated = 0;
        for (int row = 0; row < 65; row++) for (int column = 0; column < 65; column++)
        {
            // Node control coordinates in counts: column 0 is −32768, column 32 is 0 and column 64
            // is +32768, in steps of 1024.
            var delta = new P(-32768 + column * 1024, -32768 + row * 1024);
            var solved = inverse(delta * (1 / scale));
            if (Math.Abs(solved.X) > limit + 1e-8 || Math.Abs(solved.Y) > limit + 1e-8) extrapolated++;
            // The adjustment is chosen so that node control + adjustment equals the command plus
            // the baseline correction at that command, composing the new inverse with the baseline
            // table.
            var command = solved * scale; var adjustment = command + RawDelta(baseline, command) - delta;
            int index = (row * 65 + column) * 12;
            // X and Y adjustments must fit the raw range of ±8192 units and are written at tenfold
            // resolution; out-of-range values throw instead of being clipped.
            WriteRaw(output, index, adjustment.X, -8192, 8191);
            WriteRaw(output, index + 4, adjustment.Y, -8192, 8191);
            // The third component is resampled from the baseline at the corrected command position
            // rather than copied node for node.
            WriteRaw(output, index + 8, RawComponent(baseline, command, 2), -32768, 32767);
        }
        ValidateRawCor(output);
        // Throws on folds inside the working field or new folds; returns the count of non-positive
        // cells inherited from the baseline outside it.
        int inherited = ValidateTableFold(output, baseline, domain);
        // Arguments map to the rms and maximum before and after, the extrapolated node count,
        // inherited non-positive cells and working-field saturated samples, in that order.
        return new Mm3dFullFieldCalibrationResult(output, baseline, domain, method, Math.Sqrt(before / measured.Length), beforeMax,
            Math.Sqrt(after / measured.Length), afterMax, extrapolated, inherited, saturated, 0, null);
    }

    private static void ValidateFiniteControllerOutput(P output)
    {
        if (!double.IsFinite(output.X) || !double.IsFinite(output.Y))
            throw new InvalidDataException("校正计算输出必须为有限数值。");
    }

    /// <summary>
    /// Only the raw convention is checked: exactly 50,700 bytes, and every stored int divided by 10
    /// within ±8192 (X, Y) or ±32768 (third component).
    /// </summary>
    public static void ValidateRawCor(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        if (bytes.Length != 50700) throw new InvalidDataException("COR 必须为 65×65×12 字节。");
        for (int i = 0; i < bytes.Length; i += 4)
        {
            double v = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(i, 4)) / 10d;
            // Ints cycle X, Y, third component per node, so the component is the int index modulo
            // 3.
            int component = (i / 4) % 3;
            double minimum = component == 2 ? -32768 : -8192, maximum = component == 2 ? 32767 : 8191;
            if (v < minimum || v > maximum) throw new InvalidDataException("原始 COR 含越界修正量；不能通过截断掩盖源数据溢出。");
        }
    }

    /// <summary>
    /// The range check is in units, before scaling; the value is then stored times 10, rounded away
    /// from zero, so 12.34 becomes 123 and 0.05 becomes 1.
    /// </summary>
    private static void WriteRaw(byte[] output, int offset, double value, int min, int max)
    {
        if (!double.IsFinite(value) || value < min || value > max)
            throw new InvalidDataException("求解产生超范围 COR 修正量，请检查幅面、K、测量方向与单位。");
        BinaryPrimitives.WriteInt32LittleEndian(output.AsSpan(offset, 4), checked((int)Math.Round(value * 10d, MidpointRounding.AwayFromZero)));
    }
    private static P RawDelta(byte[] bytes, P p) => new(RawComponent(bytes, p, 0), RawComponent(bytes, p, 1));
    /// <summary>
    /// Bilinear interpolation of one component at a point given in counts, returned in units
    /// (stored value / 10).
    /// </summary>
    private static double RawComponent(byte[] bytes, P p, int component)
    {
        double At(int ix, int iy) => BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan((iy * 65 + ix) * 12 + component * 4, 4)) / 10d;
        double fx = (p.X + 32768) / 1024.0, fy = (p.Y + 32768) / 1024.0;
        // The cell index is clamped to 0..63 but the fractions u and v are not, so points outside
        // the lattice extrapolate linearly from the edge cell. A point at X = 0 gives fx = 32,
        // cell 32, u = 0; X = 40,000 gives cell 63 with u ≈ 8.06.
        int x = Math.Clamp((int)Math.Floor(fx), 0, 63), y = Math.Clamp((int)Math.Floor(fy), 0, 63);
        double u = fx - x, v = fy - y;
        return At(x,y)*(1-u)*(1-v)+At(x+1,y)*u*(1-v)+At(x,y+1)*(1-u)*v+At(x+1,y+1)*u*v;
    }

    /// <summary>
    /// The optional callback may excuse near-flat cells; any remaining working-field fold or new
    /// fold throws.
    /// </summary>
    private static int ValidateTableFold(byte[] bytes, byte[] baseline, Mm3dCalibrationDomain domain, Func<int, int, bool>? knownSaturatedFlatCell = null)
    {
        var inspection = InspectTableFold(bytes, baseline, domain, knownSaturatedFlatCell);
        if (inspection.WorkingFieldFolds > 0 || inspection.NewFolds > 0)
            throw new InvalidDataException("最终 COR 在实际工作域内存在折叠，或引入了新的反向网格；不能接受此次校准。");
        return inspection.InheritedCells;
    }

    private static (int WorkingFieldFolds, int NewFolds, int InheritedCells)
        InspectTableFold(byte[] bytes, byte[] baseline, Mm3dCalibrationDomain domain, Func<int, int, bool>? knownSaturatedFlatCell = null)
    {
        // Position a table sends a node to: its control coordinate in counts plus the stored X/Y
        // correction.
        P At(byte[] table, int x, int y)
        {
            var p = new P(-32768 + x * 1024, -32768 + y * 1024); return p + RawDelta(table, p);
        }
        // Smallest of the four corner cross products of the mapped cell; it is positive only when
        // the quad stays convex with the lattice's orientation.
        double MinimumJacobian(byte[] table, int x, int y)
        {
            var p00 = At(table, x, y); var p10 = At(table, x + 1, y); var p01 = At(table, x, y + 1); var p11 = At(table, x + 1, y + 1);
            return Math.Min(Math.Min(Cross(p10 - p00, p01 - p00), Cross(p10 - p00, p11 - p10)),
                Math.Min(Cross(p11 - p01, p01 - p00), Cross(p11 - p01, p11 - p10)));
        }
        int workingFieldFolds = 0, newFolds = 0, inherited = 0;
        // Half-width of the working field in node units. For example, a working field of 100 mm in
        // a 200 mm address span gives 16, so cells with x from 15 to 48 overlap it.
        double halfWidth = domain.WorkingFieldMm / domain.AddressSpanMm * 32d;
        for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++)
        {
            double j = MinimumJacobian(bytes, x, y);
            // The negated comparison also treats a NaN Jacobian as a fold.
            if (!(j > 1e-6))
            {
                // Only near-flat cells (not inverted beyond −1e-6) can be excused, and only when
                // the caller's callback confirms them.
                if (j >= -1e-6 && knownSaturatedFlatCell?.Invoke(x, y) == true) continue;
                bool insideWorkingField = x <= 32 + halfWidth && x + 1 >= 32 - halfWidth &&
                    y <= 32 + halfWidth && y + 1 >= 32 - halfWidth;
                // Outside the working field, a bad cell counts as new when the same cell was
                // positive in the baseline, and as inherited otherwise.
                if (insideWorkingField) workingFieldFolds++;
                else if (MinimumJacobian(baseline, x, y) > 1e-6) newFolds++;
                else inherited++;
            }
        }
        return (workingFieldFolds, newFolds, inherited);
    }

    public static Mm3dFullFieldCalibrationResult BuildManualGrid(byte[] baselineCor, Mm3dCalibrationDomain domain, int gridSize,
        IReadOnlyList<Mm3dGridCalibrationSample> samples, Mm3dGridAlgorithm algorithm, bool nativeStoredTable = false, bool resampleFocus = true)
    {
        ArgumentNullException.ThrowIfNull(domain);
        domain.ValidateGridSize(gridSize);
        if (!Enum.IsDefined(algorithm)) throw new ArgumentOutOfRangeException(nameof(algorithm));
        // The polynomial path receives both flags unchanged.
        if (algorithm == Mm3dGridAlgorithm.Polynomial) return BuildPolynomialGrid(baselineCor, domain, gridSize, samples, nativeStoredTable, resampleFocus);
        if (nativeStoredTable) ValidateNativeStoredCor(baselineCor, domain); else ValidateRawCor(baselineCor);
        P[] measured = ValidateSamples(samples, gridSize);
        P[] nominal = domain.CreateGridTargets(gridSize).Select(p => new P(p.MeasuredXmm, p.MeasuredYmm)).ToArray();
        // The true flag switches BiSpline evaluation to 3 × 3 natural-spline blocks, matching
        // InterpolateManualResidual, so the verification model follows the same interpolation as
        // the table.
        var surface = new Surface(gridSize, domain.CalibrationSpanMm, measured, algorithm, true);
        // Factor turning a millimetre residual into controller counts for a grid step, scaled by
        // the domain's K.
        double stepPixels = domain.GalvoIntRange / (domain.CalibrationSpanMm / domain.K);
        P[] initialResidual = measured.Zip(nominal, (actual, target) => (actual - target) * stepPixels).ToArray();
        var result = (byte[])baselineCor.Clone();
        // With HalfGridIntervals 32, first = 0 and last = 64; a 5 × 5 grid then gives stride 16
        // nodes between measured points.
        int first = 32 - domain.HalfGridIntervals, last = 32 + domain.HalfGridIntervals;
        int stride = (last - first) / (gridSize - 1);
        for (int y = first; y <= last; y++)
            for (int x = first; x <= last; x++)
            {
                // In the bilinear branch the cellWidth factor cancels, so only node offsets and
                // stride decide the weights.
                P residual = InterpolateManualResidual(initialResidual, gridSize, algorithm, x - first, y - first,
                    stride, domain.AddressSpanMm / 64d * stride);
                int index = (y * 65 + x) * 12;
                // Residuals are subtracted at tenfold resolution from the baseline X and Y; the
                // third component is left untouched here.
                AddManualRaw(result, index, residual.X * -10d);
                AddManualRaw(result, index + 4, residual.Y * -10d);
            }
        // Nodes outside first..last get quadratic extrapolation from the three nearest in-block
        // nodes.
        ExtendManualTable(result, first, last, domain.GalvoIntRange);
        // A range failure is rethrown with its own message and the original exception as inner
        // exception, so no clipped table is produced.
        try { if (nativeStoredTable) ValidateNativeStoredCor(result, domain); else ValidateRawCor(result); } catch (InvalidDataException ex) { throw new InvalidDataException("格点校正表超出板卡修正范围，请增大 K 系数或复测边缘点；未生成截断结果。", ex); }
        int inherited = ValidateTableFold(result, baselineCor, domain);
        double scale = 65536d / domain.AddressSpanMm;
        int surfaceOutside = 0, inverseFailures = 0;
        string? reason = null;
        // Counts working-field points whose measured-surface inverse falls outside the calibration
        // span, and points where the inverse throws, keeping the first message; the new table must
        // still give finite output everywhere.
        for (int y = 0; y <= 64; y++) for (int x = 0; x <= 64; x++)
        {
            var desired = new P(domain.WorkingFieldMm * (x / 64d - 0.5), domain.WorkingFieldMm * (y / 64d - 0.5));
            try { var p = surface.Inverse(desired); if (Math.Abs(p.X) > domain.CalibrationSpanMm / 2 + 1e-8 || Math.Abs(p.Y) > domain.CalibrationSpanMm / 2 + 1e-8) surfaceOutside++; }
            catch (InvalidDataException ex) { inverseFailures++; reason ??= ex.Message; }
            var command = desired * scale;
            ValidateFiniteControllerOutput(command + RawDelta(result, command));
        }
        // inverseField maps the baseline output at each in-block node to millimetres, so the
        // bilinear surface can turn board output back into nominal coordinates.
        int inverseNodes = last - first + 1;
        var inverseField = new P[inverseNodes * inverseNodes];
        for (int y = 0; y < inverseNodes; y++)
            for (int x = 0; x < inverseNodes; x++)
            {
                var control = new P(-32768 + (first + x) * 1024, -32768 + (first + y) * 1024);
                inverseField[y * inverseNodes + x] = (control + RawDelta(baselineCor, control)) * (1 / scale);
            }
        var inverseSurface = new Surface(inverseNodes, domain.CalibrationSpanMm, inverseField, Mm3dGridAlgorithm.BiLinear);
        double before = 0, beforeMax = 0, after = 0, afterMax = 0;
        for (int i = 0; i < measured.Length; i++)
        {
            double e = (measured[i] - nominal[i]).Norm;
            before += e*e; beforeMax = Math.Max(beforeMax, e);
            var command = nominal[i] * scale;
            var measuredByBoard = (command + RawDelta(result, command)) * (1 / scale);
            // Predicted residual: nominal point through the new table, back through the baseline
            // inverse, then through the measured surface, compared with the nominal point.
            double residual = (surface.Map(inverseSurface.Inverse(measuredByBoard)) - nominal[i]).Norm;
            after += residual*residual; afterMax = Math.Max(afterMax, residual);
        }
        // The extrapolated count is the number of nodes outside the measured block, which is 0
        // when it covers the whole 65 × 65 lattice.
        return new Mm3dFullFieldCalibrationResult(result, baselineCor, domain, "MANUAL_GRID_" + algorithm.ToString().ToUpperInvariant() + "_ITERATIVE",
            Math.Sqrt(before / measured.Length), beforeMax, Math.Sqrt(after / measured.Length), afterMax, 65 * 65 - inverseNodes * inverseNodes, inherited, surfaceOutside, inverseFailures, reason, 0, 0, null);
    }

    /// <summary>
    /// Adds an adjustment already at tenfold resolution; the cast truncates toward zero, and the
    /// checked sum throws OverflowException on overflow.
    /// </summary>
    private static void AddManualRaw(byte[] output, int offset, double adjustment)
    {
        if (!double.IsFinite(adjustment) || adjustment < int.MinValue || adjustment > int.MaxValue) throw new InvalidDataException("格点残差溢出，请检查测点、单位及 K 系数。");
        int current = BinaryPrimitives.ReadInt32LittleEndian(output.AsSpan(offset, 4));
        BinaryPrimitives.WriteInt32LittleEndian(output.AsSpan(offset, 4), checked(current + (int)adjustment));
    }
    /// <summary>
    /// Native tables are only checked for null and length, unlike ValidateRawCor, which also bounds
    /// every value.
    /// </summary>
    public static void ValidateNativeStoredCor(byte[] bytes, Mm3dCalibrationDomain domain)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        ArgumentNullException.ThrowIfNull(domain);
        if (bytes.Length != 50700) throw new InvalidDataException("A complete native COR table is required.");
    }

    public static byte[] ApplyManualGridFocus(byte[] xyTable, Mm3dCalibrationDomain domain, int gridSize,
        IReadOnlyList<double> focusAdjustments, Mm3dGridAlgorithm algorithm)
    {
        ArgumentNullException.ThrowIfNull(domain);
        domain.ValidateGridSize(gridSize);
        ArgumentNullException.ThrowIfNull(xyTable);
        if (xyTable.Length != 50700) throw new InvalidDataException("A complete native COR table is required.");
        // Only BiLinear or BiSpline, exactly gridSize² finite adjustments, are accepted.
        if (algorithm is not (Mm3dGridAlgorithm.BiLinear or Mm3dGridAlgorithm.BiSpline) ||
            focusAdjustments == null || focusAdjustments.Count != gridSize * gridSize || focusAdjustments.Any(x => !double.IsFinite(x)))
            throw new InvalidDataException("Invalid native grid focus adjustments.");
        var result = (byte[])xyTable.Clone();
        // Each scalar is packed into X of a vector so the 2D residual interpolation can be reused.
        var residual = focusAdjustments.Select(s => new P(s, 0)).ToArray();
        int first = 32 - domain.HalfGridIntervals, last = 32 + domain.HalfGridIntervals;
        int stride = (last - first) / (gridSize - 1);
        for (int y = first; y <= last; y++)
            for (int x = first; x <= last; x++)
            {
                P correction = InterpolateManualResidual(residual, gridSize, algorithm, x - first, y - first,
                    stride, domain.AddressSpanMm / 64d * stride);
                // Unlike the X/Y residuals, focus corrections are added with a positive sign, at
                // tenfold resolution, to the third component only.
                AddManualRaw(result, (y * 65 + x) * 12 + 8, correction.X * 10d);
            }
        return result;
    }

    /// <summary>
    /// Interpolates measured-grid values at a table node given as an offset in nodes from the
    /// block's first node.
    /// </summary>
    private static P InterpolateManualResidual(P[] points, int size, Mm3dGridAlgorithm algorithm,
        int nodeX, int nodeY, int stride, double cellWidth)
    {
        P At(int ix, int iy) => points[iy * size + ix];
        if (algorithm == Mm3dGridAlgorithm.BiLinear)
        {
            // Clamping to size − 2 lets the last node use the last cell with u = 1 rather than
            // reading past the grid.
            int gridX = Math.Min(nodeX / stride, size - 2);
            int gridY = Math.Min(nodeY / stride, size - 2);
            double u = (nodeX - gridX * stride) / (double)stride * cellWidth / cellWidth;
            double v = (nodeY - gridY * stride) / (double)stride * cellWidth / cellWidth;
            return At(gridX + 1, gridY) * (u * (1 - v)) + At(gridX, gridY) * ((1 - u) * (1 - v)) +
                At(gridX + 1, gridY + 1) * (u * v) + At(gridX, gridY + 1) * ((1 - u) * v);
        }
        if (algorithm != Mm3dGridAlgorithm.BiSpline)
            throw new ArgumentOutOfRangeException(nameof(algorithm));
        // Spline blocks start at even grid indices and span three points, clamped to size − 3.
        // With stride 16 and nodeX 40, the block starts at grid 2 (given size ≥ 5) and xFraction
        // is 0.5.
        int gridStartX = Math.Min(nodeX / (2 * stride) * 2, size - 3);
        int gridStartY = Math.Min(nodeY / (2 * stride) * 2, size - 3);
        double xFraction = (nodeX - gridStartX * stride) / (double)stride;
        double yFraction = (nodeY - gridStartY * stride) / (double)stride;
        // The spline is applied along X on each of the three rows, then once along Y through the
        // three row results.
        var row1 = ManualSpline(At(gridStartX, gridStartY), At(gridStartX + 1, gridStartY), At(gridStartX + 2, gridStartY), xFraction); var row2 = ManualSpline(At(gridStartX, gridStartY + 1), At(gridStartX + 1, gridStartY + 1), At(gridStartX + 2, gridStartY + 1), xFraction); var row3 = ManualSpline(At(gridStartX, gridStartY + 2), At(gridStartX + 1, gridStartY + 2), At(gridStartX + 2, gridStartY + 2), xFraction);
        return ManualSpline(row1, row2, row3, yFraction);
    }

    /// <summary>
    /// Natural cubic spline through three equally spaced values at t = 0, 1, 2. With zero end
    /// curvature, the middle second derivative is 1.5 × (a − 2b + c); each half is linear
    /// interpolation plus that curvature term.
    /// </summary>
    private static P ManualSpline(P a, P b, P c, double t)
    {
        // Knot values are returned exactly.
        if (t == 0) return a; if (t == 1) return b; if (t == 2) return c;
        var curvature = (a - b * 2 + c) * 1.5;
        if (t < 1) return a * (1 - t) + b * t + curvature * ((t * t * t - t) / 6.0);
        double u = 2 - t;
        return b * u + c * (t - 1) + curvature * ((u * u * u - u) / 6.0);
    }

    /// <summary>
    /// The same three-point natural spline as ManualSpline, expressed as weights on the three
    /// values together with their derivatives with respect to t, so Surface can build value and
    /// slope from one set of weights.
    /// </summary>
    private static (double[] Source, double[] Slope) ManualSplineWeights(double t)
    {
        if (t <= 1)
        {
            double correction = (t * t * t - t) / 4, slopeCorrection = (3 * t * t - 1) / 4;
            return ([1 - t + correction, t - 2 * correction, correction], [-1 + slopeCorrection, 1 - 2 * slopeCorrection, slopeCorrection]);
        }
        double u = 2 - t, endCorrection = (u * u * u - u) / 4, endSlope = -(3 * u * u - 1) / 4;
        return ([endCorrection, u - 2 * endCorrection, 1 - u + endCorrection], [endSlope, -1 - 2 * endSlope, 1 + endSlope]);
    }
    /// <summary>
    /// For each line of the table along both axes and for X and Y, fits a quadratic through the
    /// three in-block nodes nearest each end and writes its extrapolation out to the table edge.
    /// </summary>
    private static void ExtendManualTable(byte[] table, int first, int last, int range)
    {
        // Positions are spaced a = 100/65 apart and values scaled by scale; the scaling is undone
        // when writing, so it cancels in the result.
        double a = 100d / 65d, scale = 100d / range / 10d;
        foreach (int axis in new[] { 0, 1 })
            for (int other = 0; other < 65; other++)
                for (int end = 0; end < 2; end++)
                    for (int component = 0; component < 2; component++)
                    {
                        // Working inward from last (step −1) or first (step +1), the three fit
                        // nodes sit at coordinates 0, step·a and 2·step·a.
                        int start = end == 0 ? last : first, step = end == 0 ? -1 : 1;
                        int Offset(int index) => (axis == 0 ? other * 65 + index : index * 65 + other) * 12 + component * 4;
                        double Value(int position) => BinaryPrimitives.ReadInt32LittleEndian(table.AsSpan(Offset(position), 4)) * scale;
                        double c0 = 0, c1 = step * a, c2 = step * (a + a);
                        double d2 = c0 * c0, d3 = c1 * c1, d4 = c2 * c2;
                        // Determinant of the 3 × 3 system [c², c, 1] for the three positions; it
                        // is nonzero because they are distinct. va, vb and vc are the quadratic,
                        // linear and constant coefficients by Cramer's rule.
                        double determinant = c1 * d2 + c2 * d3 + c0 * d4 - (c1 * d4 + c2 * d2 + c0 * d3);
                        double v0 = Value(start), v1 = Value(start + step), v2 = Value(start + 2 * step);
                        double va = (v1 * c2 + v0 * c1 + v2 * c0 - (v0 * c2 + v2 * c1 + v1 * c0)) / determinant;
                        double vb = (v2 * d3 + v1 * d2 + v0 * d4 - (v1 * d4 + v2 * d2 + v0 * d3)) / determinant;
                        double vc = (v2 * (c1 * d2) + v0 * (c2 * d3) + v1 * (c0 * d4) - (v1 * (c2 * d2) + v0 * c1 * d4 + v2 * (c0 * d3))) / determinant;
                        // Walks outward until the table edge; when first is 0 and last is 64, no
                        // node is written. The axis-1 pass runs after axis 0 and overwrites every
                        // row outside the block, so corner nodes end up extrapolated from values
                        // the first pass produced.
                        for (int distance = 1; start - step * distance >= 0 && start - step * distance <= 64; distance++)
                        {
                            double d = a * -step * distance;
                            double extrapolated = (va * (d * d) + vb * d + vc) * (1 / scale);
                            if (!double.IsFinite(extrapolated) || extrapolated < int.MinValue || extrapolated > int.MaxValue)
                                throw new InvalidDataException("格点边缘扩展溢出，请增大 K 或重新测量边缘点。");
                            // The cast truncates toward zero after the range check.
                            BinaryPrimitives.WriteInt32LittleEndian(table.AsSpan(Offset(start - step * distance), 4), checked((int)extrapolated));
                        }
                    }
    }

    public static Mm3dFullFieldCalibrationResult BuildPolynomialGrid(byte[] baselineCor, Mm3dCalibrationDomain domain, int gridSize,
        IReadOnlyList<Mm3dGridCalibrationSample> samples, bool nativeStoredTable = false, bool resampleFocus = true)
    {
        ArgumentNullException.ThrowIfNull(domain); domain.ValidateGridSize(gridSize);
        if (nativeStoredTable) ValidateNativeStoredCor(baselineCor, domain); else ValidateRawCor(baselineCor);
        P[] measured = ValidateSamples(samples, gridSize);
        // The external grid supplies Map (nominal to measured) and Inverse in millimetres, plus
        // IsIdentity.
        var grid = new Mm3dPolynomialGrid(domain, gridSize, samples);
        byte[] output = (byte[])baselineCor.Clone();
        // scale is counts per millimetre, integerRange the largest output magnitude kept, and
        // interval the counts between adjacent nodes.
        double scale = domain.GalvoIntRange / domain.AddressSpanMm; int integerRange = domain.GalvoIntRange / 2;
        int interval = domain.GalvoIntRange / 64;
        int saturated = 0;
        var unclampedComposite = new P[65 * 65];
        var compositeCornerSaturated = new bool[65 * 65];
        // For an identity grid the X/Y and focus values stay as in the baseline copy; edge
        // extension and checks below still run.
        if (!grid.IsIdentity) for (int row = 0; row < 65; row++) for (int column = 0; column < 65; column++) {
            double x = (column - 32) * domain.AddressSpanMm / 64d, y = (row - 32) * domain.AddressSpanMm / 64d;
            var solved = grid.Inverse(x, y);
            if (Math.Abs(solved.X) > domain.CalibrationSpanMm / 2 + 1e-8 || Math.Abs(solved.Y) > domain.CalibrationSpanMm / 2 + 1e-8)
                saturated++;
            double commandX = solved.X * scale, commandY = solved.Y * scale;
            // Grid coordinates of the commanded point; PolynomialIndex truncates toward zero, so
            // only values at or below −1 (or above 64) count as outside.
            double gx = commandX / interval + 32, gy = commandY / interval + 32;
            int sourceX = PolynomialIndex(gx), sourceY = PolynomialIndex(gy);
            int position = (row * 65 + column) * 12;
            for (int component = 0; component < 2; component++) {
                double x0 = gx, y0 = gy;
                // Outside coordinates are mirrored about the table edge (about 0 or 128), so the
                // baseline is sampled at the reflected position.
                if (sourceX < 0) x0 = -x0; else if (sourceX > 64) x0 = 128d - x0;
                if (sourceY < 0) y0 = -y0; else if (sourceY > 64) y0 = 128d - y0;
                int x1 = Math.Clamp(PolynomialIndex(x0), 0, 64), y1 = Math.Clamp(PolynomialIndex(y0), 0, 64);
                int source = PolynomialIntegerSample(baselineCor, x1, y1, x0 - x1, y0 - y1, component);
                // The new correction makes this node's output equal to the command plus the
                // baseline correction at the command, relative to the node's nominal counts;
                // afterClamp is that total output.
                double scaledNominal = component == 0 ? x * scale : y * scale, beforeClamp = source + (component == 0 ? commandX : commandY) - scaledNominal;
                double afterClamp = scaledNominal + beforeClamp;
                int index = row * 65 + column;
                // The unclamped node position is kept for the fold callback, X when component 0 is
                // processed and Y when component 1 is.
                if (component == 0) unclampedComposite[index] = new P(-32768 + column * 1024 + beforeClamp, 0);
                else unclampedComposite[index] = new P(unclampedComposite[index].X, -32768 + row * 1024 + beforeClamp);
                // When the total output exceeds ±integerRange, the correction is limited so the
                // output sits at the limit, and the node is marked as saturated.
                compositeCornerSaturated[index] |= afterClamp < -integerRange || afterClamp > integerRange;
                if (afterClamp < -integerRange) beforeClamp = -integerRange - scaledNominal;
                else if (afterClamp > integerRange) beforeClamp = integerRange - scaledNominal;
                PolynomialWrite(output, position + component * 4, beforeClamp * 10d);
            }
            if (resampleFocus)
            {
                // Focus is sampled at the commanded cell; when that is outside the table, the cell
                // where the line from the node toward the command meets the edge is used instead.
                int sourceFocusX = sourceX, sourceFocusY = sourceY;
                if (sourceX < 0 || sourceX > 64 || sourceY < 0 || sourceY > 64)
                {
                    var boundary = PolynomialFocusBoundary(gx, gy, column, row, sourceX);
                    sourceFocusX = boundary.X;
                    sourceFocusY = boundary.Y;
                }
                int source = PolynomialIntegerSample(baselineCor, sourceFocusX, sourceFocusY, gx - sourceX, gy - sourceY, 2);
                // Focus values are clamped to ±GalvoIntRange before being stored at tenfold
                // resolution.
                PolynomialWrite(output, position + 8, Math.Clamp(source, -domain.GalvoIntRange, domain.GalvoIntRange) * 10d);
            }
        }
        int first = 32 - domain.HalfGridIntervals, last = 32 + domain.HalfGridIntervals;
        // The pre-extension snapshot is taken only when some node saturated, since only the fold
        // callback needs it.
        var compositeBeforeBufferExtension = compositeCornerSaturated.Any(value => value) ? (byte[])output.Clone() : null;
        ExtendManualTable(output, first, last, domain.GalvoIntRange);
        if (nativeStoredTable) ValidateNativeStoredCor(output, domain); else ValidateRawCor(output);
        // A near-flat cell is excused only if one of its corners saturated, its corners' X/Y bytes
        // were left as they were by the extension, and its unclamped corner positions still form a
        // positive cell, so the flatness comes from clamping alone.
        int inherited = ValidateTableFold(output, baselineCor, domain, (x, y) =>
        {
            if (compositeBeforeBufferExtension == null) return false;
            int[] corners = [y * 65 + x, y * 65 + x + 1, (y + 1) * 65 + x, (y + 1) * 65 + x + 1];
            if (!corners.Any(index => compositeCornerSaturated[index])) return false;
            if (corners.Any(index => !output.AsSpan(index * 12, 8).SequenceEqual(compositeBeforeBufferExtension.AsSpan(index * 12, 8)))) return false;
            var a = unclampedComposite[corners[0]];
            var b = unclampedComposite[corners[1]];
            var c = unclampedComposite[corners[2]];
            var d = unclampedComposite[corners[3]];
            return Math.Min(Math.Min(Cross(b - a, c - a), Cross(b - a, d - b)),
                Math.Min(Cross(d - c, c - a), Cross(d - c, d - b))) > 1e-6;
        });
        var nominal = domain.CreateGridTargets(gridSize);
        double before = 0, beforeMax = 0, after = 0, afterMax = 0; string? reason = null;
        for (int i = 0; i < measured.Length; i++)
        {
            double e = (measured[i] - new P(nominal[i].MeasuredXmm, nominal[i].MeasuredYmm)).Norm;
            before += e * e; beforeMax = Math.Max(beforeMax, e);
            // The after-correction error is the polynomial grid's own round trip
            // Map(Inverse(nominal)), not a check of the written table.
            var solved = grid.Inverse(nominal[i].MeasuredXmm, nominal[i].MeasuredYmm);
            var measuredB = grid.Map(solved.X, solved.Y);
            double residual = new P(measuredB.X - nominal[i].MeasuredXmm, measuredB.Y - nominal[i].MeasuredYmm).Norm;
            after += residual * residual; afterMax = Math.Max(afterMax, residual);
        }
        int controllerOutside = 0, inverseFailures = 0;
        for (int row = 0; row < 65; row++) for (int column = 0; column < 65; column++)
        {
            // Working-field points whose inverse lies outside the calibration span are counted;
            // failed inverses are counted, with the first message kept.
            try { var p = grid.Inverse(domain.WorkingFieldMm * (column / 64d - 0.5), domain.WorkingFieldMm * (row / 64d - 0.5));
                if (Math.Abs(p.X) > domain.CalibrationSpanMm / 2 + 1e-8 || Math.Abs(p.Y) > domain.CalibrationSpanMm / 2 + 1e-8) controllerOutside++; }
            catch (InvalidDataException ex) { inverseFailures++; reason ??= ex.Message; }
        }
        // The extrapolated count is the larger of the saturated nodes and the nodes outside the
        // measured block.
        return new Mm3dFullFieldCalibrationResult(output, baselineCor, domain, "POLYNOMIAL_GRID_INVERSE",
            Math.Sqrt(before / measured.Length), beforeMax, Math.Sqrt(after / measured.Length), afterMax,
            Math.Max(saturated, 65 * 65 - ((last - first + 1) * (last - first + 1))), inherited, controllerOutside, inverseFailures, reason);
    }
    /// <summary>
    /// The cast truncates toward zero, e.g. −0.7 gives 0 and 64.9 gives 64; values outside int
    /// range or non-finite throw.
    /// </summary>
    private static int PolynomialIndex(double value)
    {
        if (!double.IsFinite(value) || value < int.MinValue || value > int.MaxValue)
            throw new InvalidDataException("多次式校正坐标溢出，请检查测量值及单位。");
        return (int)value;
    }
    private static void PolynomialWrite(byte[] bytes, int offset, double value)
    {
        if (!double.IsFinite(value) || value < int.MinValue || value > int.MaxValue)
            throw new InvalidDataException("多次式校正表溢出，请检查测量值及单位。");
        // The value is truncated toward zero rather than rounded.
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(offset, 4), (int)value);
    }
    /// <summary>
    /// Bilinear sample of one component in whole units; each corner's stored value is divided by 10
    /// with integer truncation (125 becomes 12), and the next index is clamped to 64. Fractions
    /// outside [0, 1] extrapolate.
    /// </summary>
    private static int PolynomialIntegerSample(byte[] bytes, int x, int y, double u, double v, int component)
    {
        int At(int a, int b) => BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan((b * 65 + a) * 12 + component * 4, 4)) / 10;
        int x1 = Math.Min(x + 1, 64), y1 = Math.Min(y + 1, 64);
        double top = At(x1, y) * u + At(x, y) * (1 - u), bottom = At(x1, y1) * u + At(x, y1) * (1 - u);
        return PolynomialIndex(top * (1 - v) + bottom * v);
    }
    /// <summary>
    /// Point where the line from node (column, row) to (gx, gy) meets the table edge. For example,
    /// node (60, 32) with target (70, 37) has slope 0.5, so X is set to 64, Y becomes 34, and (64,
    /// 34) is returned.
    /// </summary>
    private static (int X, int Y) PolynomialFocusBoundary(double gx, double gy, int column, int row, int originalX)
    {
        double dx = gx - column;
        // A vertical line has no slope, so the target is simply clamped.
        if (Math.Abs(dx) < 1e-12) return (Math.Clamp(PolynomialIndex(gx), 0, 64), Math.Clamp(PolynomialIndex(gy), 0, 64));
        double slope = (gy - row) / dx;
        double xValue = originalX < 0 ? 0 : originalX > 64 ? 64 : gx;
        double yValue = row + (xValue - column) * slope;
        // If the edge crossing in X lands outside the Y range, Y is clamped instead and X
        // recomputed on the line.
        if (yValue < 0 || yValue > 64)
        {
            yValue = Math.Clamp(yValue, 0, 64);
            xValue = Math.Abs(slope) < 1e-12 ? gx : column + (yValue - row) / slope;
        }
        return (Math.Clamp(PolynomialIndex(xValue), 0, 64), Math.Clamp(PolynomialIndex(yValue), 0, 64));
    }

    public static Mm3dFullFieldCalibrationResult BuildProportionalInverse(byte[] baselineCor, Mm3dCalibrationDomain domain,
        IReadOnlyList<Mm3dProportionalSample> samples)
    {
        ArgumentNullException.ThrowIfNull(domain);
        ArgumentNullException.ThrowIfNull(samples);
        domain.ValidateRingCount(samples.Count);
        int n = samples.Count;
        // Sorting by ring (null as 0) followed by the check that position i holds ring i + 1
        // rejects nulls, gaps and duplicates, since there are exactly n samples.
        var ordered = samples.OrderBy(s => s?.Ring ?? 0).ToArray();
        if (ordered.Where((s, i) => s == null || s.Ring != i + 1).Any()) throw new InvalidDataException("比例测量圈号必须从 1 连续编号。");
        double step = domain.CalibrationSpanMm / (2d * n);
        var a = new double[n + 1]; var b = new double[n + 1]; var c = new double[n + 1]; var d = new double[n + 1];
        for (int i = 1; i <= n; i++)
        {
            var s = ordered[i - 1]!; a[i] = s.A; b[i] = s.B; c[i] = s.C; d[i] = s.D;
            // Only finiteness and a strict outward increase are required here, with no bound on
            // each increment.
            foreach (var arr in new[] { a, b, c, d }) if (!double.IsFinite(arr[i]) || arr[i] <= arr[i - 1]) throw new InvalidDataException("比例测量各段须为有限正数，累计距离须由内向外递增。");
        }
        var measured = new List<P>(); var nominal = new List<P>();
        for (int i = 1; i <= n; i++)
        {
            measured.AddRange([new P(a[i], 0), new P(0, b[i]), new P(-c[i], 0), new P(0, -d[i])]);
            nominal.AddRange([new P(step * i, 0), new P(0, step * i), new P(-step * i, 0), new P(0, -step * i)]);
        }
        double ProportionalForward(double value, double[] positive, double[] negative)
        {
            double r = Math.Abs(value) / step; int i = Math.Min(n - 1, (int)Math.Floor(r));
            double[] side = value < 0 ? negative : positive;
            // Math.Sign makes an input of 0 return 0 directly.
            return Math.Sign(value) * (side[i] + (side[i + 1] - side[i]) * (r - i));
        }
        double ProportionalInverse(double value, double[] positive, double[] negative)
        {
            double distance = Math.Abs(value); double[] side = value < 0 ? negative : positive;
            int i = 0; while (i < n - 1 && distance > side[i + 1]) i++;
            return Math.Sign(value) * step * (i + (distance - side[i]) / (side[i + 1] - side[i]));
        }
        P Forward(P p) => new(ProportionalForward(p.X, a, c), ProportionalForward(p.Y, b, d));
        P Inverse(P p) => new(ProportionalInverse(p.X, a, c), ProportionalInverse(p.Y, b, d));
        // Build inverts by direct piecewise-linear lookup, with no Newton iteration.
        return Build(baselineCor, domain, Forward, Inverse, "DIRECT_PROPORTIONAL_MEASURED_INVERSE", [.. measured], [.. nominal]);
    }

    public static Mm3dFullFieldCalibrationResult BuildSparseFit(byte[] baseline, Mm3dCalibrationDomain domain,
        IReadOnlyList<Mm3dGridCalibrationSample> samples, double maximumTrainingResidualMm)
    {
        ArgumentNullException.ThrowIfNull(domain);
        if (!double.IsFinite(maximumTrainingResidualMm) || maximumTrainingResidualMm <= 0)
            throw new ArgumentOutOfRangeException(nameof(maximumTrainingResidualMm));
        // The sparse method needs exactly the 3 × 3 grid, nine points indexed 1 to 9.
        var measured = ValidateSamples(samples, 3);
        var target = domain.CreateGridTargets(3).Select(p => new P(p.MeasuredXmm, p.MeasuredYmm)).ToArray();
        double half = domain.CalibrationSpanMm / 2d;
        // Coordinates are normalised by half the calibration span; each axis uses the quadratic
        // features plus a radial cubic term, x·r² for X and y·r² for Y.
        double[] features(P p, bool xAxis) { double x = p.X / half, y = p.Y / half; return [.. Mm3dLeastSquares.Quadratic(x, y), (xAxis ? x : y) * (x * x + y * y)]; }
        // X and Y coefficients are solved separately, mapping nominal features to normalised
        // measured coordinates.
        double[] cx = Mm3dLeastSquares.Solve(target.Select(p => features(p, true)).ToArray(), measured.Select(p => p.X / half).ToArray());
        double[] cy = Mm3dLeastSquares.Solve(target.Select(p => features(p, false)).ToArray(), measured.Select(p => p.Y / half).ToArray());
        P ForwardFit(P p) => new(half * Mm3dLeastSquares.Value(cx, features(p, true)), half * Mm3dLeastSquares.Value(cy, features(p, false)));
        // Checks the fitted map at 65 × 65 points across the calibration span with central
        // differences; the Jacobian must be positive and its derivative vectors at least about
        // 0.01 (as a sine) away from parallel, or the fit is rejected.
        for (int row = 0; row <= 64; row++) for (int column = 0; column <= 64; column++)
        {
            P p = new(half * (column / 32d - 1), half * (row / 32d - 1));
            double e = half * 1e-5;
            P dx = (ForwardFit(p + new P(e,0)) - ForwardFit(p - new P(e,0))) * (1/(2*e));
            P dy = (ForwardFit(p + new P(0,e)) - ForwardFit(p - new P(0,e))) * (1/(2*e));
            if (Cross(dx, dy) < 1e-4 || dx.Norm * dy.Norm > 100 * Cross(dx, dy)) throw new InvalidDataException("The fitted surface folds inside the measured field.");
        }
        var trainingResiduals = measured.Select((_, i) => (ForwardFit(target[i]) - measured[i]).Norm).ToArray();
        double maximumTraining = trainingResiduals.Max();
        double rmsTraining = Math.Sqrt(trainingResiduals.Sum(r => r * r) / trainingResiduals.Length);
        // The largest training residual must not exceed the caller's limit.
        if (maximumTraining > maximumTrainingResidualMm)
            throw new InvalidDataException($"Sparse XY fit residual {maximumTraining:F4} mm exceeds " +
                $"{maximumTrainingResidualMm:F4} mm. Remeasure or use the denser grid method.");

        // Inside the calibration square the fit is used directly; outside it, the fit is continued
        // linearly from the nearest point on the square using the Jacobian there, keeping the map
        // from bending back on itself far out.
        P ExtendedFit(P desired)
        {
            var p = new P(Math.Clamp(desired.X, -half, half), Math.Clamp(desired.Y, -half, half));
            var correction = desired - p;
            if (correction.Norm < 1e-12) return ForwardFit(desired);
            double h = half * 1e-5;
            P dx = (ForwardFit(p + new P(h,0)) - ForwardFit(p - new P(h,0))) * (1 / (2*h));
            P dy = (ForwardFit(p + new P(0,h)) - ForwardFit(p - new P(0,h))) * (1 / (2*h));
            return ForwardFit(p) + dx * correction.X + dy * correction.Y;
        }
        var result = Build(baseline, domain, ExtendedFit, desired =>
        {
            var p = desired; double h = half * 1e-5;
            // Newton iteration of up to 40 steps toward a 1e-9 mm residual, with the same
            // determinant and angle checks as the fold scan.
            for (int iteration = 0; iteration < 40; iteration++)
            {
                var error = ExtendedFit(p) - desired;
                if (error.Norm < 1e-9) return p;
                P dx = (ExtendedFit(p + new P(h,0)) - ExtendedFit(p - new P(h,0))) * (1 / (2*h));
                P dy = (ExtendedFit(p + new P(0,h)) - ExtendedFit(p - new P(0,h))) * (1 / (2*h));
                double determinant = Cross(dx, dy);
                if (!double.IsFinite(determinant) || determinant < 1e-4 || dx.Norm*dy.Norm > 100*determinant) throw new InvalidDataException("The fitted XY map folds or is ill-conditioned. Recheck the measurements.");
                var update = new P(Cross(error, dy) / determinant, Cross(dx, error) / determinant);
                // The step is halved while it fails to reduce the error, down to 1/1024; at that
                // floor it is taken anyway rather than throwing.
                double scale = 1; while (scale > 1.0 / 1024.0 && (ExtendedFit(p-update*scale)-desired).Norm >= error.Norm) scale *= .5;
                p -= update * scale;
            }
            throw new InvalidDataException("The fitted XY inverse did not converge.");
        }, SparseFitRevision, measured, target);
        // Build's own after-correction figures are replaced by the training residuals of the fit.
        return new Mm3dFullFieldCalibrationResult(result.CorBytes, baseline, domain, SparseFitRevision,
            result.RmsBeforeMm, result.MaxBeforeMm, rmsTraining, maximumTraining, result.ExtrapolatedNodeCount,
            result.InheritedNonPositiveCellsOutsideWorkingField, result.WorkingFieldExtrapolatedSampleCount);
    }

    /// <summary>
    /// Interpolated surface over an n × n grid of measured points, laid out on a nominal square of
    /// the given span, with Newton inversion.
    /// </summary>
    private sealed class Surface
    {
        private readonly int _n; private readonly double _span, _step;
        /// <summary>
        /// Values and the X, Y and cross derivatives per unit of grid index; only the Hermite path
        /// uses the derivative arrays.
        /// </summary>
        private readonly P[] _f, _fx, _fy, _fxy;
        private readonly Mm3dGridAlgorithm _algorithm;
        private readonly bool _localSplineBlocks;
        public Surface(int n, double span, P[] points, Mm3dGridAlgorithm algorithm, bool localSplineBlocks = false)
        {
            // Every field is set before the validation loop below, which depends on them through
            // EvaluateCell.
            _n = n; _span = span; _step = span / (n - 1); _f = points; _algorithm = algorithm; _localSplineBlocks = localSplineBlocks;
            _fx = Derivatives(points, true); _fy = Derivatives(points, false); _fxy = Derivatives(_fx, false);
            // BiSpline cells are checked at 9 × 9 sample points; other algorithms only at the four
            // corners.
            int subdivisions = algorithm == Mm3dGridAlgorithm.BiSpline ? 8 : 1;
            for (int y = 0; y < n - 1; y++)
                for (int x = 0; x < n - 1; x++)
                {
                    // Neighbour distances must lie between 0.1 and 4 nominal steps, which catches
                    // swapped indices or wrong units.
                    foreach (var edgeVector in new[] { At(_f,x+1,y)-At(_f,x,y), At(_f,x,y+1)-At(_f,x,y) })
                        if (edgeVector.Norm < _step * .1 || edgeVector.Norm > _step * 4)
                            throw new InvalidDataException("实测邻点间距异常，请检查点号、毫米单位或识别误差。");
                    for (int sy = 0; sy <= subdivisions; sy++)
                        for (int sx = 0; sx <= subdivisions; sx++)
                        {
                            EvaluateCell(x, y, sx / (double)subdivisions, sy / (double)subdivisions, out _, out var dxA, out var dyA, out _);
                            // The derivatives are per grid index, so a healthy cell has a Jacobian
                            // near step²; a value below 1e-4 of that, or derivative vectors within
                            // about 0.01 (as a sine) of parallel, throws.
                            if (Cross(dxA, dyA) < _step * _step * .0001 || dxA.Norm*dyA.Norm > 100*Cross(dxA,dyA))
                                throw new InvalidDataException("实测曲面存在折叠、方向颠倒或病态单元；请复测异常点，或选择 BiLinear 排除样条过冲。");
                        }
                }
        }
        private P At(P[] a, int x, int y) => a[y * _n + x];
        /// <summary>
        /// Natural cubic spline slopes along every row (horizontal) or column, assuming unit
        /// spacing between samples.
        /// </summary>
        private P[] Derivatives(P[] values, bool horizontal)
        {
            var d = new P[values.Length];
            for (int line = 0; line < _n; line++)
            {
                var v = new P[_n]; var dd = new P[_n]; var rhs = new P[_n]; var diag = new double[_n];
                for (int i = 0; i < _n; i++) v[i] = horizontal ? At(values,i,line) : At(values,line,i);
                // End second derivatives stay at zero (natural ends); the loops run a tridiagonal
                // solve with diagonal 4 and unit off-diagonals, forward elimination then back
                // substitution.
                diag[0] = diag[_n-1] = 1;
                for (int i = 1; i < _n - 1; i++) { double m = i == 1 ? 0 : 1 / diag[i - 1]; diag[i] = 4 - m; rhs[i] = (v[i+1]-v[i]*2+v[i-1])*6 - rhs[i-1]*m; }
                for (int i = _n-2; i > 0; i--) dd[i] = (rhs[i] - dd[i + 1]) * (1 / diag[i]);
                for (int i = 0; i < _n; i++)
                {
                    // Standard spline slope from second derivatives at unit spacing; the last
                    // point uses the slope at the right end of its segment.
                    P value = i == _n - 1 ? v[i]-v[i-1]+(dd[i-1]+dd[i]*2)*(1/6.0) : v[i+1]-v[i]-(dd[i]*2+dd[i+1])*(1/6.0);
                    d[horizontal ? line * _n + i : i * _n + line] = value;
                }
            }
            return d;
        }
        public P Map(P q) { Evaluate(q, out var p, out _, out _); return p; }
        /// <summary>
        /// Starts from the measured point itself as the nominal guess and runs at most 50 Newton
        /// steps.
        /// </summary>
        public P Inverse(P p)
        {
            var x = p;
            for (int i = 0; i < 50; i++)
            {
                Evaluate(x, out var value, out var dx, out var dy);
                var epsilon = value - p;
                if (epsilon.Norm < Math.Max(1e-8, _span*1e-10)) return x;
                double det = Cross(dx, dy);
                // A non-positive or non-finite Jacobian means the point is in a folded region,
                // which throws.
                if (det<=1e-8||!double.IsFinite(det)) throw new InvalidDataException("格点逆解遇到折叠的外推区域。");
                var u = new P(Cross(epsilon, dy) / det, Cross(dx, epsilon) / det);
                // Steps longer than the whole span are shortened to span length.
                if (u.Norm > _span) u *= _span / u.Norm;
                double scale = 1;
                while (scale >= 1.0 / 1024.0 && (Map(x - u * scale) - p).Norm >= epsilon.Norm) scale *= .5;
                if (scale < 1.0 / 1024.0) throw new InvalidDataException("格点逆解不能收敛；请检查测量和边缘范围。");
                x -= u * scale;
            }
            throw new InvalidDataException("格点逆解超出迭代限制；未生成近似或截断校正表。");
        }
        private void Evaluate(P q, out P value, out P dx, out P dy)
        {
            // Nominal millimetres become fractional grid indices; they are clamped to the grid for
            // cell lookup, and the overshoot is kept.
            double gx = (q.X+_span/2)/_step, gy=(q.Y+_span/2)/_step;
            double x = Math.Clamp(gx,0,_n-1), y=Math.Clamp(gy,0,_n-1);
            int ix = Math.Min(_n-2,(int)Math.Floor(x)), iy = Math.Min(_n-2,(int)Math.Floor(y));
            EvaluateCell(ix,iy,x-ix,y-iy,out value,out dx,out dy,out P dxy);
            double au = gx-x, av=gy-y;
            // Outside the grid, the value continues linearly from the edge using the cell
            // derivatives, plus the cross term for corner regions.
            value += dx*au + dy*av + dxy*(au*av);
            // Derivatives are converted from per grid index to per millimetre.
            dx = (dx+dxy*av)*(1/_step); dy = (dy+dxy*au)*(1/_step);
        }
        private void EvaluateCell(int x, int y, double u, double v, out P value, out P dx, out P dy, out P dxy)
        {
            // H gives the cubic Hermite basis for the two end values and two end slopes; D gives
            // its derivative.
            static double[] H(double t) => [2*t*t*t-3*t*t+1,-2*t*t*t+3*t*t,t*t*t-2*t*t+t,t*t*t-t*t];
            static double[] D(double t) => [6*t*t-6*t,-6*t*t+6*t,3*t*t-4*t+1,3*t*t-2*t];
            if (_algorithm == Mm3dGridAlgorithm.BiLinear)
            {
                var a=At(_f,x,y);
                var b=At(_f,x+1,y)-a;
                var c=At(_f,x,y+1)-a;
                dxy=At(_f,x+1,y+1)-a-b-c;
                value=a+b*u+c*v+dxy*(u*v);
                dx=b+dxy*v;
                dy=c+dxy*u;
                return;
            }
            if(_localSplineBlocks)
            {
                // Same even-indexed three-point blocks as InterpolateManualResidual, so the local
                // coordinate ranges over 0 to 2.
                int gridStartX = Math.Min(x / 2 * 2, _n - 3), gridStartY = Math.Min(y / 2 * 2, _n - 3);
                var columns = ManualSplineWeights(x - gridStartX + u); var rows = ManualSplineWeights(y - gridStartY + v);
                value = dx = dy = dxy = default;
                for (int row = 0; row < 3; row++) for (int column = 0; column < 3; column++) { var p = At(_f, gridStartX + column, gridStartY + row); value += p*(columns.Source[column]*rows.Source[row]); dx += p*(columns.Slope[column]*rows.Source[row]); dy += p*(columns.Source[column]*rows.Slope[row]); dxy += p*(columns.Slope[column]*rows.Slope[row]); }
                return;
            }
            var a0=H(u); var b0=H(v);
            var a1=D(u); var b1=D(v);
            value=dx=dy=dxy=default;
            for (int j = 0; j < 4; j++) for (int i = 0; i < 4; i++)
            {
                // Basis terms 0 and 1 take values (or Y slopes) at the cell's two corners, terms 2
                // and 3 take X slopes (or cross derivatives), following the bicubic Hermite
                // layout.
                var a=i<2?(j<2?_f:_fy):(j<2?_fx:_fxy);
                var p = At(a,x+(i&1),y+(j&1));
                value += p*(a0[i]*b0[j]); dx += p*(a1[i]*b0[j]); dy += p*(a0[i]*b1[j]); dxy += p*(a1[i]*b1[j]);
            }
        }
    }
}
