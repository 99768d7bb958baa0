/*
 * Runs an iterative search for four edge-bow values used to correct a lens correction table. Each
 * active edge gets seven candidate values built from a per-edge center and step. BuildPlan renders
 * one trial line per candidate through a table rebased for that value, and caches the plan.
 * BeginTrial, MarkTrialCompleted and ConfirmRound must run in that order against the same cached
 * plan. Each pick narrows that edge's search, and once all four bows are recorded BuildCorrection
 * rebases the baseline and rejects any result that folds the grid.
 */
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using TELVIBEX.Core.Laser.Calibration;
using TELVIBEX.Laser.Protocol.CC3D;

namespace TELVIBEX.Window.SystemParameters;

/// <summary>场镜专用的四边一次差分逼近会话。一个会话内字段和位址跨度保持不变。</summary>
internal sealed class Mm3dBowApproximationSession
{
    /// <summary>
    /// Offsets in step units for the first round of each edge: fine near the center and wide at the
    /// ends, so one round covers ±9 steps. After an edge is picked it switches to the linear
    /// offsets -3..3.
    /// </summary>
    private static readonly int[] GeometricLadder = [-9, -3, -1, 0, 1, 3, 9];
    public static IReadOnlyList<string> EdgeNames { get; } = Array.AsReadOnly(new[] { "顶边", "右边", "底边", "左边" });
    private readonly byte[] _baseline;
    private readonly Mm3dLensGeometry _geometry;
    /// <summary>
    /// Indexed by edge in EdgeNames order: 0 top, 1 right, 2 bottom, 3 left.
    /// </summary>
    private readonly double[] _centers = new double[4], _steps = new double[4];
    /// <summary>
    /// Only the right and left edges start active, so the X bows are searched first. ConfirmRound
    /// activates top and bottom once nothing is active and the top edge is still unrecorded.
    /// </summary>
    private readonly bool[] _active = [false, true, false, true], _geometric = [true, true, true, true];
    private readonly double?[] _recorded = new double?[4];
    private Mm3dWizardTrialPlan? _plan;
    private bool _completed;
    /// <summary>
    /// Bumped on every invalidation and every trial start, so a completion reported for an earlier
    /// attempt is rejected.
    /// </summary>
    private long _attempt;
    public int Round { get; private set; } = 1;

    internal Mm3dBowApproximationSession(byte[] baseline, double fieldMm, double addressSpanMm, double referenceS = 0, Mm3dLensGeometry? geometry = null)
    {
        // 50700 bytes is the 65×65 node grid at 12 bytes per node that CheckNewFolds indexes.
        if (baseline is not { Length: 50700 })
        {
            throw new InvalidDataException("需要完整的当前 COR 校正表。");
        }

        if (!double.IsFinite(fieldMm) || fieldMm <= 0 || !double.IsFinite(addressSpanMm) ||
            addressSpanMm < fieldMm || !double.IsFinite(referenceS))
        {
            throw new ArgumentOutOfRangeException(nameof(fieldMm));
        }

        _baseline = (byte[])baseline.Clone();
        FieldMm = fieldMm;
        AddressSpanMm = addressSpanMm;
        ReferenceS = referenceS;
        _geometry = (geometry ?? new Mm3dLensGeometry { FieldMm = fieldMm }).Clone();
        _geometry.Validate();
        // The default step is field/600 rounded to hundredths, with a floor of 0.2. For example, a
        // 300 mm field gives 0.5 and a 100 mm field gives 0.17, which is raised to 0.2.
        Array.Fill(_steps, Math.Max(0.2, Math.Round(fieldMm / 600.0, 2)));
        BaselineSha256 = Convert.ToHexString(SHA256.HashData(_baseline)).ToLowerInvariant();
    }

