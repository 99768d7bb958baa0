/*
 * Builds a correction table for a lens by recording how test patterns marked through the baseline
 * table came out, then inverting those readings into new table offsets. The wizard moves the
 * session forward in steps. BuildPlan describes a pattern, MarkCompleted records that it was
 * marked, and a Confirm, Estimate, Compute or Set call takes the operator's readings. Each of
 * these steps bumps Revision and rebuilds what depends on it. XY work goes through RebuildXy into
 * _xyNoBow, and RebuildCandidate then adds edge bows and the focus plane to form Candidate. Checks
 * are tied to a hash of the candidate they were measured on. Export writes the result as a lens
 * package, and CreateSnapshot and RestoreSnapshot carry the whole state across a checkpoint.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TELVIBEX.Core.Laser.Calibration;
using TELVIBEX.Window;
using TELVIBEX.Window.SystemParameters;

namespace SOLROVIA.CalibrationBench;

/// <summary>
/// One bench calibration: the lens baseline, what was marked and read back, and the candidate
/// correction built from it. The wizard window and the flow hold one of these; a checkpoint saves
/// it as a <see cref="BenchSessionSnapshot"/> and takes it back with <see cref="RestoreSnapshot"/>.
/// The candidate is a COR table (65 × 65 nodes of 12 bytes: X, Y and Z offsets in tenths of a DAC
/// step) composed from the XY measurement, the shear, the edge bows and the focus plane.
/// </summary>
internal sealed class BenchSession
{
    /// <summary>
    /// Edge names in the order 0 to 3 that EdgePoint, BowRecorded and the bow groups all use;
    /// BuildPlan's single-line description and BowText index into them.
    /// </summary>
    internal static readonly string[] BowGroupNames = { "顶边", "右边", "底边", "左边" };
    /// <summary>
    /// Nodes per side of the table: every table loop walks Nodes × Nodes nodes, and a node's byte
    /// offset is (iy * Nodes + ix) * BytesPerPoint.
    /// </summary>
    private const int Nodes = Mm3dCorGrid.GridSize;
    // Offsets of the 7-line ladders: linear steps, or the first round's widening ladder whose two
    // ends lie 9 steps apart.
    private static readonly double[] LinearLadder = { -3, -2, -1, 0, 1, 2, 3 };
    /// <summary>
    /// With centre 1000 and step 200 this ladder gives 100, 700, 900, 1000, 1100, 1300, 1900: fine
    /// near the centre and wide at the ends, so a first round can find focus far from the guess.
    /// </summary>
    private static readonly double[] GeometricLadder = { -4.5, -1.5, -0.5, 0, 0.5, 1.5, 4.5 };

    /// <summary>
    /// Ten lowercase hex characters from five random bytes; it enters InputStamp and the export
    /// folder name, so plans and packages from different sessions never share a stamp.
    /// </summary>
    internal string Id { get; private set; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(5)).ToLowerInvariant();
    /// <summary>
    /// Placeholder geometry until Configure, EstimateK, SetK or ConfirmRangeCore replace it.
    /// </summary>
    internal BenchGeometry Geometry { get; private set; } = new(100, 105, 1, 5, 100);
    internal BenchMethod Method { get; private set; } = BenchMethod.FourLengths;
    internal string BoardSerial { get; private set; }
    internal string BaselinePath { get; private set; }
    /// <summary>
    /// A zero-filled table of the full binary length until LoadBaseline fills it; RestoreSnapshot
    /// refuses a snapshot whose baseline has any other length.
    /// </summary>
    internal byte[] Baseline { get; private set; } = new byte[Mm3dCorGrid.BinaryLength];
    /// <summary>
    /// Null until RebuildCandidate runs after a successful RebuildXy, or until PrepareStepTest puts
    /// a copy of the baseline here; InvalidateCalculated sets it back to null.
    /// </summary>
    internal byte[] Candidate { get; private set; }
    /// <summary>
    /// The centre focus chosen in ConfirmFocus. Uncorrected patterns are marked at this focus, and
    /// it is the first knot of the focus model.
    /// </summary>
    internal double ReferenceS { get; private set; }
    /// <summary>
    /// Set when a measurement pattern is marked, or when a confirmed range cross stands in for one;
    /// Compute refuses to run until it is set.
    /// </summary>
    internal bool MeasurementMarked { get; private set; }
    /// <summary>
    /// Set only by marking the Check pattern and cleared by every candidate rebuild, so a check
    /// reading always belongs to the candidate that was just marked.
    /// </summary>
    internal bool CandidateMarked { get; private set; }
    /// <summary>
    /// Holds the caliper lengths, the range-cross halves or the photo grid rows; after a checkpoint
    /// it may come back as a JsonElement, which RebuildXy also accepts.
    /// </summary>
    internal object RawMeasurements { get; private set; }
    internal object PhoneEvidence { get; set; }
    internal object CheckPhotoEvidence { get; set; }
    /// <summary>
    /// Receipts take the form "revision#count" from MarkCompleted, for example "12#3" for the third
    /// mark of a pattern kind made at revision 12.
    /// </summary>
    internal string MeasurementReceipt { get; private set; } = "";
    internal string CheckReceipt { get; private set; } = "";
    internal string ResultSummary { get; private set; } = "";
    internal Mm3dPlanarFocusSession Focus { get; private set; }
    /// <summary>
    /// Set by callers and only carried through snapshots here.
    /// </summary>
    internal int FocusPosition { get; set; }
    /// <summary>
    /// The seven focus values of the last marked centre ladder; ConfirmFocus picks from them by
    /// index, and InvalidateFocusTrial drops them so an old ladder cannot be chosen.
    /// </summary>
    internal double[] LastFocusValues { get; private set; }
    /// <summary>
    /// Set when a Plane pattern is marked; ConfirmPlaneRound clears the values after a round, and
    /// SetPlaneMask works only while they are null.
    /// </summary>
    internal BenchFocusGroup[] LastPlaneGroups { get; private set; }
    internal double[][] LastPlaneValues { get; private set; }
    internal double? LastPlaneSpread { get; private set; }
    internal double? LastCornerSpread { get; private set; }
    /// <summary>
    /// Per-group ladder state for the plane rounds, all indexed like PlaneGroups(); they are null
    /// until the first ConfirmPlaneRound and are reset by ResetPlaneCenters.
    /// </summary>
    internal double[] PlaneCenters { get; private set; }
    internal double[] PlaneSteps { get; private set; }
    /// <summary>
    /// True marks a group to be marked again. Once the mask exists, BuildPlan skips every group
    /// whose entry is false, so a group that was neither picked nor marked unclear drops out of the
    /// next round.
    /// </summary>
    internal bool[] PlaneMask { get; private set; }
    /// <summary>
    /// The focus value recorded per plane group; a null entry has not been picked yet. HasFullFocus
    /// needs every entry filled.
    /// </summary>
    internal double?[] PlaneRecorded { get; private set; }
    internal int PlaneRound { get; private set; }
    internal bool[] PlaneGeometric { get; private set; }
    /// <summary>
    /// The first centre ladder is geometric; UseLinearFocusLadder switches later ladders to equal
    /// steps.
    /// </summary>
    internal bool FocusGeometric { get; private set; } = true;
    /// <summary>
    /// Bow state mirrors the plane state for the four edges: centres and values in millimetres of
    /// bend, and a mask that picks the edges to mark again.
    /// </summary>
    internal double[] BowCenters { get; private set; }
    internal double[] BowSteps { get; private set; }
    internal bool[] BowMask { get; private set; }
    internal double?[] BowRecorded { get; private set; }
    internal double[][] LastBowValues { get; private set; }
    internal int BowRound { get; private set; }
    /// <summary>
    /// Derived in RebuildCandidate from HasBow, and cleared by InvalidateCalculated; the Check
    /// pattern adds straight edge lines only while it is set.
    /// </summary>
    internal bool BowApplied { get; private set; }
    /// <summary>
    /// While set, the Bow pattern marks only this edge as one line at BowSingleBend, and
    /// MarkCompleted does not keep its values for a round.
    /// </summary>
    internal int? BowSingleGroup { get; private set; }
    internal double BowSingleBend { get; private set; }
    internal BenchFocusCheck FocusCheck { get; private set; }
    internal double[][] LastFocusCheckValues { get; private set; }
    internal BenchFocusGroup[] LastFocusCheckGroups { get; private set; }
    internal bool[] BowGeometric { get; private set; }
    /// <summary>
    /// True once ConfirmRangeCore has used the full-field cross as the ruler measurement.
    /// </summary>
    internal bool RangeProvidedMeasurement { get; private set; }
    internal bool KEstimated { get; private set; }
    internal bool RangeConfirmed { get; private set; }
    internal bool ScaleMarked { get; private set; }
    internal bool RangeMarked { get; private set; }
    internal double? EstimatedFullScaleMm { get; private set; }
    /// <summary>
    /// Converts rule readings into caliper millimetres; EstimateK sets it, and ConfirmRangeCore
    /// applies it when RangeMeasuredWithRule is true.
    /// </summary>
    internal double RuleFactor { get; set; } = 1.0;
    /// <summary>
    /// Angle in radians between the axes; RebuildXy shifts marked X by tan(Shear) × Y.
    /// </summary>
    internal double Shear { get; private set; }
    internal double? Diagonal1Mm { get; private set; }
    internal double? Diagonal2Mm { get; private set; }
    internal bool RangeMeasuredWithRule { get; set; }
    internal double? RuleReadingSmallCrossMm { get; private set; }
    internal object RawScale { get; private set; }
    internal double? RawScaleFactor { get; private set; }
    /// <summary>
    /// Each check keeps the SHA-256 of the candidate it measured, and Verified compares that hash
    /// with the current candidate.
    /// </summary>
    internal BenchDimensionCheck DimensionCheck { get; private set; }
    internal BenchFieldCheck FieldCheck { get; private set; }
    internal int DimensionRefinements { get; private set; }
    /// <summary>
    /// Raised by every change that alters plans or results; it enters trial plans, receipts and
    /// stamps, so anything built before a change no longer matches.
    /// </summary>
    internal int Revision { get; private set; }
    internal bool SyntheticTestData { get; private set; }
    internal bool StepTesting { get; private set; }
    internal bool PrerequisitesFaked { get; private set; }
    internal bool SavedWithoutValidation { get; set; }
    /// <summary>
    /// Readings x1, x2, y1, y2: on each axis, the distance between the ±1/3 ticks and then between
    /// the ±2/3 ticks of the measurement cross.
    /// </summary>
    internal double[] AxisTicks { get; private set; }
    /// <summary>
    /// Each plane group's recorded focus minus ReferenceS; null until every group is recorded.
    /// </summary>
    internal double[] FocusAsym { get; private set; }

    /// <summary>
    /// Receipts and stamps of the last marks and results; they are kept here and travel through
    /// snapshots.
    /// </summary>
    private string _lastFocusCheckStamp, _lastBowStamp, _rangeFrameStamp, _measurementStamp, _scaleStamp, _rangeStamp;
    private string _lastFocusStamp, _lastPlaneStamp, _acceptedFocusStamp, _xyStamp;
    /// <summary>
    /// Four half-lengths in millimetres (right, up, left, down) as marked; _lastMeasuredUnit is the
    /// nominal half-length they are compared with in RebuildXy.
    /// </summary>
    private double[] _lastMeasured = Array.Empty<double>();
    private double _lastMeasuredUnit;
    /// <summary>
    /// The full horizontal and vertical lengths of the confirmed range cross; zero means none, and
    /// then SetShearFromDiagonals falls back to the field.
    /// </summary>
    private double _rangeFullX, _rangeFullY;
    /// <summary>
    /// Full path to file hash, filled by LoadBaseline and checked by VerifySource.
    /// </summary>
    private Dictionary<string, string> _sourceHashes = new();
    /// <summary>
    /// _xyNoBow is the XY-only table from RebuildXy that bow lines are marked through; _xyResult is
    /// the XY table with bows added when they were applied.
    /// </summary>
    private byte[] _stf, _cfg, _xyResult, _xyNoBow, _baselineZeroEvidence;
    private double[][] _rho = Array.Empty<double[]>();
    private double[] _totalsAtMeasurement = Array.Empty<double>();
    /// <summary>
    /// Per focus-check group, the sharpest focus found by ApplyFocusCheck; null entries add no
    /// knot.
    /// </summary>
    private double?[] _focusKnots;
    private bool _planeApplied, _baselineVerifiedZero;
    /// <summary>
    /// Marks per pattern kind. They number the receipts, and once any exist BindBoard refuses
    /// another board.
    /// </summary>
    private Dictionary<string, int> _markCounts = new();

    // ---- defaults and derived values ----

    internal double DefaultCentreFocusStep => 400;
    /// <summary>
    /// Starting steps in S units for the centre, plane and focus-check ladders.
    /// </summary>
    internal double DefaultPlaneFocusStep => 200;
    internal double DefaultFocusCheckStep => 50;
    /// <summary>
    /// A thousandth of the field rounded to 0.01 mm, at least 0.02 mm: field 100 gives 0.1, field
    /// 10 gives 0.02.
    /// </summary>
    internal double DefaultBowStep => Math.Max(0.02, Math.Round(Geometry.Field / 1000, 2));
    /// <summary>The small cross that estimates K, a fifth of the field.</summary>
    internal double ScaleCrossLengthMm => Math.Round(Geometry.Field / 5, 1);
    /// <summary>The cross marked through the candidate to check it, half the field.</summary>
    internal double CheckCrossLengthMm => Math.Round(Geometry.Field / 2, 1);
    /// <summary>
    /// K in 32nds followed by its value, for example K 0.75 shows 24/32 and 0.75.
    /// </summary>
    internal string KText => $"{Math.Round(Geometry.K * 32):0}/32（{Geometry.K:G4}）";
    /// <summary>
    /// Parses the baseline on every call, so it always reflects the table loaded now.
    /// </summary>
    internal bool HasBaselinePlane => Mm3dCorGrid.Parse(Baseline).HasZ;
    /// <summary>
    /// Needs both the confirmed centre sample and every plane group recorded; only then does
    /// RebuildCandidate write Z.
    /// </summary>
    internal bool HasFullFocus => Focus?.Samples[0].Confirmed == true && PlaneRecorded is { Length: > 0 } recorded && recorded.All(v => v.HasValue);
    /// <summary>
    /// Exactly four recorded edges, all filled.
    /// </summary>
    internal bool HasBow => BowRecorded is { Length: 4 } recorded && recorded.All(v => v.HasValue);
    internal bool PlaneApplied => _planeApplied;
    /// <summary>A check counts only when it was recorded against the current candidate.</summary>
    internal bool Verified
    {
        // Hashes the current bytes, so any rebuild that changes the candidate voids both checks
        // without clearing them.
        get
        {
            if (Candidate is null) return false;
            string hash = Hash(Candidate);
            return FieldCheck?.Passed == true && FieldCheck.CandidateSha256 == hash
                || DimensionCheck?.Passed == true && DimensionCheck.CandidateSha256 == hash;
        }
    }
    /// <summary>What a trial plan was built from: the session, its geometry, method and baseline.</summary>
    internal string InputStamp => Hash(JsonSerializer.SerializeToUtf8Bytes(new { Id, Geometry, Method, baseline = Hash(Baseline) }));
    /// <summary>
    /// Null until a measurement pattern has been marked, so photos cannot be tied to a pattern that
    /// was never marked.
    /// </summary>
    internal string PhotoStamp => MeasurementMarked ? MeasurementReceipt : null;
    internal string CheckPhotoStamp => CandidateMarked ? CheckReceipt : null;

    /// <summary>
    /// Lowercase hex SHA-256, used for candidates, baselines, source files and stamps.
    /// </summary>
    internal static string Hash(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    /// <summary>The distance from line <paramref name="id"/> to its nearer neighbour.</summary>
    internal static double NeighbourGap(double[] values, int id)
    {
        // Example: for the geometric ladder above, index 0 gives 600 and index 3 gives 100; a
        // one-value array has no neighbour and yields 0.
        double gap = double.PositiveInfinity;
        if (id > 0) gap = Math.Min(gap, Math.Abs(values[id] - values[id - 1]));
        if (id + 1 < values.Length) gap = Math.Min(gap, Math.Abs(values[id + 1] - values[id]));
        return double.IsFinite(gap) ? gap : 0;
    }

    // ---- lens, board and source ----

    internal void LoadBaseline(string path)
    {
        // The package is inspected first, so a file the lens reader rejects changes nothing here.
        var package = Mm3dLensPackageService.Inspect(path);
        Baseline = package.Grid.ToCorBytes();
        BaselinePath = Path.GetFullPath(path);
        // Records the hash of the file as read now; VerifySource later compares the file with it.
        _sourceHashes[BaselinePath] = Hash(File.ReadAllBytes(BaselinePath));
        // A baseline without Z counts as having a zero focus plane.
        _baselineVerifiedZero = !package.Grid.HasZ;
    }

    /// <summary>
    /// Grid size is validated before anything is assigned, so a rejected grid leaves the old
    /// geometry and method in place. A new focus session replaces the old one and drops a confirmed
    /// centre sample; the candidate is not rebuilt here.
    /// </summary>
    internal void Configure(BenchGeometry geometry, BenchMethod method)
    {
        ArgumentNullException.ThrowIfNull(geometry);
        var domain = geometry.Domain;
        if (method == BenchMethod.PhoneGrid) domain.ValidateGridSize(geometry.GridSize);
        Geometry = geometry;
        Method = method;
        Focus = Mm3dPlanarFocusSession.Create(geometry.Field, geometry.Field, 1, geometry.K);
        Revision++;
    }

    /// <summary>The session belongs to one board: another board is refused once anything was marked.</summary>
    internal void BindBoard(string serial)
    {
        // A missing serial is always refused. A different serial is accepted only while nothing
        // has been marked yet, and the first successful call binds the session.
        if (string.IsNullOrWhiteSpace(serial)) throw new InvalidOperationException("板卡没有序列号，不能绑定校正。");
        if (!string.IsNullOrEmpty(BoardSerial) && BoardSerial != serial && _markCounts.Count > 0)
            throw new InvalidOperationException("这次校正是在另一块板卡上做的，请重新开始。");
        BoardSerial = serial;
    }

    internal void VerifySource()
    {
        // Without a loaded baseline there is nothing to check. Otherwise a missing recorded hash,
        // a deleted file or changed bytes all throw.
        if (BaselinePath is null) return;
        if (!_sourceHashes.TryGetValue(BaselinePath, out var expected) || !File.Exists(BaselinePath)
            || Hash(File.ReadAllBytes(BaselinePath)) != expected)
            throw new InvalidDataException("原镜头文件已改变，请重新开始校正。");
    }

    // ---- step testing ----

    internal void EnableStepTesting() { StepTesting = true; Revision++; }
    /// <summary>
    /// Each toggle bumps Revision, so plans built under the other setting get a different stamp.
    /// </summary>
    internal void DisableStepTesting() { StepTesting = false; Revision++; }

    /// <summary>With step testing, a pattern whose prerequisite is missing runs on a stand-in
    /// candidate, and the session is marked as faked (diagnostic only).</summary>
    internal void PrepareStepTest(BenchPattern kind)
    {
        if (!StepTesting || Candidate is not null || kind is not (BenchPattern.Check or BenchPattern.FocusCheck or BenchPattern.Bow)) return;
        _xyNoBow = (byte[])Baseline.Clone();
        _xyResult = (byte[])Baseline.Clone();
        Candidate = (byte[])Baseline.Clone();
        PrerequisitesFaked = true;
    }

    // ---- trial plans ----

    internal BenchPlan BuildPlan(BenchPattern kind, double center, double step)
    {
        // Zero step is allowed and puts all seven lines at one focus; negative or non-finite input
        // throws before any point is built.
        if (!double.IsFinite(center) || !double.IsFinite(step) || step < 0) throw new ArgumentException("焦点值或步长无效。");
        double field = Geometry.Field, half = field / 2, length = Geometry.MeasurementLength;
        var points = new List<Mm3dWizardTrialPoint>();
        // Appends one polyline at focus z with line id; the flag passed with each point is true
        // only for the first point of the path.
        void Stroke(int id, double z, params (double X, double Y)[] path)
        {
            for (int i = 0; i < path.Length; i++) points.Add(new(path[i].X, path[i].Y, z, id, i == 0, 0));
        }
        // Horizontal stroke gets id, vertical gets id + 1, both centred on the origin.
        void Cross(int id, double size, double z) { Stroke(id, z, (-size / 2, 0), (size / 2, 0)); Stroke(id + 1, z, (0, -size / 2), (0, size / 2)); }
        // Eight 2 mm strokes with ids id to id + 7, across each half-arm at 1/3 and 2/3 of it; for
        // size 90 they sit at ±15 and ±30 mm.
        void Ticks(int id, double size, double z)
        {
            foreach (double t in new[] { 1 / 3d, 2 / 3d })
                foreach (int sign in new[] { -1, 1 })
                {
                    Stroke(id++, z, (sign * t * size / 2, -1), (sign * t * size / 2, 1));
                    Stroke(id++, z, (-1, sign * t * size / 2), (1, sign * t * size / 2));
                }
        }
        // Concentric closed circles of 17 points every 0.2 mm out to radius; callers give index 1
        // a larger radius so the first point stands out.
        void Dot(int id, double x, double y, double radius, double z)
        {
            for (double r = 0.2; r <= radius; r += 0.2)
                Stroke(id, z, Enumerable.Range(0, 17).Select(i => (x + r * Math.Cos(i * Math.PI / 8), y + r * Math.Sin(i * Math.PI / 8))).ToArray());
        }
        double[] values = Array.Empty<double>();
        BenchFocusGroup[] groups = null;
        double[][] groupValues = null;
        byte[] cor = Baseline;
        string description;
        // Trials add the table's own Z (in S) to each point's focus, so focus values are relative
        // to the baseline's plane; a candidate with the plane written needs only the offsets.
        double s0 = ReferenceS, onCandidate = _planeApplied ? 0 : ReferenceS;
        // Each case fills points, picks the table to mark through (baseline unless replaced) and
        // writes the description; values and groups feed the later Confirm calls.
        switch (kind)
        {
            case BenchPattern.Focus:
                values = Ladder(center, step, FocusGeometric);
                for (int i = 0; i < 7; i++) Stroke(i + 1, values[i], ((i - 3) * 3.0, -6), ((i - 3) * 3.0, 6));
                description = $"中心 7 条竖线，焦点 {values[0]:G6} … {values[6]:G6}";
                break;
            // Line ids are 100 × (group + 1) + line + 1, so group 0 uses 101 to 107. Lines are 6
            // mm tall and 1.5 mm apart around the group position. Plane ladders start geometric
            // until ConfirmPlaneRound sets steps. Focus-check ladders are linear around the
            // predicted focus, or around the bare offset once the plane is written into the
            // candidate.
            case BenchPattern.Plane:
            case BenchPattern.FocusCheck:
                bool plane = kind == BenchPattern.Plane;
                groups = plane ? PlaneGroups() : FocusCheckGroups();
                groupValues = new double[groups.Length][];
                // The focus check must go through the candidate so it tests the plane written into
                // it.
                if (!plane) cor = Candidate ?? throw new InvalidOperationException("先完成校正计算。");
                for (int g = 0; g < groups.Length; g++)
                {
                    if (plane && PlaneMask is not null && !PlaneMask[g]) continue;
                    groupValues[g] = plane
                        ? Ladder(PlaneCenters?[g] ?? center, PlaneSteps?[g] ?? step, PlaneGeometric?[g] ?? PlaneSteps is null)
                        : Ladder(center + (_planeApplied ? 0 : PredictFocus(groups[g].Xmm, groups[g].Ymm)), step, false);
                    for (int i = 0; i < 7; i++)
                        Stroke(100 * (g + 1) + i + 1, groupValues[g][i], (groups[g].Xmm + (i - 3) * 1.5, groups[g].Ymm - 3), (groups[g].Xmm + (i - 3) * 1.5, groups[g].Ymm + 3));
                }
                // A skipped plane group leaves a null entry, which is why the count looks at
                // non-null entries.
                description = plane ? $"四周 {groupValues.Count(v => v is not null)} 组线，每组 7 条" : $"焦点复核 {groups.Length} 组，一档 {step:G6}";
                break;
            case BenchPattern.Bow:
                // Bows are marked through the XY table without bows, so a bow already applied does
                // not bias the new reading.
                cor = _xyNoBow ?? Candidate ?? throw new InvalidOperationException("先完成尺寸校正。");
                groupValues = new double[4][];
                for (int g = 0; g < 4; g++)
                {
                    // A single chosen edge overrides the mask; otherwise masked-off edges are
                    // skipped once a mask exists.
                    if (BowSingleGroup is { } single ? single != g : BowMask is not null && !BowMask[g]) continue;
                    groupValues[g] = BowSingleGroup is not null ? new[] { BowSingleBend }
                        : Ladder(BowCenters?[g] ?? 0, BowSteps?[g] ?? DefaultBowStep * 2, BowGeometric?[g] ?? BowSteps is null);
                    for (int i = 0; i < groupValues[g].Length; i++)
                    {
                        double bend = groupValues[g][i], inset = half * 0.9 - i * 1.2;
                        var path = Enumerable.Range(0, 9).Select(j => -half * 0.8 + j * half * 0.2).Select(t => EdgePoint(g, t, inset + bend * (t / (half * 0.8)) * (t / (half * 0.8)))).ToArray();
                        // Ids are 10 × (edge + 1) + line + 1; each line is marked at the focus
                        // predicted for its middle point, path[4].
                        Stroke(10 * (g + 1) + i + 1, PredictFocus(path[4].X, path[4].Y), path);
                    }
                }
                description = BowSingleGroup is { } edge ? $"单独一条：{BowGroupNames[edge]}，弯曲 {BowSingleBend:G4} mm" : "四边各 7 条长线";
                break;
            // Both scale and range crosses go through the baseline at the centre focus, so they
            // show the uncorrected field at the current K.
            case BenchPattern.Scale:
                Cross(1, ScaleCrossLengthMm, s0);
                description = $"小十字 {ScaleCrossLengthMm:G6} mm，K = {KText}";
                break;
            case BenchPattern.Range:
                Cross(1, field, s0);
                Ticks(3, field, s0);
                description = $"整幅十字 {field:G6} mm，K = {KText}，不带校正";
                break;
            // The check goes through the candidate. The photo method marks the 16 check targets as
            // dots (ids 1 to 16) and a cross with ids 101 and 102. The ruler methods mark the
            // check cross, plus four straight edge lines with ids 5 to 8 when bows are applied.
            case BenchPattern.Check:
                cor = Candidate ?? throw new InvalidOperationException("先完成校正计算。");
                if (Method == BenchMethod.PhoneGrid)
                {
                    foreach (var t in CheckTargets()) Dot(t.Index, t.MeasuredXmm, t.MeasuredYmm, t.Index == 1 ? 1.2 : 0.6, onCandidate);
                    Cross(101, CheckCrossLengthMm, onCandidate);
                }
                else
                {
                    Cross(1, CheckCrossLengthMm, onCandidate);
                    if (BowApplied)
                        for (int g = 0; g < 4; g++)
                            Stroke(5 + g, onCandidate, Enumerable.Range(0, 9).Select(j => EdgePoint(g, -half * 0.8 + j * half * 0.2, half * 0.9)).ToArray());
                }
                description = Method == BenchMethod.PhoneGrid ? $"检查图：十字 + {CheckTargets().Count} 个点" : $"复测十字 {CheckCrossLengthMm:G6} mm";
                break;
            default:
                // Measurement pattern: the photo method marks one dot per grid target at its
                // predicted focus; the ruler methods mark a MeasurementLength cross with ticks at
                // the centre focus.
                if (Method == BenchMethod.PhoneGrid)
                {
                    foreach (var t in Geometry.Domain.CreateGridTargets(Geometry.GridSize))
                        Dot(t.Index, t.MeasuredXmm, t.MeasuredYmm, t.Index == 1 ? 1.2 : 0.6, PredictFocus(t.MeasuredXmm, t.MeasuredYmm));
                    description = $"{Geometry.GridSize}×{Geometry.GridSize} 点阵";
                }
                else
                {
                    Cross(1, length, s0);
                    Ticks(3, length, s0);
                    description = $"十字线 {length:G6} mm";
                }
                break;
        }
        // Focus patterns map to the plane-focus stage, scale and range to the range stage, the
        // check to validation, and every other pattern to the XY stage.
        var trial = new Mm3dWizardTrialPlan(points.AsReadOnly(), description, kind switch
        {
            BenchPattern.Focus or BenchPattern.Plane or BenchPattern.FocusCheck => Mm3dWizardStage.PlaneFocus,
            BenchPattern.Scale or BenchPattern.Range => Mm3dWizardStage.Range,
            BenchPattern.Check => Mm3dWizardStage.Validation,
            _ => Mm3dWizardStage.Xy
        }, Revision);
        // The stamp joins the input stamp, the revision and the hash of the table used, so a plan
        // is tied to exactly that table. The flag records whether the marks went through the
        // candidate itself.
        return new BenchPlan(trial, cor, Geometry.Domain.AddressSpanMm, InputStamp + ":" + Revision + ":" + Hash(cor),
            description, ReferenceEquals(cor, Candidate), kind, values, groups, groupValues);
    }

    /// <summary>
    /// Seven values, center + offset × step; the middle value is always center itself.
    /// </summary>
    private static double[] Ladder(double center, double step, bool geometric) =>
        (geometric ? GeometricLadder : LinearLadder).Select(o => center + o * step).ToArray();

    /// <summary>A point along edge g (0 top, 1 right, 2 bottom, 3 left) at distance t along it and inset from the centre.</summary>
    private static (double X, double Y) EdgePoint(int g, double t, double inset) => g switch
    {
        0 => (t, inset),
        1 => (inset, -t),
        2 => (-t, -inset),
        _ => (-inset, t)
    };

    /// <summary>Records what a real run marked, so photos and readings can be tied to it.</summary>
    internal void MarkCompleted(BenchPlan plan)
    {
        // Counts are kept per pattern kind, so the third Scale mark at revision 12 gets receipt
        // "12#3".
        ArgumentNullException.ThrowIfNull(plan);
        string key = plan.Kind.ToString();
        _markCounts[key] = _markCounts.GetValueOrDefault(key) + 1;
        string receipt = plan.Revision + "#" + _markCounts[key];
        switch (plan.Kind)
        {
            // Focus, Plane and FocusCheck marks keep their ladders for the next Confirm call; a
            // single-edge Bow mark is counted but starts no round.
            case BenchPattern.Focus: LastFocusValues = plan.FocusValues; _lastFocusStamp = receipt; break;
            case BenchPattern.Plane: LastPlaneGroups = plan.Groups; LastPlaneValues = plan.GroupValues; _lastPlaneStamp = receipt; break;
            case BenchPattern.Bow:
                if (BowSingleGroup is null) { LastBowValues = plan.GroupValues; _lastBowStamp = receipt; }
                break;
            case BenchPattern.FocusCheck: LastFocusCheckGroups = plan.Groups; LastFocusCheckValues = plan.GroupValues; _lastFocusCheckStamp = receipt; break;
            case BenchPattern.Scale: ScaleMarked = true; _scaleStamp = receipt; break;
            // A Range mark does not clear RangeConfirmed; only the K change inside
            // ConfirmRangeCore forces a new mark.
            case BenchPattern.Range: RangeMarked = true; _rangeStamp = receipt; _rangeFrameStamp = plan.Revision; break;
            // Marking the check voids both earlier check readings; the next Record call must
            // measure this mark.
            case BenchPattern.Check: CandidateMarked = true; CheckReceipt = receipt; FieldCheck = null; DimensionCheck = null; break;
            default:
                // A new measurement pattern makes the last result stale.
                MeasurementMarked = true; MeasurementReceipt = receipt; _measurementStamp = receipt;
                InvalidateCalculated();
                break;
        }
    }

    // ---- centre focus ----

    internal void UseGeometricFocusLadder() => FocusGeometric = true;
    internal void UseLinearFocusLadder() => FocusGeometric = false;
    internal void InvalidateFocusTrial() => LastFocusValues = null;

    /// <summary>
    /// choice indexes the seven ladder values, 0 to 6. The centre sample is written and confirmed,
    /// and the candidate is rebuilt so any written plane follows the new ReferenceS.
    /// </summary>
    internal void ConfirmFocus(int choice)
    {
        var values = LastFocusValues ?? throw new InvalidOperationException("先打线再选。");
        double value = values[choice];
        // Creates a focus session if Configure never ran or a restore brought none.
        Focus ??= Mm3dPlanarFocusSession.Create(Geometry.Field, Geometry.Field, 1, Geometry.K);
        Focus.SetFocusS(0, value);
        Focus.ConfirmSample(0);
        ReferenceS = value;
        _acceptedFocusStamp = _lastFocusStamp;
        ResultSummary = $"中心焦点取 {value:G6}。";
        Revision++;
        RebuildCandidate();
    }

    // ---- plane focus ----

    /// <summary>Sixteen groups on two square rings around the centre: eight directions each.</summary>
    internal BenchFocusGroup[] PlaneGroups()
    {
        // Eight directions at 45° steps, counter-clockwise from the right.
        string[] names = { "右", "右上", "上", "左上", "左", "左下", "下", "右下" };
        var groups = new List<BenchFocusGroup>();
        foreach ((int ring, double reach) in new[] { (1, 0.2), (2, 0.42) })
            for (int d = 0; d < 8; d++)
            {
                double angle = d * 45;
                // Rounding cos and sin to -1, 0 or 1 puts the diagonal groups on the square's
                // corners. For field 100 the inner ring has (20, 0) and (20, 20), and the outer
                // ring (42, 42). Inner groups take indexes 0 to 7 and outer groups 8 to 15; the
                // ring number is what ConfirmPlaneRound reads as SampleIndex.
                double x = Math.Round(Math.Cos(angle * Math.PI / 180)) * reach * Geometry.Field;
                double y = Math.Round(Math.Sin(angle * Math.PI / 180)) * reach * Geometry.Field;
                groups.Add(new BenchFocusGroup(ring, (ring == 1 ? "内" : "外") + names[d], x, y, angle));
            }
        return groups.ToArray();
    }

    /// <summary>
    /// Restarts the ladders; recorded values stay, and so does the focus model built from them.
    /// </summary>
    internal void ResetPlaneCenters()
    {
        PlaneCenters = null; PlaneSteps = null; PlaneMask = null; PlaneGeometric = null; PlaneRound = 0;
    }

    internal void InvalidatePlaneTrial() { LastPlaneValues = null; LastPlaneGroups = null; }

    /// <summary>
    /// The mask can be changed only between rounds: after a round is recorded and before the next
    /// one is marked.
    /// </summary>
    internal void SetPlaneMask(int group, bool value)
    {
        if (PlaneMask is null || LastPlaneValues is not null) throw new InvalidOperationException("先记录本轮，再勾选要重打的组。");
        PlaneMask[group] = value;
    }

    /// <summary>Takes one round of picks: a picked line is recorded and narrows that group's next
    /// ladder; an unclear group doubles its step and is marked for the next round. Returns the
    /// spread of the values picked in this round.</summary>
    internal double ConfirmPlaneRound(int?[] picks, bool[] unclear)
    {
        // Values come from the same mark as the groups; a group that was not marked has a null
        // ladder and is skipped.
        var groups = LastPlaneGroups ?? throw new InvalidOperationException("先打线再选。");
        var values = LastPlaneValues!;
        int n = groups.Length;
        // First round: every group starts at the centre focus with the default step and a
        // geometric ladder.
        PlaneCenters ??= Enumerable.Repeat(ReferenceS, n).ToArray();
        PlaneSteps ??= Enumerable.Repeat(DefaultPlaneFocusStep, n).ToArray();
        PlaneMask ??= new bool[n];
        PlaneRecorded ??= new double?[n];
        PlaneGeometric ??= Enumerable.Repeat(true, n).ToArray();
        var picked = new List<double>();
        for (int g = 0; g < n; g++)
        {
            if (values[g] is null) continue;
            if (picks[g] is { } pick)
            {
                double value = values[g][pick];
                PlaneRecorded[g] = value;
                PlaneCenters[g] = value;
                // Example: a geometric ladder around 1000 with step 200, picking index 5 (1300).
                // The nearest neighbour is 200 away, so the next step is 66.7 and the next linear
                // ladder runs from 1100 to 1500. Steps never fall below 1.
                PlaneSteps[g] = Math.Max(1, NeighbourGap(values[g], pick) / 3);
                PlaneGeometric[g] = false;
                PlaneMask[g] = false;
                picked.Add(value);
            }
            else if (unclear[g])
            {
                // An unclear group gets a wider geometric ladder around the same centre and is
                // masked for the next round.
                PlaneSteps[g] *= 2;
                PlaneGeometric[g] = true;
                PlaneMask[g] = true;
            }
        }
        PlaneRound++;
        LastPlaneValues = null;
        // Range of the recorded values; it is 0 when none are recorded.
        double Spread(IEnumerable<double?> v) { var k = v.Where(x => x.HasValue).Select(x => x!.Value).ToArray(); return k.Length == 0 ? 0 : k.Max() - k.Min(); }
        var outer = Enumerable.Range(0, n).Where(g => groups[g].SampleIndex == 2).ToArray();
        // Only the outer ring is used: corner groups (45°, 135° and so on) give the corner spread,
        // and the axis groups give the plane spread.
        LastCornerSpread = Spread(outer.Where(g => groups[g].Angle % 90 != 0).Select(g => PlaneRecorded[g]));
        LastPlaneSpread = Spread(outer.Where(g => groups[g].Angle % 90 == 0).Select(g => PlaneRecorded[g]));
        // Offsets appear only once all sixteen groups are recorded.
        FocusAsym = PlaneRecorded.All(v => v.HasValue) ? PlaneRecorded.Select(v => v!.Value - ReferenceS).ToArray() : null;
        Revision++;
        RebuildCandidate();
        ResultSummary = $"本轮记了 {picked.Count} 组" + (FocusAsym is null ? "，还有组待重打。" : "，四周焦点已齐。");
        // Spread of this round's picks alone; 0 when nothing was picked.
        return picked.Count == 0 ? 0 : picked.Max() - picked.Min();
    }

    /// <summary>Focus at a field position: the centre, moved by the recorded plane groups and the
    /// accepted focus-check corrections (inverse-distance weighted).</summary>
    private double PredictFocus(double x, double y) => PredictFocus(FocusKnots(), x, y);

    /// <summary>
    /// The centre knot is always first, so the list is never empty. Recorded plane groups and
    /// accepted focus-check values are added at their field positions.
    /// </summary>
    private List<(double X, double Y, double S)> FocusKnots()
    {
        var knots = new List<(double X, double Y, double S)> { (0, 0, ReferenceS) };
        if (PlaneRecorded is not null)
        {
            var groups = PlaneGroups();
            for (int g = 0; g < groups.Length && g < PlaneRecorded.Length; g++)
                if (PlaneRecorded[g] is { } s) knots.Add((groups[g].Xmm, groups[g].Ymm, s));
        }
        if (_focusKnots is not null)
        {
            var checks = FocusCheckGroups();
            for (int g = 0; g < checks.Length && g < _focusKnots.Length; g++)
                if (_focusKnots[g] is { } s) knots.Add((checks[g].Xmm, checks[g].Ymm, s));
        }
        return knots;
    }

    /// <summary>
    /// Inverse-square-distance weighting. With knots (0, 0, 1000) and (20, 0, 1100), the point (10,
    /// 0) weighs both equally and gives 1050; a point within about 3e-5 mm of a knot returns that
    /// knot's value.
    /// </summary>
    private static double PredictFocus(List<(double X, double Y, double S)> knots, double x, double y)
    {
        double sum = 0, weight = 0;
        foreach (var k in knots)
        {
            double d2 = (k.X - x) * (k.X - x) + (k.Y - y) * (k.Y - y);
            if (d2 < 1e-9) return k.S;
            sum += k.S / d2; weight += 1 / d2;
        }
        return sum / weight;
    }

    // ---- focus check ----

    /// <summary>Eight positions between the plane rings, not used by the fit.</summary>
    internal BenchFocusGroup[] FocusCheckGroups() => Enumerable.Range(0, 8).Select(i =>
    {
        // Eight positions on a circle of 0.32 × field at 22.5° plus multiples of 45°, so they fall
        // halfway between the plane directions; the group's number is i + 1.
        double angle = 22.5 + 45 * i, r = 0.32 * Geometry.Field;
        return new BenchFocusGroup(i + 1, $"{angle:0.#}°", r * Math.Cos(angle * Math.PI / 180), r * Math.Sin(angle * Math.PI / 180), angle);
    }).ToArray();

    internal void ConfirmFocusCheck(int?[] picks, bool[] unclear)
    {
        var values = LastFocusCheckValues ?? throw new InvalidOperationException("先打复核线。");
        var groups = LastFocusCheckGroups!;
        // The check ladders are linear, so the gap between the middle value and the one after it
        // is the step; 0 if no group was marked.
        double step = values.Where(v => v is not null).Select(v => v[4] - v[3]).FirstOrDefault();
        var rows = new List<object>();
        double worst = 0; int unclearCount = 0;
        for (int g = 0; g < groups.Length; g++)
        {
            if (values[g] is null) continue;
            // Any group without a pick is counted as unclear.
            if (picks[g] is { } pick)
            {
                // A residual is the picked value minus the middle value. With step 50, pick index
                // 5 gives +100, and best is the predicted focus at that position plus 100.
                double residual = values[g][pick] - values[g][3];
                worst = Math.Max(worst, Math.Abs(residual));
                rows.Add(new { group = groups[g].Name, groups[g].Xmm, groups[g].Ymm, picked = pick + 1, residualS = residual, best = PredictFocus(groups[g].Xmm, groups[g].Ymm) + residual });
            }
            else { unclearCount++; rows.Add(new { group = groups[g].Name, groups[g].Xmm, groups[g].Ymm, unclear = true }); }
        }
        // The plane is right when every group's sharpest line is the middle one.
        bool passed = unclearCount == 0 && worst < step / 2;
        // The candidate hash ties the result to the table that was marked.
        FocusCheck = new BenchFocusCheck(step, worst, unclearCount, passed, Candidate is null ? "" : Hash(Candidate), rows.ToArray());
        LastFocusCheckValues = null;
        ResultSummary = passed ? "焦点复核通过。" : unclearCount > 0 ? $"{unclearCount} 处看不清。" : $"焦点有偏差，最大 {worst:G4}。";
    }

    /// <summary>Adds the checked positions' sharpest values to the focus model and rebuilds.</summary>
    internal void ApplyFocusCheck()
    {
        // Applies only to a check that failed with every group read; unclear groups give no usable
        // offset.
        if (FocusCheck is not { Passed: false, Unclear: 0 } check) throw new InvalidOperationException("没有可用的复核偏差。");
        var groups = FocusCheckGroups();
        // The knots persist across applies, and a later apply overwrites the same group's value.
        _focusKnots ??= new double?[groups.Length];
        // Rows are anonymous objects, so each is serialised to read its best value. Rows are
        // matched back to groups by name, and rows marked unclear carry no best value.
        foreach (var row in check.Rows.Select(r => JsonSerializer.SerializeToElement(r)))
        {
            if (!row.TryGetProperty("best", out var best)) continue;
            string name = row.GetProperty("group").GetString();
            int g = Array.FindIndex(groups, x => x.Name == name);
            if (g >= 0) _focusKnots[g] = best.GetDouble();
        }
        FocusCheck = null;
        Revision++;
        RebuildCandidate();
        ResultSummary = "已按复核修正焦面，请用新校正再复核一次。";
    }

    // ---- field size and K ----

    /// <summary>From the small cross: caliper readings give the true full scale at this K, and K
    /// is rounded to the 1/32 step that brings the span nearest the field. Rule readings of the
    /// same cross give the rule's correction factor.</summary>
    internal void EstimateK(double scaleX, double scaleY, double? ruleX, double? ruleY)
    {
        // Example: field 100, cross 20 mm read as 21 and 21 gives ratio 1.05. With an address span
        // of 160, the full scale is 168, so K = round(100 × 1.05 / 168 × 32) / 32 = 20/32 and Span
        // = 105.
        RequirePositive(scaleX, scaleY);
        if (!ScaleMarked) throw new InvalidOperationException("先打小十字。");
        double ratio = (scaleX + scaleY) / 2 / ScaleCrossLengthMm;
        double fullScale = Geometry.Domain.AddressSpanMm * ratio;
        // Rule readings of 20.8 and 20.8 against calipers of 21 and 21 give a factor of 42 / 41.6
        // ≈ 1.0096.
        if (ruleX is { } rx && ruleY is { } ry) { RequirePositive(rx, ry); RuleFactor = (scaleX + scaleY) / (rx + ry); RuleReadingSmallCrossMm = (rx + ry) / 2; }
        // K stays between 1/32 and 32/32 whatever the readings.
        double k = Math.Clamp(Math.Round(Geometry.Field * 1.05 / fullScale * 32), 1, 32) / 32;
        RawScale = new[] { scaleX, scaleY };
        RawScaleFactor = ratio;
        EstimatedFullScaleMm = fullScale;
        Geometry = Geometry with { K = k, Span = fullScale * k };
        KEstimated = true;
        // A new K voids any earlier range confirmation.
        RangeConfirmed = false;
        Revision++;
        ResultSummary = $"满量程约 {fullScale:G6} mm，K 取 {KText}。";
    }

    internal void SetK(double k)
    {
        var geometry = Geometry with { K = k };
        // Domain is read before assignment, so an exception from it for this K leaves Geometry
        // unchanged.
        _ = geometry.Domain;
        Geometry = geometry;
        RangeConfirmed = false;
        Revision++;
        ResultSummary = $"K = {KText}。";
    }

    /// <summary>Four lengths from the centre of the full-field cross to its ends.</summary>
    internal bool ConfirmRange(double right, double up, double left, double down, double? diagonal1, double? diagonal2) =>
        ConfirmRangeCore(new[] { right, up, left, down }, diagonal1, diagonal2);

    /// <summary>The full horizontal and vertical lengths of the full-field cross.</summary>
    internal bool ConfirmRange(double x, double y, double? diagonal1, double? diagonal2) =>
        ConfirmRangeCore(new[] { x / 2, y / 2, x / 2, y / 2 }, diagonal1, diagonal2);

    /// <summary>Within half a K step the cross sets the real span (and, for the ruler methods,
    /// the measurement); otherwise K moves one step toward the field and the cross is marked again.</summary>
    private bool ConfirmRangeCore(double[] halves, double? diagonal1, double? diagonal2)
    {
        // With the rule flag set, readings are converted to caliper millimetres before anything is
        // compared.
        if (!RangeMarked) throw new InvalidOperationException("先打整幅十字。");
        RequirePositive(halves);
        double factor = RangeMeasuredWithRule ? RuleFactor : 1;
        halves = halves.Select(h => h * factor).ToArray();
        double fullX = halves[0] + halves[2], fullY = halves[1] + halves[3];
        double ratio = (fullX + fullY) / 2 / Geometry.Field;
        // kStep is the relative size of one 1/32 step of K. At K = 20/32 it is 0.05, so the cross
        // passes when its mean length is within 2.5% of the field.
        double kStep = 1 / 32.0 / Geometry.K;
        if (Math.Abs(ratio - 1) > kStep / 2)
        {
            // Example: a 94 mm mean on field 100 gives ratio 0.94, off by more than 0.025. The
            // cross came out short, so K rises one step to 21/32, clamped to the 1/32 to 32/32
            // range.
            double k = Math.Clamp(Math.Round(Geometry.K * 32) + (ratio < 1 ? 1 : -1), 1, 32) / 32;
            Geometry = Geometry with { K = k };
            // The cross was marked at the old K: it has to be marked again before confirming.
            RangeConfirmed = false;
            RangeMarked = false;
            Revision++;
            ResultSummary = $"幅面差 {(ratio - 1) * 100:+0.0;-0.0}%，K 调为 {KText}，请重新打整幅十字。";
            return false;
        }
        // Within tolerance, the span absorbs the overall scale error: 98 mm marked on field 100
        // gives Span × 0.98.
        Geometry = Geometry with { Span = Geometry.Span * ratio };
        _rangeFullX = fullX; _rangeFullY = fullY;
        RangeConfirmed = true;
        Revision++;
        if (Method != BenchMethod.PhoneGrid)
        {
            // The same cross carries the measurement of the ruler methods.
            _lastMeasured = halves.Select(h => h / ratio).ToArray();
            _lastMeasuredUnit = Geometry.Field / 2;
            RawMeasurements = halves;
            RangeProvidedMeasurement = true;
            MeasurementMarked = true;
            // The measurement receipt becomes the range mark's receipt, since the range cross
            // itself was the measurement.
            MeasurementReceipt = _rangeStamp ?? "";
            RebuildXy();
        }
        // Both diagonals are needed; with only one the shear is left as it was.
        if (diagonal1 is { } d1 && diagonal2 is { } d2) SetShearFromDiagonals(d1, d2);
        else ResultSummary = $"幅面已定：实际 {Geometry.Span:G6} mm，K = {KText}。";
        return true;
    }

    /// <summary>The two diagonals of the frame give the angle between the axes.</summary>
    internal void SetShearFromDiagonals(double diagonal1, double diagonal2)
    {
        // For a parallelogram with sides a and b, d1² - d2² = 4ab sin(shear). With a = b = 100, d1
        // = 141.5 and d2 = 141.3 give 56.56 / 40000 = 0.0014, about 0.08°. A sine beyond ±0.05
        // (about 2.9°) is refused.
        RequirePositive(diagonal1, diagonal2);
        if (!RangeConfirmed) throw new InvalidOperationException("先确认幅面。");
        double a = _rangeFullX > 0 ? _rangeFullX : Geometry.Field, b = _rangeFullY > 0 ? _rangeFullY : Geometry.Field;
        double sine = (diagonal1 * diagonal1 - diagonal2 * diagonal2) / (4 * a * b);
        if (Math.Abs(sine) > 0.05) throw new InvalidDataException("两条对角线差得太多，请重新量。");
        Shear = Math.Asin(sine);
        Diagonal1Mm = diagonal1; Diagonal2Mm = diagonal2;
        Revision++;
        // Rebuilds only when there is a measurement or a candidate to rebuild.
        if (_lastMeasured.Length > 0 || Candidate is not null) RebuildXy();
        ResultSummary = $"两轴不垂直 {Shear * 180 / Math.PI:+0.000;-0.000;0}°，已修。";
    }

    // ---- measurement ----

    /// <summary>Ruler methods pass the lengths (right, up, left, down; or horizontal, vertical);
    /// the photo method passes the detected grid.</summary>
    internal void Compute(double[] lengths, IReadOnlyList<Mm3dGridCalibrationSample> rows = null)
    {
        if (!MeasurementMarked) throw new InvalidOperationException("先打测量图。");
        if (Method == BenchMethod.PhoneGrid)
        {
            // The photo result must have exactly GridSize² rows; RebuildXy looks each node up by
            // index.
            if (rows is null || rows.Count != Geometry.GridSize * Geometry.GridSize) throw new InvalidDataException("点阵识别结果不完整。");
            RawMeasurements = rows.ToArray();
        }
        else
        {
            RequirePositive(lengths);
            // Two lengths are full horizontal and vertical lengths and are split into equal
            // halves, so 100 and 98 become 50, 49, 50, 49.
            double[] halves = lengths.Length switch
            {
                4 => lengths,
                2 => new[] { lengths[0] / 2, lengths[1] / 2, lengths[0] / 2, lengths[1] / 2 },
                _ => throw new ArgumentException("长度个数不对。")
            };
            _lastMeasured = halves.ToArray();
            // The nominal half of the measurement cross; RebuildXy compares each half-length with
            // it.
            _lastMeasuredUnit = Geometry.MeasurementLength / 2;
            RawMeasurements = lengths.ToArray();
        }
        _totalsAtMeasurement = _lastMeasured.ToArray();
        Revision++;
        RebuildXy();
    }

    /// <summary>The middle ticks of the measurement cross refine the scale along each axis.</summary>
    internal void SetAxisTicks(double x1, double x2, double y1, double y2)
    {
        // Needs the ±2/3 distance to exceed the ±1/3 distance on both axes, which keeps the map's
        // knots in increasing order.
        RequirePositive(x1, x2, y1, y2);
        if (x2 <= x1 || y2 <= y1) throw new InvalidDataException("2/3 刻度之间应比 1/3 刻度之间长。");
        AxisTicks = new[] { x1, x2, y1, y2 };
        Revision++;
        RebuildXy();
    }

    /// <summary>Distance between the two ±third/3 ticks of an axis (0 horizontal, 1 vertical: both lines have the same length).</summary>
    internal double TickExpectedMm(int axis, int third) => Geometry.MeasurementLength * third / 3;

    /// <summary>
    /// Drops every built table, so RebuildCandidate does nothing until RebuildXy runs again.
    /// Measurements, recorded focus and bows are kept.
    /// </summary>
    internal void InvalidateCalculated()
    {
        Candidate = null; _xyNoBow = null; _xyResult = null; _planeApplied = false; BowApplied = false;
        CandidateMarked = false; FieldCheck = null; DimensionCheck = null;
        Revision++;
    }

    internal void ClearFieldCheck() => FieldCheck = null;
    internal void ClearDimensionCheck() => DimensionCheck = null;

    // ---- checks ----

    /// <summary>Sixteen check points between the measurement grid's nodes, bottom-left first.</summary>
    internal IReadOnlyList<Mm3dGridCalibrationSample> CheckTargets()
    {
        // Fractions ±0.125 and ±0.375 of the span, x from i % 4 and y from i / 4. For span 100,
        // index 6 (i = 5) sits at (-12.5, -12.5).
        double[] at = { -0.375, -0.125, 0.125, 0.375 };
        return Enumerable.Range(0, 16).Select(i => new Mm3dGridCalibrationSample(i + 1, at[i % 4] * Geometry.Span, at[i / 4] * Geometry.Span)).ToArray();
    }

    internal void RecordDimensionCheck(double x, double y, double tolerance)
    {
        RequirePositive(x, y, tolerance);
        if (!CandidateMarked || Candidate is null) throw new InvalidOperationException("先用新校正打十字。");
        // The worse axis decides: target 50 read as 50.08 and 49.95 gives error 0.08.
        double target = CheckCrossLengthMm, error = Math.Max(Math.Abs(x - target), Math.Abs(y - target));
        DimensionCheck = new BenchDimensionCheck(target, x, y, tolerance, error, error <= tolerance, Hash(Candidate));
        ResultSummary = $"最大误差 {error:F2} mm。";
    }

    internal void RecordFieldCheck(IReadOnlyList<Mm3dGridCalibrationSample> rows, double tolerance)
    {
        RequirePositive(tolerance);
        if (!CandidateMarked || Candidate is null) throw new InvalidOperationException("先用新校正打检查图。");
        var targets = CheckTargets();
        // Each row is matched to its check target by Index; its error is the straight-line
        // distance, and the result keeps the maximum and the RMS.
        var errors = rows.Select(r => targets.First(t => t.Index == r.Index) is var t
            ? Math.Sqrt(Math.Pow(r.MeasuredXmm - t.MeasuredXmm, 2) + Math.Pow(r.MeasuredYmm - t.MeasuredYmm, 2)) : 0).ToArray();
        double max = errors.Max(), rms = Math.Sqrt(errors.Average(e => e * e));
        FieldCheck = new BenchFieldCheck(errors.Length, max, rms, tolerance, max <= tolerance, Hash(Candidate),
            rows.Select((r, i) => (object)new { r.Index, r.MeasuredXmm, r.MeasuredYmm, errorMm = errors[i] }).ToArray());
        ResultSummary = $"{errors.Length} 个检查点，最大误差 {max:F2} mm。";
    }

    /// <summary>The check cross came out measured/target too large: the measurement is scaled by
    /// the same factor and the correction rebuilt, so the marked check is void.</summary>
    internal void RefineFromDimensionCheck()
    {
        var check = DimensionCheck ?? throw new InvalidOperationException("先记录复测。");
        // Needs four half-lengths, which only the ruler methods store.
        if (_lastMeasured.Length != 4) throw new InvalidOperationException("只有卡尺量长度的方式能按复测修正。");
        // Target 50 read as 50.2 gives fx = 1.004. Half-lengths of 50 become 50.2, so the inverted
        // map shrinks the commanded positions by the same factor.
        double fx = check.MeasuredXmm / check.TargetMm, fy = check.MeasuredYmm / check.TargetMm;
        _lastMeasured = new[] { _lastMeasured[0] * fx, _lastMeasured[1] * fy, _lastMeasured[2] * fx, _lastMeasured[3] * fy };
        if (AxisTicks is { } t) AxisTicks = new[] { t[0] * fx, t[1] * fx, t[2] * fy, t[3] * fy };
        DimensionRefinements++;
        DimensionCheck = null;
        Revision++;
        RebuildXy();
        ResultSummary = $"已按复测修正尺寸（横 {fx:F4}，竖 {fy:F4}），请用新校正再打一次。";
    }

    // ---- edge bow ----

    internal string BowText() => string.Join("，", Enumerable.Range(0, 4).Select(g =>
        $"{BowGroupNames[g]} {(BowRecorded?[g] is { } v ? v.ToString("+0.##;-0.##;0", CultureInfo.InvariantCulture) : "?")} mm"));

    internal void SetBowMask(int group, bool value)
    {
        if (BowMask is null || LastBowValues is not null) throw new InvalidOperationException("先记录本轮，再勾选要重打的边。");
        BowMask[group] = value;
    }

    /// <summary>
    /// Bow rounds work like plane rounds but in millimetres of bend, starting from 0 with twice the
    /// default step. For field 100 the first ladder is -0.9, -0.3, -0.1, 0, 0.1, 0.3, 0.9.
    /// </summary>
    internal void ConfirmBowRound(int?[] picks, bool[] unclear)
    {
        var values = LastBowValues ?? throw new InvalidOperationException("先打长线再选。");
        BowCenters ??= new double[4];
        BowSteps ??= Enumerable.Repeat(DefaultBowStep * 2, 4).ToArray();
        BowMask ??= new bool[4];
        BowRecorded ??= new double?[4];
        BowGeometric ??= Enumerable.Repeat(true, 4).ToArray();
        for (int g = 0; g < 4; g++)
        {
            if (values[g] is null) continue;
            if (picks[g] is { } pick)
            {
                BowRecorded[g] = BowCenters[g] = values[g][pick];
                // Picking 0.1 from that ladder gives a gap of 0.1, so the next step is 0.033. The
                // step never falls below a quarter of the default, here 0.025.
                BowSteps[g] = Math.Max(DefaultBowStep / 4, NeighbourGap(values[g], pick) / 3);
                BowGeometric[g] = false;
                BowMask[g] = false;
            }
            else if (unclear[g]) { BowSteps[g] *= 2; BowGeometric[g] = true; BowMask[g] = true; }
        }
        BowRound++;
        LastBowValues = null;
        Revision++;
        RebuildCandidate();
        ResultSummary = HasBow ? "边角：" + BowText() + "。" : "还有边待重打。";
    }

    /// <summary>
    /// Direct entry: each bend must be finite and at most a twentieth of the field, 5 mm for field
    /// 100. The ladder steps and mask are left unchanged.
    /// </summary>
    internal void SetBow(double top, double right, double bottom, double left)
    {
        var bows = new[] { top, right, bottom, left };
        if (bows.Any(b => !double.IsFinite(b) || Math.Abs(b) > Geometry.Field / 20)) throw new ArgumentException("弯曲量无效。");
        BowRecorded = bows.Select(b => (double?)b).ToArray();
        BowCenters = bows;
        Revision++;
        RebuildCandidate();
        ResultSummary = "边角：" + BowText() + "。";
    }

    /// <summary>
    /// Only sets what the next Bow plan marks; nothing is rebuilt.
    /// </summary>
    internal void SetBowSingle(int edge, double bend)
    {
        if (edge is < 0 or > 3 || !double.IsFinite(bend)) throw new ArgumentException("边或弯曲量无效。");
        BowSingleGroup = edge;
        BowSingleBend = bend;
    }

    internal void ClearBowSingle() { BowSingleGroup = null; BowSingleBend = 0; }

    // ---- the correction table ----

    /// <summary>XY from the measurement: per axis and side, a piecewise-linear map from commanded
    /// to marked millimetres (ends, and the middle ticks when read), the shear, or the photo grid;
    /// inverted into the baseline's offsets.</summary>
    private void RebuildXy()
    {
        // marked maps a commanded position in millimetres to where it lands. The table then
        // stores, per node, the commanded position that lands on the node.
        var baseline = Mm3dCorGrid.Parse(Baseline);
        double address = Geometry.Domain.AddressSpanMm, dacPerMm = 65536 / address;
        Func<double, double, (double X, double Y)> marked;
        if (Method == BenchMethod.PhoneGrid)
        {
            var rows = RawMeasurements as Mm3dGridCalibrationSample[] ?? (RawMeasurements is JsonElement e ? e.Deserialize<Mm3dGridCalibrationSample[]>() : null)
                ?? throw new InvalidOperationException("先识别照片。");
            var targets = Geometry.Domain.CreateGridTargets(Geometry.GridSize);
            // Grid pitch in millimetres: a 5 × 5 grid over span 100 gives 25.
            int n = Geometry.GridSize; double pitch = Geometry.Span / (n - 1);
            // The first row of each index, looked up once instead of per node and pass.
            var byIndex = rows.GroupBy(s => s.Index).ToDictionary(g => g.Key, g => g.First());
            marked = (x, y) =>
            {
                // Bilinear interpolation of the measured displacement over one grid cell. The
                // upper clamp keeps i + 1 inside the grid; outside the grid the displacement is
                // held at its edge value.
                double u = Math.Clamp((x + Geometry.Span / 2) / pitch, 0, n - 1.000001), v = Math.Clamp((y + Geometry.Span / 2) / pitch, 0, n - 1.000001);
                int i = (int)u, j = (int)v; double fu = u - i, fv = v - j;
                (double X, double Y) D(int a, int b) { var r = byIndex[b * n + a + 1]; var t = targets[b * n + a]; return (r.MeasuredXmm - t.MeasuredXmm, r.MeasuredYmm - t.MeasuredYmm); }
                var d00 = D(i, j); var d10 = D(i + 1, j); var d01 = D(i, j + 1); var d11 = D(i + 1, j + 1);
                return (x + (1 - fu) * (1 - fv) * d00.X + fu * (1 - fv) * d10.X + (1 - fu) * fv * d01.X + fu * fv * d11.X,
                        y + (1 - fu) * (1 - fv) * d00.Y + fu * (1 - fv) * d10.Y + (1 - fu) * fv * d01.Y + fu * fv * d11.Y);
            };
        }
        else
        {
            if (_lastMeasured.Length != 4) throw new InvalidOperationException("先填量到的长度再计算。");
            double unit = _lastMeasuredUnit;
            double Axis(double c, double positive, double negative, double? tick1, double? tick2)
            {
                // A piecewise-linear map on |c| through (0, 0), the tick points when read, and
                // (unit, side). It extends the last segment beyond unit. Example: unit 50 and side
                // 51 with no ticks map 25 to 25.5.
                double side = c < 0 ? negative : positive, r = Math.Abs(c);
                var knots = new List<(double At, double Is)> { (0, 0) };
                // A tick reading is the distance between the ± ticks, so half of it is where the
                // nominal third lands on one side.
                if (tick1 is { } t1 && tick2 is { } t2) { knots.Add((unit / 3, t1 / 2)); knots.Add((2 * unit / 3, t2 / 2)); }
                knots.Add((unit, side));
                int k = 1; while (k < knots.Count - 1 && r > knots[k].At) k++;
                var (a0, m0) = knots[k - 1]; var (a1, m1) = knots[k];
                return Math.Sign(c) * (m0 + (m1 - m0) * (r - a0) / (a1 - a0));
            }
            var ticks = AxisTicks;
            marked = (x, y) => (Axis(x, _lastMeasured[0], _lastMeasured[2], ticks?[0], ticks?[1]) + Math.Tan(Shear) * y,
                                Axis(y, _lastMeasured[1], _lastMeasured[3], ticks?[2], ticks?[3]));
        }
        var output = (byte[])Baseline.Clone();
        for (int iy = 0; iy < Nodes; iy++)
            for (int ix = 0; ix < Nodes; ix++)
            {
                // Node position in millimetres with node 32 at the centre and 1024 DAC steps
                // between nodes. With an address span of 100, dacPerMm is 655.36, nodes are 1.5625
                // mm apart, and node 0 sits at -50 mm.
                double cx = (ix - 32) * 1024 / dacPerMm, cy = (iy - 32) * 1024 / dacPerMm;
                // One fixed-point step inverts the map well for the small distortions a lens has.
                (double X, double Y) c = (cx, cy);
                // Each pass moves c by the gap between the node and where c lands. For a uniform
                // scale of 1.02 and a node at 50, c goes 49, 49.02 and so on toward 49.0196.
                for (int pass = 0; pass < 4; pass++) { var m = marked(c.X, c.Y); c = (c.X + cx - m.X, c.Y + cy - m.Y); }
                int offset = (iy * Nodes + ix) * Mm3dCorGrid.BytesPerPoint;
                // Baseline offsets are scaled by 10 to tenths, and the millimetre shift is
                // converted to tenths of a DAC step before being added.
                WriteXy(output, offset, baseline.GetDx(ix, iy) * 10 + (c.X - cx) * dacPerMm * 10, baseline.GetDy(ix, iy) * 10 + (c.Y - cy) * dacPerMm * 10);
            }
        _xyNoBow = output;
        _xyStamp = InputStamp + ":" + Revision;
        // Percent scale error per axis from the mean of the two halves: 50.5 and 49.5 on unit 50
        // give 0.
        double ex = (_lastMeasured.Length == 4 ? (_lastMeasured[0] + _lastMeasured[2]) / 2 / _lastMeasuredUnit - 1 : 0) * 100;
        double ey = (_lastMeasured.Length == 4 ? (_lastMeasured[1] + _lastMeasured[3]) / 2 / _lastMeasuredUnit - 1 : 0) * 100;
        RebuildCandidate();
        ResultSummary = Method == BenchMethod.PhoneGrid ? "已按点阵算好校正。" : $"已算好校正：横向差 {ex:+0.00;-0.00;0}%，纵向差 {ey:+0.00;-0.00;0}%。";
    }

    /// <summary>Adds the recorded edge bows to the XY table and writes the focus plane into Z.</summary>
    private void RebuildCandidate()
    {
        // Without an XY table there is nothing to build; the old candidate, if any, stays.
        if (_xyNoBow is null) return;
        var output = (byte[])_xyNoBow.Clone();
        var baseline = Mm3dCorGrid.Parse(Baseline);
        double half = Geometry.Field / 2, dacPerMm = 65536 / Geometry.Domain.AddressSpanMm;
        BowApplied = HasBow;
        bool plane = HasFullFocus;
        var knots = plane ? FocusKnots() : null;
        for (int iy = 0; iy < Nodes; iy++)
            for (int ix = 0; ix < Nodes; ix++)
            {
                double x = (ix - 32) * 1024 / dacPerMm, y = (iy - 32) * 1024 / dacPerMm;
                int offset = (iy * Nodes + ix) * Mm3dCorGrid.BytesPerPoint;
                if (BowApplied)
                {
                    // An edge bowed by b (ends inward, barrel) is pushed back out in proportion to
                    // the square of the distance along the edge and the distance toward it. The
                    // sweep marks each line with its ends pushed out by its value, so the
                    // straightest one reads the same b.
                    double u = x / half, v = y / half, dx = 0, dy = 0;
                    dy += (v > 0 ? BowRecorded[0]!.Value : BowRecorded[2]!.Value) * u * u * v;
                    dx += (u > 0 ? BowRecorded[1]!.Value : BowRecorded[3]!.Value) * v * v * u;
                    // Adds to the tenths already in the table, read back from its first two 32-bit
                    // fields.
                    WriteXy(output, offset, BinaryPrimitives.ReadInt32LittleEndian(output.AsSpan(offset, 4)) + dx * dacPerMm * 10,
                        BinaryPrimitives.ReadInt32LittleEndian(output.AsSpan(offset + 4, 4)) + dy * dacPerMm * 10);
                }
                // Z is written only with a full focus model: baseline Z plus predicted focus,
                // clamped to the 16-bit range, then scaled to tenths. Otherwise Z stays as it was
                // copied from the baseline.
                if (plane)
                    BinaryPrimitives.WriteInt32LittleEndian(output.AsSpan(offset + 8, 4),
                        checked((int)(Math.Clamp(baseline.GetDz(ix, iy) + PredictFocus(knots!, x, y), short.MinValue, short.MaxValue) * 10)));
            }
        _planeApplied = plane;
        _xyResult = BowApplied ? output : _xyNoBow;
        Candidate = output;
        // The rebuilt table has not been marked yet, so a new Check mark is needed before checks
        // can be recorded.
        CandidateMarked = false;
    }

    private static void WriteXy(byte[] table, int offset, double x, double y)
    {
        // Values are rounded to whole tenths and clamped to the table's XY limits, scaled by 10
        // into tenths.
        BinaryPrimitives.WriteInt32LittleEndian(table.AsSpan(offset, 4), (int)Math.Round(Math.Clamp(x, Mm3dCorGrid.XyMinimum * 10, Mm3dCorGrid.XyMaximum * 10)));
        BinaryPrimitives.WriteInt32LittleEndian(table.AsSpan(offset + 4, 4), (int)Math.Round(Math.Clamp(y, Mm3dCorGrid.XyMinimum * 10, Mm3dCorGrid.XyMaximum * 10)));
    }

    private static void RequirePositive(params double[] values)
    {
        // Zero, negative, NaN and infinite values are all refused.
        if (values.Any(v => !double.IsFinite(v) || v <= 0)) throw new ArgumentException("长度必须是正数。");
    }

    // ---- export ----

    /// <summary>Writes the candidate as a lens package (COR, SCX and the .lens manifest) in a new
    /// folder under <paramref name="directory"/>, checks it the way the lens manager reads it, and
    /// returns the folder.</summary>
    internal string Export(string directory, string lensName)
    {
        // Fails at once when no candidate exists, before anything is written to disk.
        var candidate = Candidate ?? throw new InvalidOperationException("校正结果已失效，请重新计算。");
        BenchWizardFlow.ValidateName(lensName);
        var root = Path.GetFullPath(directory);
        Directory.CreateDirectory(root);
        // The folder name joins the lens name, the session Id and six random hex characters, so
        // repeated exports do not collide.
        var final = Path.Combine(root, lensName + "-" + Id + "-" + Guid.NewGuid().ToString("N")[..6]);
        // Files go into a .pending folder that takes the final name only after the package passes
        // inspection.
        var stage = final + ".pending";
        Directory.CreateDirectory(stage);
        try
        {
            File.WriteAllBytes(Path.Combine(stage, lensName + ".cor"), candidate);
            // The same table bytes are written as both the COR and the SCX file.
            File.WriteAllBytes(Path.Combine(stage, lensName + ".scx"), candidate);
            bool hasZ = Mm3dCorGrid.Parse(candidate).HasZ;
            var manifest = new StringBuilder(FormattableString.Invariant(
                $"[config]\r\nField={Geometry.Field:R}\r\nTrueField={Geometry.Field:R}\r\nK={Geometry.K:R}\r\n3D=1\r\nUseCor=1\r\nCorName={lensName}\r\nScaleX=1\r\nScaleY=1\r\nOffsetX=0\r\nOffsetY=0\r\nRotateAngle=0\r\n[Setting]\r\nLensCorMethod=COR\r\nSOLROVIACoordinateSpanMm={Geometry.Domain.AddressSpanMm:R}\r\nSOLROVIACalibrationSchema=Full/1\r\n"));
            // A table without Z is marked in the manifest as XY only, with a fixed focus of 0.
            if (!hasZ) manifest.Append("SOLROVIACalibrationScope=XYOnly\r\nSOLROVIAFixedFocusS=0\r\n");
            if (StepTesting || PrerequisitesFaked) manifest.Append("SOLROVIAStepTesting=true\r\nSOLROVIACalibrationUsage=DIAGNOSTIC_ONLY\r\n");
            if (SyntheticTestData) manifest.Append("SOLROVIASyntheticTestData=true\r\n");
            // The manifest is written as UTF-16 text with CRLF line ends, and its numbers use
            // invariant round-trip format.
            File.WriteAllText(Path.Combine(stage, lensName + ".lens"), manifest.ToString(), Encoding.Unicode);
            File.WriteAllBytes(Path.Combine(stage, "calibration-session.json"), JsonSerializer.SerializeToUtf8Bytes(CreateSnapshot()));
            // Reads the staged package back the way LoadBaseline does; a rejection throws and
            // removes the staging folder.
            Mm3dLensPackageService.Inspect(Path.Combine(stage, lensName + ".lens"));
            Directory.Move(stage, final);
            return final;
        }
        catch
        {
            // Any failure removes the partial folder and rethrows, so no half-written package is
            // left behind.
            if (Directory.Exists(stage)) Directory.Delete(stage, true);
            throw;
        }
    }

    // ---- snapshot ----

    internal BenchSessionSnapshot CreateSnapshot() => new()
    {
        Id = Id, Geometry = Geometry, Method = Method, BoardSerial = BoardSerial, BaselinePath = BaselinePath,
        Baseline = Baseline, Candidate = Candidate, ReferenceS = ReferenceS, MeasurementMarked = MeasurementMarked,
        CandidateMarked = CandidateMarked, RawMeasurements = RawMeasurements, PhoneEvidence = PhoneEvidence,
        CheckPhotoEvidence = CheckPhotoEvidence, MeasurementReceipt = MeasurementReceipt, CheckReceipt = CheckReceipt,
        ResultSummary = ResultSummary, Focus = Focus?.ToJson(), FocusPosition = FocusPosition, LastFocusValues = LastFocusValues,
        LastPlaneGroups = LastPlaneGroups, LastPlaneValues = LastPlaneValues, LastPlaneSpread = LastPlaneSpread,
        LastCornerSpread = LastCornerSpread, PlaneCenters = PlaneCenters, PlaneSteps = PlaneSteps, PlaneMask = PlaneMask,
        PlaneRecorded = PlaneRecorded, PlaneRound = PlaneRound, PlaneGeometric = PlaneGeometric, FocusGeometric = FocusGeometric,
        BowCenters = BowCenters, BowSteps = BowSteps, BowMask = BowMask, BowRecorded = BowRecorded, LastBowValues = LastBowValues,
        BowRound = BowRound, BowApplied = BowApplied, BowSingleGroup = BowSingleGroup, BowSingleBend = BowSingleBend,
        FocusCheck = FocusCheck, LastFocusCheckValues = LastFocusCheckValues, LastFocusCheckGroups = LastFocusCheckGroups,
        StoredLastFocusCheckStamp = _lastFocusCheckStamp, BowGeometric = BowGeometric, StoredLastBowStamp = _lastBowStamp,
        StoredLastMeasured = _lastMeasured, StoredLastMeasuredUnit = _lastMeasuredUnit, RangeProvidedMeasurement = RangeProvidedMeasurement,
        KEstimated = KEstimated, RangeConfirmed = RangeConfirmed, ScaleMarked = ScaleMarked, RangeMarked = RangeMarked,
        EstimatedFullScaleMm = EstimatedFullScaleMm, RuleFactor = RuleFactor, Shear = Shear, Diagonal1Mm = Diagonal1Mm,
        Diagonal2Mm = Diagonal2Mm, StoredRangeFullX = _rangeFullX, StoredRangeFullY = _rangeFullY, StoredRangeFrameStamp = _rangeFrameStamp,
        RangeMeasuredWithRule = RangeMeasuredWithRule, RuleReadingSmallCrossMm = RuleReadingSmallCrossMm, RawScale = RawScale,
        RawScaleFactor = RawScaleFactor, DimensionCheck = DimensionCheck, FieldCheck = FieldCheck, DimensionRefinements = DimensionRefinements,
        Revision = Revision, SyntheticTestData = SyntheticTestData, StepTesting = StepTesting, PrerequisitesFaked = PrerequisitesFaked,
        SavedWithoutValidation = SavedWithoutValidation, StoredSourceHashes = _sourceHashes, StoredStf = _stf, StoredCfg = _cfg,
        StoredXyResult = _xyResult, StoredXyNoBow = _xyNoBow, AxisTicks = AxisTicks, StoredRho = _rho,
        StoredTotalsAtMeasurement = _totalsAtMeasurement, FocusAsym = FocusAsym, StoredFocusKnots = _focusKnots,
        StoredMeasurementStamp = _measurementStamp, StoredScaleStamp = _scaleStamp, StoredRangeStamp = _rangeStamp,
        StoredLastFocusStamp = _lastFocusStamp, StoredLastPlaneStamp = _lastPlaneStamp, StoredAcceptedFocusStamp = _acceptedFocusStamp,
        StoredXyStamp = _xyStamp, StoredPlaneApplied = _planeApplied, StoredBaselineVerifiedZero = _baselineVerifiedZero,
        StoredBaselineZeroEvidence = _baselineZeroEvidence, StoredMarkCounts = _markCounts
    };

    /// <summary>
    /// Rebuilds a session from a checkpoint through an object initializer, which can set the
    /// private setters and fields because it runs inside the class.
    /// </summary>
    internal static BenchSession RestoreSnapshot(BenchSessionSnapshot s)
    {
        ArgumentNullException.ThrowIfNull(s);
        // A snapshot without a full-length baseline or a geometry is refused before any state is
        // built.
        if (s.Baseline is null || s.Baseline.Length != Mm3dCorGrid.BinaryLength || s.Geometry is null)
            throw new InvalidDataException("会话内容不完整，未恢复任何测量结果。");
        // Reads Domain first, so a geometry it rejects throws here instead of in a later step.
        _ = s.Geometry.Domain;
        // Missing collections come back empty (last measurement, source hashes, totals, mark
        // counts), and the focus session is rebuilt from its JSON.
        return new BenchSession
        {
            Id = s.Id, Geometry = s.Geometry, Method = s.Method, BoardSerial = s.BoardSerial, BaselinePath = s.BaselinePath,
            Baseline = s.Baseline, Candidate = s.Candidate, ReferenceS = s.ReferenceS, MeasurementMarked = s.MeasurementMarked,
            CandidateMarked = s.CandidateMarked, RawMeasurements = s.RawMeasurements, PhoneEvidence = s.PhoneEvidence,
            CheckPhotoEvidence = s.CheckPhotoEvidence, MeasurementReceipt = s.MeasurementReceipt, CheckReceipt = s.CheckReceipt,
            ResultSummary = s.ResultSummary, Focus = s.Focus is null ? null : Mm3dPlanarFocusSession.FromJson(s.Focus),
            FocusPosition = s.FocusPosition, LastFocusValues = s.LastFocusValues, LastPlaneGroups = s.LastPlaneGroups,
            LastPlaneValues = s.LastPlaneValues, LastPlaneSpread = s.LastPlaneSpread, LastCornerSpread = s.LastCornerSpread,
            PlaneCenters = s.PlaneCenters, PlaneSteps = s.PlaneSteps, PlaneMask = s.PlaneMask, PlaneRecorded = s.PlaneRecorded,
            PlaneRound = s.PlaneRound, PlaneGeometric = s.PlaneGeometric, FocusGeometric = s.FocusGeometric, BowCenters = s.BowCenters,
            BowSteps = s.BowSteps, BowMask = s.BowMask, BowRecorded = s.BowRecorded, LastBowValues = s.LastBowValues, BowRound = s.BowRound,
            BowApplied = s.BowApplied, BowSingleGroup = s.BowSingleGroup, BowSingleBend = s.BowSingleBend, FocusCheck = s.FocusCheck,
            LastFocusCheckValues = s.LastFocusCheckValues, LastFocusCheckGroups = s.LastFocusCheckGroups,
            _lastFocusCheckStamp = s.StoredLastFocusCheckStamp, BowGeometric = s.BowGeometric, _lastBowStamp = s.StoredLastBowStamp,
            _lastMeasured = s.StoredLastMeasured ?? Array.Empty<double>(), _lastMeasuredUnit = s.StoredLastMeasuredUnit,
            RangeProvidedMeasurement = s.RangeProvidedMeasurement, KEstimated = s.KEstimated, RangeConfirmed = s.RangeConfirmed,
            ScaleMarked = s.ScaleMarked, RangeMarked = s.RangeMarked, EstimatedFullScaleMm = s.EstimatedFullScaleMm,
            RuleFactor = s.RuleFactor, Shear = s.Shear, Diagonal1Mm = s.Diagonal1Mm, Diagonal2Mm = s.Diagonal2Mm,
            _rangeFullX = s.StoredRangeFullX, _rangeFullY = s.StoredRangeFullY, _rangeFrameStamp = s.StoredRangeFrameStamp,
            RangeMeasuredWithRule = s.RangeMeasuredWithRule, RuleReadingSmallCrossMm = s.RuleReadingSmallCrossMm, RawScale = s.RawScale,
            RawScaleFactor = s.RawScaleFactor, DimensionCheck = s.DimensionCheck, FieldCheck = s.FieldCheck,
            DimensionRefinements = s.DimensionRefinements, Revision = s.Revision, SyntheticTestData = s.SyntheticTestData,
            StepTesting = s.StepTesting, PrerequisitesFaked = s.PrerequisitesFaked, SavedWithoutValidation = s.SavedWithoutValidation,
            _sourceHashes = s.StoredSourceHashes ?? new(), _stf = s.StoredStf, _cfg = s.StoredCfg, _xyResult = s.StoredXyResult,
            _xyNoBow = s.StoredXyNoBow, AxisTicks = s.AxisTicks, _rho = s.StoredRho ?? Array.Empty<double[]>(),
            _totalsAtMeasurement = s.StoredTotalsAtMeasurement ?? Array.Empty<double>(), FocusAsym = s.FocusAsym,
            _focusKnots = s.StoredFocusKnots, _measurementStamp = s.StoredMeasurementStamp, _scaleStamp = s.StoredScaleStamp,
            _rangeStamp = s.StoredRangeStamp, _lastFocusStamp = s.StoredLastFocusStamp, _lastPlaneStamp = s.StoredLastPlaneStamp,
            _acceptedFocusStamp = s.StoredAcceptedFocusStamp, _xyStamp = s.StoredXyStamp, _planeApplied = s.StoredPlaneApplied,
            _baselineVerifiedZero = s.StoredBaselineVerifiedZero, _baselineZeroEvidence = s.StoredBaselineZeroEvidence,
            _markCounts = s.StoredMarkCounts ?? new()
        };
    }
}