    public double FieldMm { get; }
    public double AddressSpanMm { get; }
    public double ReferenceS { get; }
    public string BaselineSha256 { get; }
    public double EdgeMm => FieldMm * 0.45;
    public double[] Centers => (double[])_centers.Clone();
    public double[] Steps => (double[])_steps.Clone();
    public bool[] ActiveEdges => (bool[])_active.Clone();
    public double?[] RecordedValues => (double?[])_recorded.Clone();
    /// <summary>
    /// Index 3 always equals the center, because both ladders are zero there. With center 0 and
    /// geometric step 0.5, an edge yields -4.5, -1.5, -0.5, 0, 0.5, 1.5, 4.5.
    /// </summary>
    public double[][] CurrentValues => Enumerable.Range(0, 4).Select(g =>
        Enumerable.Range(0, 7).Select(i => _centers[g] + (_geometric[g] ? GeometricLadder[i] : i - 3) * _steps[g]).ToArray()).ToArray();
    public bool HasCompletedTrial => _completed;
    public bool CanApply => _recorded.All(value => value.HasValue);
    public string Summary => CanApply
        ? string.Join("；", Enumerable.Range(0, 4).Select(g => $"{EdgeNames[g]} {_recorded[g]:+0.###;-0.###;0} mm"))
        : "各边试刻七条线后，选择最直的一条；看不清可扩大范围重试。";

    internal byte[] BaselineCor => (byte[])_baseline.Clone();
    public void SetSearch(int edge, double center, double step, bool active = true)
    {
        if (edge is < 0 or >= 4 || !double.IsFinite(center) || !double.IsFinite(step) || step <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(edge));
        }

        _centers[edge] = center;
        _steps[edge] = step;
        _active[edge] = active;
        // Changing the search discards the edge's earlier pick, so CanApply turns false until the
        // edge is picked again.
        _recorded[edge] = null;
        InvalidateTrial();
    }

    internal long BeginTrial(Mm3dWizardTrialPlan plan)
    {
        // The plan must be the cached one. If the cache was cleared, BuildPlan creates a new
        // instance here and the reference check fails.
        if (!ReferenceEquals(plan, BuildPlan()))
        {
            throw new InvalidOperationException("试刻图案已改变。");
        }

        _completed = false;
        return ++_attempt;
    }

    internal void MarkTrialCompleted(Mm3dWizardTrialPlan plan, long attempt)
    {
        // Any SetSearch or ConfirmRound between BeginTrial and here clears the plan and bumps the
        // attempt, so completing a stale trial throws.
        if (!ReferenceEquals(plan, _plan) || attempt != _attempt)
        {
            throw new InvalidOperationException("试刻期间参数已改变，请重新试刻。");
        }

        _completed = true;
    }

    private void InvalidateTrial()
    {
        _plan = null;
        _completed = false;
        _attempt++;
    }

    public void ConfirmRound(int?[] picks, bool[] unclear, bool continueRefining = false)
    {
        if (!_completed || _plan == null)
        {
            throw new InvalidOperationException("请先完成本轮试刻，再记录最直线条。");
        }
        if (picks is not { Length: 4 } || unclear is not { Length: 4 })
        {
            throw new ArgumentException("需要四条边的选择。");
        }

        for (var g = 0; g < 4; g++)
        {
            // An active edge needs either a pick from 0 to 6 or an unclear flag. Inactive edges
            // are not checked and keep their state.
            if (_active[g] && !unclear[g] && picks[g] is not (>= 0 and <= 6))
            {
                throw new InvalidOperationException($"请选择{EdgeNames[g]}最直的线条，或选择看不清。");
            }
        }

        var values = CurrentValues;
        for (var edge = 0; edge < 4; edge++)
        {
            if (!_active[edge])
            {
                continue;
            }
            if (unclear[edge])
            {
                // An unclear edge keeps its center and ladder shape but doubles its step to widen
                // the next round.
                _centers[edge] = values[edge][3];
                _steps[edge] *= 2;
                _recorded[edge] = null;
                continue;
            }

            var index = picks[edge]!.Value;
            // An end pick means the true value may lie beyond the range, so the step is not
            // shrunk.
            var ladder = index is 0 or 6;
            var localSpacing = index switch
            {
                0 => values[edge][1] - values[edge][0],
                6 => values[edge][6] - values[edge][5],
                _ => Math.Min(values[edge][index] - values[edge][index - 1], values[edge][index + 1] - values[edge][index])
            };
            _recorded[edge] = _centers[edge] = values[edge][index];
            // An interior pick narrows to a third of the smaller neighbouring gap, with a floor of
            // 0.1. For example, with geometric step 0.5, index 5 has value 1.5 and gaps of 1.0 and
            // 3.0, so the new step is 0.33. Index 6 keeps the gap of 3.0.
            _steps[edge] = Math.Max(0.1, Math.Round(ladder ? localSpacing : localSpacing / 3, 2));
            _active[edge] = continueRefining;
            _geometric[edge] = false;
        }

        // Once the X edges are done and nothing is active, the Y edges are started. If the top
        // edge already has a value, this is skipped and BuildPlan throws until SetSearch
        // reactivates an edge.
        if (!_active.Any(v => v) && !_recorded[0].HasValue)
        {
            _active[0] = _active[2] = true;
        }

        Round++;
        InvalidateTrial();
    }

    /// <summary>
    /// True until both right and left edges are recorded and no longer being refined.
    /// </summary>
    public bool SelectingX => !_recorded[1].HasValue || !_recorded[3].HasValue || _active[1] || _active[3];
    internal byte[] TrialCor => new byte[50700];
    /// <summary>
    /// Unrecorded edges contribute a bend of 0.
    /// </summary>
    internal Mm3dLensGeometry SelectedGeometry => GeometryFor(_recorded.Select(v => v ?? 0).ToArray());

    internal Mm3dLensGeometry GeometryFor(double[] bends)
    {
        var geometry = _geometry.Clone();
        // Converts a bow in mm at the trial edge into a distortion coefficient. For example, with
        // a 100 mm field and span, the edge is 45 mm and the scale is 10000/91125 ≈ 0.110.
        var scale = AddressSpanMm * AddressSpanMm / Math.Pow(EdgeMm, 3);
        geometry.DistortionX += bends[1] * scale;
        geometry.DistortionXN += bends[3] * scale;
        geometry.DistortionY += bends[0] * scale;
        geometry.DistortionYN += bends[2] * scale;
        // Advanced distortion is switched on whenever the positive and negative sides of an axis
        // now differ. It is never switched off here.
        geometry.UseDistortionAdvance = geometry.UseDistortionAdvance ||
                                        geometry.DistortionX != geometry.DistortionXN ||
                                        geometry.DistortionY != geometry.DistortionYN;
        geometry.Validate();
        return geometry;
    }

    internal byte[] CorrectionFor(double[] bends) => Mm3dCorrectionTableBuilder.RebaseNativeStored(
        _baseline, _geometry, GeometryFor(bends));

    public byte[] BuildCorrection()
    {
        if (!CanApply)
        {
            throw new InvalidOperationException("请先完成 X 两边，再完成 Y 两边的选择。");
        }

        var output = CorrectionFor(_recorded.Select(v => v!.Value).ToArray());
        CheckNewFolds(output);
        return output;
    }

    private void CheckNewFolds(byte[] output)
    {
        static (double X, double Y) Node(byte[] t, int x, int y)
        {
            // Each node stores X then Y as little-endian int32 offsets in tenths, added to the
            // nominal position -32768 + index×1024.
            var i = (y * 65 + x) * 12;
            return (-32768 + x * 1024 + BinaryPrimitives.ReadInt32LittleEndian(t.AsSpan(i, 4)) / 10.0,
                -32768 + y * 1024 + BinaryPrimitives.ReadInt32LittleEndian(t.AsSpan(i + 4, 4)) / 10.0);
        }

        static double Area(byte[] table, int x, int y, bool second)
        {
            var (ax, ay) = Node(table, x, y);
            var (bx, by) = Node(table, x + 1, y);
            var (cx, cy) = Node(table, x, y + 1);
            var (dx, dy) = Node(table, x + 1, y + 1);
            // This is the cross product of two sides of one of the cell's two triangles. Its sign
            // gives the triangle's orientation.
            return second ? (cx - dx) * (by - dy) - (cy - dy) * (bx - dx) : (bx - ax) * (cy - ay) - (by - ay) * (cx - ax);
        }

        for (var y = 0; y < 64; y++)
        {
            for (var x = 0; x < 64; x++)
            {
                foreach (var second in new[] { false, true })
                {
                    // Only triangles that were positively oriented in the baseline are checked.
                    // Cells already flat or flipped there are ignored.
                    if (Area(_baseline, x, y, second) > 0 && Area(output, x, y, second) <= 0)
                    {
                        throw new InvalidDataException("所选桶枕补偿使校正网格发生折叠，请复核线条或缩小搜索范围。");
                    }
                }
            }
        }
    }

    internal (short X, short Y, short Z) EvaluateCandidate(Mm3dCorGrid grid, double x, double y)
    {
        var dacX = CC3DProtocolTraceExporter.MillimetresToSignedDac(x, AddressSpanMm);
        var dacY = CC3DProtocolTraceExporter.MillimetresToSignedDac(y, AddressSpanMm);
        // ReferenceS is truncated toward zero and clamped to the short range to give the Z input
        // for every point.
        var referenceZ = (short)Math.Clamp(Math.Truncate(ReferenceS), short.MinValue, short.MaxValue);
        return grid.Apply3D(dacX, dacY, referenceZ);
    }

    internal static Mm3dWizardTrialPoint EncodedPoint((short X, short Y, short Z) p, double span, int id, bool start) =>
        new(CC3DProtocolTraceExporter.SignedDacToMillimetres(p.X, span),
            CC3DProtocolTraceExporter.SignedDacToMillimetres(p.Y, span), p.Z, id, start, 0);

    public Mm3dWizardTrialPlan BuildPlan()
    {
        if (_plan != null)
        {
            return _plan;
        }
        if (!_active.Any(value => value))
        {
            throw new InvalidOperationException("已完成四边选择；可应用，或继续逼近。");
        }

        var values = CurrentValues;
        var points = new List<Mm3dWizardTrialPoint>();
        var edge = EdgeMm;
        var stroke = Math.Min(1, FieldMm / 100);
        // The digit labels are drawn through the table for the current centers. Each trial line
        // uses its own candidate table.
        var centerGrid = Mm3dCorGrid.Parse(CorrectionFor(_centers));
        for (var g = 0; g < 4; g++)
        {
            if (!_active[g])
            {
                continue;
            }
            // Even edges (top, bottom) draw horizontal lines. Odd edges (right, left) draw
            // vertical ones. The first two edges sit on the positive side.
            var horizontal = g % 2 == 0;
            var sign = g < 2 ? 1 : -1;
            // Line spacing follows the widest candidate gap, limited to edge/10 and at least twice
            // the stroke. For example, with a 100 mm field and step 0.5 the gap is 3, 1.3×3 = 3.9
            // is under 4.5, and the lines lie 3.9 mm apart from 45 mm inward.
            var step = Math.Max(2 * stroke, Math.Min(edge / 10, 1.3 * Enumerable.Range(0, 6).Max(i => Math.Abs(values[g][i + 1] - values[g][i]))));
            // Lines stop six strokes short of the edge on each end, leaving room for the number
            // labels placed past the start.
            var start = edge - 6 * stroke;
            for (var i = 0; i < 7; i++)
            {
                var p = sign * (edge - i * step);
                // Line ids run from g×8+1 to g×8+7, and g×8+8 marks the edge's own number label.
                var id = g * 8 + i + 1;
                var referenceCenters = (double[])_centers.Clone();
                // Only this edge takes the candidate value. The other edges stay at their current
                // centers, so each line shows the effect of one bend.
                referenceCenters[g] = values[g][i];
                var referenceGrid = Mm3dCorGrid.Parse(CorrectionFor(referenceCenters));
                if (horizontal)
                {
                    Line(referenceGrid, -start, p, start, p, id);
                }
                else
                {
                    Line(referenceGrid, p, -start, p, start, id);
                }
                if (horizontal)
                {
                    Dot(-start - 4.5 * stroke, p - 0.6 * stroke, 1.2 * stroke, i + 1, id);
                }
                else
                {
                    Dot(p - 0.3 * stroke, -start - 4.5 * stroke, 1.2 * stroke, i + 1, id);
                }
            }
            // The edge number (1 to 4) is placed inside the innermost line, ten strokes further
            // toward the center.
            var d = sign * (edge - 6 * step - 10 * stroke);
            if (horizontal)
            {
                Dot(-0.75 * stroke, d - (g == 0 ? 3 * stroke : 0), 3 * stroke, g + 1, g * 8 + 8);
            }
            else
            {
                Dot(d - (g == 1 ? 1.5 * stroke : 0), -1.5 * stroke, 3 * stroke, g + 1, g * 8 + 8);
            }
        }
        // The points already pass through the candidate tables and are stored as mm, so the plan
        // records the identity table's hash as its correction.
        _plan = new Mm3dWizardTrialPlan(points.AsReadOnly(), $"桶枕七线逼近，第 {Round} 轮",
            Mm3dWizardStage.Xy, Round, BaselineSha256)
        {
            CoordinateSpanMm = AddressSpanMm,
            CorrectionSha256 = Mm3dCorGrid.Identity.SourceSha256,
            CorrectionRoleKey = "GuideBasisTable"
        };
        return _plan;

        // Emits a start point, then end points after adaptive subdivision, so a straight mm
        // segment stays straight after correction.
        void Line(Mm3dCorGrid grid, double x1, double y1, double x2, double y2, int id)
        {
            var a = EvaluateCandidate(grid, x1, y1);
            points.Add(EncodedPoint(a, AddressSpanMm, id, true));
            Encode(x1, y1, x2, y2, a, EvaluateCandidate(grid, x2, y2), 0);

            void Encode(double ax, double ay, double bx, double by, (short X, short Y, short Z) pa, (short X, short Y, short Z) pb, int depth)
            {
                var x = (ax + bx) / 2;
                var y = (ay + by) / 2;
                var c = EvaluateCandidate(grid, x, y);
                var error = Math.Max(Math.Max(
                    Math.Abs(c.X - (pa.X + pb.X) / 2.0),
                    Math.Abs(c.Y - (pa.Y + pb.Y) / 2.0)),
                    Math.Abs(c.Z - (pa.Z + pb.Z) / 2.0));
                var geometricLength = Math.Max(Math.Abs(ax - bx), Math.Abs(ay - by));
                // Each segment is split until it is at most span/256 long and its midpoint is
                // within one DAC count of the chord, to a depth of 16.
                if (depth < 16 && (geometricLength > AddressSpanMm / 256.0 || error > 1.0))
                {
                    Encode(ax, ay, x, y, pa, c, depth + 1);
                    Encode(x, y, bx, by, c, pb, depth + 1);
                    return;
                }
                // A midpoint more than two counts off after splitting stops means the table is
                // discontinuous along the line.
                if (error > 2.0)
                {
                    throw new InvalidDataException("候选线跨越了不连续的校正节点，无法生成一致的试刻路径。");
                }
                points.Add(EncodedPoint(pb, AddressSpanMm, id, false));
            }
        }

        void Dot(double x, double y, double h, int digit, int id)
        {
            // Draws a seven-segment digit half as wide as it is tall. Digits 1 to 8 and 0 have
            // explicit segment sets, and any other value draws 9.
            var d = h / 2;
            var segments = (digit switch
            {
                0 => "abcdef",
                1 => "bc",
                2 => "abged",
                3 => "abgcd",
                4 => "fgbc",
                5 => "afgcd",
                6 => "afgedc",
                7 => "abc",
                8 => "abcdefg",
                _ => "abcdfg"
            });
            foreach (var s in segments)
            {
                switch (s)
                {
                    case 'a':
                        Line(centerGrid, x, y + h, x + d, y + h, id); break;
                    case 'b':
                        Line(centerGrid, x + d, y + h, x + d, y + h / 2, id); break;
                    case 'c':
                        Line(centerGrid, x + d, y + h / 2, x + d, y, id); break;
                    case 'd':
                        Line(centerGrid, x, y, x + d, y, id); break;
                    case 'e':
                        Line(centerGrid, x, y + h / 2, x, y, id); break;
                    case 'f':
                        Line(centerGrid, x, y + h, x, y + h / 2, id); break;
                    case 'g':
                        Line(centerGrid, x, y + h / 2, x + d, y + h / 2, id); break;
                }
            }
        }
    }
}
