/*
 * Marks a rotary-axis divide job one X band at a time. The shape to mark is split into bands once
 * per run, each band is lasered, and the axis then turns by the arc-length gap between band
 * centers converted to degrees; after the last band it turns back to angle 0.
 * EnsureSegmentsPreparedLocked builds the band list lazily, only when _currentSegment is 0 and
 * _segments is empty. It splits at the user's divide lines, uses a pulse-quantized plan from
 * RotaryDividePlanner, or falls back to split-size splitting. StartMarkAsync, Cleanup and
 * PrepareSingleSessionSegments empty the list so the next preparation rebuilds it.
 * PrepareSingleSessionSegments also serves a batch path that returns every band with its
 * precomputed move angle, and the Commit methods then write the batch result back into the
 * counters, CurrentAngle and RotaryDriver.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TELVIBEX.Core.Laser;
using TELVIBEX.Occt;
using TELVIBEX.Resources;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Core.ExtensionAxis;

/// <summary>
/// Segmented rotary-axis divide scheduler.
///
/// The full 2D document is never bent. A text object is split along its raw
/// local X axis and exactly one band is laser-marked before the rotary axis
/// moves to the next band. After the last band the axis turns back from
/// CurrentAngle to 0.
/// </summary>
public class RotaryDivideMarkController : ExtensionAxisMarkController
{
    /// <summary>
    /// Floor for SplitSize; NormalizeSplitSize also maps NaN and infinity to this value.
    /// </summary>
    private const double MinSplitSize = 0.1;

    private int _totalCount;
    private bool _continuousMark;
    private bool _markByDivideLine;
    private int _currentPart;
    private double _currentAngle;
    /// <summary>
    /// Set only when the pulse-quantized split was chosen, and null otherwise; it is read by the
    /// analysis log and copied into the pitch fields of prepared segments.
    /// </summary>
    private PulseQuantizedSplitInfo? _pulseSplitInfo;
    /// <summary>
    /// Snapshot of one RotaryDividePlan. MarginMm is the trailing overrun, SegmentCount × PitchMm −
    /// SourceWidthMm clamped at 0. For example, a 10 mm source with a 3.01 mm pitch needs 4 bands,
    /// spans 12.04 mm and leaves 2.04 mm of margin. BoundaryOverlapMm is always built as 0 here.
    /// </summary>
    private sealed class PulseQuantizedSplitInfo
    {
        public required List<double> Bounds { get; init; }
        public required List<RotaryTextSplitter.SplitBand> Bands { get; init; }
        public required double SourceXMin { get; init; }
        public required double SourceXMax { get; init; }
        public required double SourceWidthMm { get; init; }
        public required int SegmentCount { get; init; }
        public required long PitchPulses { get; init; }
        public required double PitchMm { get; init; }
        public required double MmPerPulse { get; init; }
        public required double TotalSpanMm { get; init; }
        public required double MarginMm { get; init; }
        public required double BoundaryOverlapMm { get; init; }
        public required double EffectivePulsesPerRev { get; init; }
    }
    /// <summary>
    /// Index into _segments of the band being marked; it returns to 0 after the last band of each
    /// piece.
    /// </summary>
    private int _currentSegment;
    /// <summary>
    /// Number of full passes over all bands; ShouldContinue compares it with _totalCount.
    /// </summary>
    private int _piecesDone;
    /// <summary>
    /// Reset by StartMarkAsync and PrepareSingleSessionSegments; set once when no geometry is
    /// found.
    /// </summary>
    private bool _noGeometryWarned;

    public string AxisDirection
    {
        get => _axisDirection;
        set
        {
            if (_axisDirection != value)
            {
                _axisDirection = value;
                RaisePropertyChanged(nameof(AxisDirection));
            }
        }
    }

    public double MotionStep
    {
        get => _motionStep;
        set
        {
            if (Math.Abs(_motionStep - value) > 1e-9)
            {
                _motionStep = value;
                RaisePropertyChanged(nameof(MotionStep));
            }
        }
    }

    public double SplitSize
    {
        get => _splitSize;
        set
        {
            // Values are clamped before comparison, so 0.05 and NaN both become 0.1, and setting
            // 0.05 while the size is already 0.1 raises no change notification.
            double normalized = NormalizeSplitSize(value);
            if (Math.Abs(_splitSize - normalized) > 1e-9)
            {
                _splitSize = normalized;
                RaisePropertyChanged(nameof(SplitSize));
            }
        }
    }

    /// <summary>
    /// Number of pieces for continuous marking; ShouldContinue treats 0 or less as no limit.
    /// </summary>
    public int TotalCount
    {
        get => _totalCount;
        set
        {
            if (_totalCount != value)
            {
                _totalCount = value;
                RaisePropertyChanged(nameof(TotalCount));
            }
        }
    }

    public bool ContinuousMark
    {
        get => _continuousMark;
        set
        {
            if (_continuousMark != value)
            {
                _continuousMark = value;
                RaisePropertyChanged(nameof(ContinuousMark));
            }
        }
    }

    public bool MarkByDivideLine
    {
        get => _markByDivideLine;
        set
        {
            if (_markByDivideLine != value)
            {
                _markByDivideLine = value;
                RaisePropertyChanged(nameof(MarkByDivideLine));
            }
        }
    }

    public IReadOnlyList<double> DivideLinePositions => _divideLinePositions;

    public void SetDivideLinePositions(IEnumerable<double>? positions)
    {
        // The positions are copied into a new list, and null becomes an empty list, so
        // SplitAtPositions always receives a list.
        _divideLinePositions = positions != null ? new List<double>(positions) : new List<double>();
    }

    public int CurrentPart
    {
        get => _currentPart;
        private set
        {
            if (_currentPart != value)
            {
                _currentPart = value;
                RaisePropertyChanged(nameof(CurrentPart));
            }
        }
    }

    /// <summary>
    /// Reports 0 until segments are prepared.
    /// </summary>
    public int SegmentCount => _segments?.Count ?? 0;

    public double CurrentAngle
    {
        get => _currentAngle;
        protected set
        {
            if (Math.Abs(_currentAngle - value) > 1e-9)
            {
                _currentAngle = value;
                RaisePropertyChanged(nameof(CurrentAngle));
            }
        }
    }

    private string _axisDirection = "X";
    private double _motionStep = 1.0;
    private double _splitSize = 1.0;
    private List<double> _divideLinePositions = new();
    private List<RotaryTextSplitter.TextSegment> _segments = new();

    public RotaryDivideMarkController(ExtensionAxisConfig config, IMotionCard motionCard)
        : base(config, motionCard)
    {
    }

    /// <summary>
    /// Builds segments if needed and then picks the current band with misalignment compensation for
    /// its index. An out-of-range index leaves _clonedShape null, and ExecuteSingleMarkAsync then
    /// skips exposure.
    /// </summary>
    protected override void BeforeMark()
    {
        lock (_markLock)
        {
            EnsureSegmentsPreparedLocked();
            if (_currentSegment < 0 || _currentSegment >= _segments.Count)
            {
                _clonedShape = null;
                return;
            }

            _clonedShape = ApplyMisalignmentComp(_segments[_currentSegment].Shape, _currentSegment);
        }
    }

    protected override void CalculateTransformMatrix()
    {
        // Segment flattening is already performed by RotaryTextSplitter. Keep
        // the common transform as identity so no second transform is applied.
        _transformMatrix = default;
    }

    /// <summary>
    /// Continues while bands remain in the current piece. On the last band it continues only in
    /// continuous mode with pieces left. For example, with TotalCount 3, _piecesDone 1 gives
    /// 1+1&lt;3, which continues, and _piecesDone 2 stops.
    /// </summary>
    protected override bool ShouldContinue()
    {
        if (_segments.Count == 0)
            return false;
        if (_currentSegment + 1 < _segments.Count)
            return true;
        if (!_continuousMark)
            return false;
        return _totalCount <= 0 || _piecesDone + 1 < _totalCount;
    }

    /// <summary>
    /// Counts a finished piece only on its last band, not on every band.
    /// </summary>
    protected override bool ShouldIncrementTotalMarkCount()
        => _segments.Count > 0 && _currentSegment + 1 >= _segments.Count;

    /// <summary>
    /// The returned task is discarded; the synchronous hook does not wait for the rotation.
    /// </summary>
    protected override void MoveAxisToNextPosition()
        => _ = MoveAxisToNextPositionAsync();

    /// <summary>
    /// Between bands it rotates by the center-to-center move; after the last band it rotates by
    /// −CurrentAngle to return to 0. CurrentAngle is updated only after RotateInMarkLoopAsync
    /// completes, so a cancelled or failed rotation leaves the angle unchanged.
    /// </summary>
    protected override async Task MoveAxisToNextPositionAsync(CancellationToken ct = default)
    {
        if (_currentSegment < 0 || _currentSegment >= _segments.Count)
            return;

        double deltaDeg;
        if (_currentSegment + 1 < _segments.Count)
            deltaDeg = ComputeMoveAfterDegrees(_currentSegment);
        else
            deltaDeg = -_currentAngle;

        if (Math.Abs(deltaDeg) < 1e-9)
            return;

        await RotateInMarkLoopAsync(deltaDeg, ct);
        CurrentAngle += deltaDeg;
    }

    /// <summary>
    /// Wrapping to band 0 resets CurrentAngle to 0, which matches the return move issued after the
    /// last band. _segments stays filled, so later pieces reuse the same band list without
    /// re-splitting.
    /// </summary>
    protected override void ScheduleNextMark()
    {
        if (_currentSegment + 1 < _segments.Count)
        {
            _currentSegment++;
            return;
        }

        _piecesDone++;
        _currentSegment = 0;
        CurrentAngle = 0.0;
    }

    /// <summary>
    /// Adds the band width to the running distance, and on the last band also copies TotalMarkCount
    /// into CurrentPart.
    /// </summary>
    protected override void UpdateTotalDistance()
    {
        if (_currentSegment >= 0 && _currentSegment < _segments.Count)
        {
            TotalDistance += _segments[_currentSegment].WidthMm;
            if (_currentSegment + 1 >= _segments.Count)
                CurrentPart = TotalMarkCount;
        }
    }

    /// <summary>
    /// Emptying the list makes the next preparation rebuild segments from the current shape.
    /// </summary>
    protected override void Cleanup()
    {
        base.Cleanup();
        _currentSegment = 0;
        _segments = new List<RotaryTextSplitter.TextSegment>();
    }

    /// <summary>
    /// Optional division filter installed by the TELVIBEX UI layer. The filter
    /// receives the prepared segment list and returns the segments to mark.
    /// </summary>
    public Func<IReadOnlyList<RotaryTextSplitter.TextSegment>,
                IReadOnlyList<RotaryTextSplitter.TextSegment>>? SegmentFilter { get; set; }

    /// <summary>
    /// True only when the exact shape handed to this mark flow already contains
    /// marking geometry and therefore has no selected-tube reference subtractor.
    /// The UI owns that decision; Core applies it to both the normal and the
    /// division pulse-quantized splitter used here.
    /// </summary>
    public bool SourceContainsOnlyMarkingGeometry { get; set; }

    /// <summary>
    /// The caller must hold _markLock, as both callers here do. The guard makes splitting run only
    /// at the start of a run, not for each band. The order of choices is divide lines first, then
    /// the pulse-quantized plan, then the proportional split.
    /// </summary>
    private void EnsureSegmentsPreparedLocked()
    {
        if (_currentSegment != 0 || _segments.Count != 0)
            return;

        _pulseSplitInfo = null;
        TopoDS_Shape? flat = GetShapeToMark();
        if (flat == null || flat.IsNull())
        {
            if (!_noGeometryWarned)
            {
                _noGeometryWarned = true;
            }
            _clonedShape = null;
            return;
        }

        // SplitAtPositions is used with no pulse plan, so _pulseSplitInfo stays null in this mode.
        if (_markByDivideLine)
            _segments = RotaryTextSplitter.SplitAtPositions(flat, _divideLinePositions, SourceContainsOnlyMarkingGeometry);
        else if (TryBuildPulseQuantizedSplit(flat, out PulseQuantizedSplitInfo? pulseSplit))
        {
            _pulseSplitInfo = pulseSplit;
            _segments = RotaryTextSplitter.SplitAtBands(
                flat,
                pulseSplit!.Bands,
                SourceContainsOnlyMarkingGeometry);
        }
        else
            _segments = RotaryTextSplitter.Split(flat, _splitSize, false, 0, SourceContainsOnlyMarkingGeometry);
        // The filter can drop or reorder bands. Move angles are computed from the filtered list,
        // so the axis turns straight across the gap left by a dropped band.
        if (SegmentFilter != null)
            _segments = SegmentFilter(_segments).ToList();
        DumpSegmentAnalysis();
    }

    /// <summary>
    /// Builds the division planner's continuous, fixed-step windows while
    /// keeping TELVIBEX's existing local rebase, flatten, reference-subtract and
    /// independent clipping path. Returns false when no fixed-pitch plan
    /// applies, which leaves the proportional splitter on its original path.
    /// </summary>
    private bool TryBuildPulseQuantizedSplit(TopoDS_Shape flat, out PulseQuantizedSplitInfo? info)
    {
        info = null;
        if (flat == null || flat.IsNull())
            return false;

        // Mark divide lines mode supplies independent user lines, which do
        // not define one constant advance. Keep that established behavior.
        if (_markByDivideLine)
            return false;
        // Pulse quantization needs a rotary axis with a positive diameter and a split size at or
        // above the planner minimum; otherwise the proportional splitter is used.
        if (_config == null || !_config.IsRotaryAxis) return false;
        if (_config.WorkDiameter <= 0.000001 || _splitSize <= RotaryDividePlanner.MinimumSplitSizeMm - 1e-9)
            return false;

        // Content bounds are measured with the same marking-geometry flag that the later
        // SplitAtBands call uses.
        if (!RotaryTextSplitter.TryGetContentXBounds(
            flat,
            out double rawXMin,
            out double rawXMax,
            SourceContainsOnlyMarkingGeometry))
            return false;

        // Keep the proportional fallback when the plan yields a single
        // segment or no pulse-quantized pitch.
        if (!RotaryDividePlanner.TryCreate(
            rawXMin,
            rawXMax,
            _splitSize,
            _config,
            out RotaryDividePlan? plan) || plan!.SegmentCount <= 1 || plan.PitchPulses <= 0)
            return false;

        // Covers the whole band run, which can extend past SourceXMax because the pitch is rounded
        // to whole pulses.
        double totalXSpan = plan.SegmentCount * plan.PitchMm;
        info = new PulseQuantizedSplitInfo
        {
            Bounds = plan.Bounds.ToList(),
            Bands = plan.Bands.ToList(),
            SourceXMin = rawXMin,
            SourceXMax = rawXMax,
            SourceWidthMm = plan.SourceWidthMm,
            SegmentCount = plan.SegmentCount,
            PitchPulses = plan.PitchPulses,
            PitchMm = plan.PitchMm,
            MmPerPulse = plan.MmPerPulse,
            TotalSpanMm = totalXSpan,
            MarginMm = Math.Max(0.0, totalXSpan - plan.SourceWidthMm),
            BoundaryOverlapMm = 0.0,
            EffectivePulsesPerRev = plan.EffectivePulsesPerRevolution,
        };
        return true;
    }

    /// <summary>
    /// Lays out back-to-back bands whose window and clip are equal, in the same way as
    /// RotaryDividePlanner. For example, start 5, count 3 and pitch 2 give [5,7], [7,9] and [9,11].
    /// A non-positive count or an invalid pitch returns an empty list.
    /// </summary>
    internal static List<RotaryTextSplitter.SplitBand> BuildContiguousSplitBands(
        double start,
        int segmentCount,
        double pitchMm)
    {
        var bands = new List<RotaryTextSplitter.SplitBand>(Math.Max(0, segmentCount));
        if (segmentCount <= 0 || pitchMm <= 0 || double.IsNaN(pitchMm) || double.IsInfinity(pitchMm))
            return bands;

        for (int index = 0; index < segmentCount; index++)
        {
            double min = start + index * pitchMm;
            double max = min + pitchMm;
            bands.Add(new RotaryTextSplitter.SplitBand
            {
                WindowMin = min,
                WindowMax = max,
                ClipMin = min,
                ClipMax = max
            });
        }

        return bands;
    }

    /// <summary>
    /// Uses the same defaults as RotaryDividePlanner: 3200 pulses when unset, and ratio and scale
    /// of 1 when they are not positive. For example, 3200 × 2 × 1.0 gives 6400.
    /// </summary>
    private double EffectiveRotaryPulsesPerRevolution()
    {
        double ratio = _config.ReductionRatio > 1e-9 ? _config.ReductionRatio : 1.0;
        double scale = _config.ScaleCompensation > 1e-9 ? _config.ScaleCompensation : 1.0;
        double pulsesPerRev = _config.PulsesPerRevolution > 0 ? _config.PulsesPerRevolution : 3200;
        return pulsesPerRev * ratio * scale;
    }

    /// <summary>
    /// Converts the center gap plus backlash into degrees of arc: −(gap + backlash) / (π × D) ×
    /// 360. For example, with D = 20 mm (circumference 62.832 mm), a 5 mm gap and no backlash, the
    /// result is −28.648°. The last band and any invalid index return 0.
    /// </summary>
    private double ComputeMoveAfterDegrees(int segmentIndex)
    {
        if (segmentIndex < 0 || segmentIndex + 1 >= _segments.Count)
            return 0.0;

        double workDiameter = _config.WorkDiameter;
        if (workDiameter <= 0.000001)
            throw new InvalidOperationException(Tr.T("Ext_Error_DivideDiameter"));

        // Unrolling a cylinder is an arc-length coordinate system. X is arc
        // length (moving right decreases the clockwise CurrentAngle).
        return -(_segments[segmentIndex + 1].CenterXMm - _segments[segmentIndex].CenterXMm
                 + _config.BacklashCompensation) / (Math.PI * workDiameter) * 360.0;
    }

    /// <summary>
    /// Writes the mode, axis parameters, any pulse plan and a per-band line to the rotary log; it
    /// has no effect on marking.
    /// </summary>
    private void DumpSegmentAnalysis()
    {
        double workDiameter = _config.WorkDiameter;
        double circumference = workDiameter > 0.000001 ? Math.PI * workDiameter : 0.0;
        string splitMode = _markByDivideLine ? "divide-lines" : "split-size";
        RotaryAxisDesktopLog.Log(
            $"[RotaryDivideAnalysis] mode={splitMode}, segments={_segments.Count}, diameter={workDiameter:F6}, " +
            $"circumference={circumference:F6}, splitSize={_splitSize:F6}, " +
            $"divideLines=[{string.Join(",", _divideLinePositions.Select(v => v.ToString("F6")))}], " +
            $"backlash={_config.BacklashCompensation:F6}");
        if (_pulseSplitInfo != null)
        {
            RotaryAxisDesktopLog.Log(
                $"[RotaryDivideAnalysis] pulseSplit=on, sourceX=[{_pulseSplitInfo.SourceXMin:F6},{_pulseSplitInfo.SourceXMax:F6}], " +
                $"sourceWidth={_pulseSplitInfo.SourceWidthMm:F6}, requestedSplitSize={_splitSize:F6}, " +
                $"segmentCount={_pulseSplitInfo.SegmentCount}, pitch={_pulseSplitInfo.PitchMm:F6}mm, " +
                $"pitchPulses={_pulseSplitInfo.PitchPulses}, mmPerPulse={_pulseSplitInfo.MmPerPulse:F9}, " +
                $"totalSpan={_pulseSplitInfo.TotalSpanMm:F6}, trailingOverrun={_pulseSplitInfo.MarginMm:F6}, " +
                $"overlap={_pulseSplitInfo.BoundaryOverlapMm:F6}, " +
                $"effectivePpr={_pulseSplitInfo.EffectivePulsesPerRev:F6}");
        }
        if (_segments.Count == 0)
        {
            RotaryAxisDesktopLog.Log("[RotaryDivideAnalysis] no segments produced.");
            return;
        }

        // This diagnostic mirrors ComputeMoveAfterDegrees for the same
        // segment pairs, including the configured backlash compensation.
        for (int i = 0; i < _segments.Count; i++)
        {
            RotaryTextSplitter.TextSegment s = _segments[i];
            // The last band logs zero gap, zero advance and zero move.
            double next = i + 1 < _segments.Count ? _segments[i + 1].CenterXMm - s.CenterXMm : 0.0;
            double advance = i + 1 < _segments.Count
                ? next + _config.BacklashCompensation
                : 0.0;
            double moveAfter = i + 1 < _segments.Count && circumference > 1e-9
                ? -advance / circumference * 360.0
                : 0.0;
            RotaryAxisDesktopLog.Log(
                $"[RotaryDivideAnalysis] seg[{i + 1}/{_segments.Count}] " +
                $"window=[{s.WindowMin:F6},{s.WindowMax:F6}], clip=[{s.ClipMin:F6},{s.ClipMax:F6}], " +
                $"x=[{s.XMin:F6},{s.XMax:F6}], width={s.WidthMm:F6}, center={s.CenterXMm:F6}, " +
                $"nextCenterGapMm={next:F6}, advanceMm={advance:F6}, moveAfterDeg={moveAfter:F9}");
        }
    }

    private static double NormalizeSplitSize(double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
            return MinSplitSize;
        return Math.Max(MinSplitSize, value);
    }

    protected override async Task ExecuteSingleMarkAsync(CancellationToken ct)
    {
        // Exposure is skipped for a window without exposure; the segment
        // still advances and the axis still rotates afterwards.
        if (_clonedShape != null && _segments[_currentSegment].HasExposure)
            await ExecuteRealMarkOrFallbackAsync(_clonedShape, ct);
    }

    /// <summary>
    /// Resets the per-run state so that BeforeMark rebuilds segments from the current shape; it
    /// returns early if busy or if there is no shape.
    /// </summary>
    public override async Task StartMarkAsync(CancellationToken ct = default)
    {
        if (IsBusy)
            return;
        if (GetShapeToMark() == null)
            return;

        _currentSegment = 0;
        _piecesDone = 0;
        _segments = new List<RotaryTextSplitter.TextSegment>();
        _noGeometryWarned = false;
        CurrentAngle = 0.0;
        await base.StartMarkAsync(ct);
    }

    /// <summary>
    /// _piecesDone is cleared with the counters so that a limited continuous run restarts its piece
    /// count.
    /// </summary>
    public override void ResetCounters()
    {
        base.ResetCounters();
        CurrentPart = 0;
        _piecesDone = 0;
    }

    /// <summary>
    /// Prepares the complete divide document for one laser session. Segment
    /// splitting, local X normalization, flattening, band subtraction and
    /// independent clipping retain the existing TELVIBEX path; the returned
    /// misalignment/transform are read-only execution data.
    /// </summary>
    public IReadOnlyList<RotaryDividePreparedSegment> PrepareSingleSessionSegments(bool resetPieceCounters = false)
    {
        // Resets the run state and re-splits under the same lock that BeforeMark uses. Only
        // resetPieceCounters also zeroes the piece counters.
        lock (_markLock)
        {
            _currentSegment = 0;
            _segments = new List<RotaryTextSplitter.TextSegment>();
            _noGeometryWarned = false;
            CurrentAngle = 0.0;
            if (resetPieceCounters)
            {
                _piecesDone = 0;
                CurrentPart = 0;
                TotalMarkCount = 0;
                RaisePropertyChanged(nameof(TotalMarkCount));
            }

            EnsureSegmentsPreparedLocked();
            if (_segments.Count == 0)
                return Array.Empty<RotaryDividePreparedSegment>();

            var prepared = new List<RotaryDividePreparedSegment>(_segments.Count);
            for (int index = 0; index < _segments.Count; index++)
            {
                RotaryTextSplitter.TextSegment segment = _segments[index];
                var shape = ApplyMisalignmentComp(segment.Shape, index);
                var sourceToSegment = segment.SourceToSegment;
                // A different object back from ApplyMisalignmentComp means the band was shifted.
                // SourceToSegment is then combined with a Y translation of index ×
                // MisalignmentCompensation, so index 3 with 0.05 mm adds 0.15 mm.
                if (!ReferenceEquals(shape, segment.Shape))
                {
                    var preMisalignment = default(Trsf);
                    preMisalignment.SetTranslation(new Vec(
                        0.0,
                        index * _config.MisalignmentCompensation,
                        0.0));
                    sourceToSegment = preMisalignment.Multiplied(sourceToSegment);
                }
                prepared.Add(new RotaryDividePreparedSegment
                {
                    Shape = shape,
                    SourceToSegment = sourceToSegment,
                    FlattenStrokeZ = segment.FlattenStrokeZ,
                    HasExposure = segment.HasExposure,
                    MoveAfterDegrees = ComputeMoveAfterDegrees(index),
                    WidthMm = segment.WidthMm,
                    CenterXMm = segment.CenterXMm,
                    XMin = segment.XMin,
                    XMax = segment.XMax,
                    WindowMin = segment.WindowMin,
                    WindowMax = segment.WindowMax,
                    ClipMin = segment.ClipMin,
                    ClipMax = segment.ClipMax,
                    PitchMm = _pulseSplitInfo?.PitchMm ?? 0.0,
                    PitchPulses = _pulseSplitInfo?.PitchPulses ?? 0L,
                    BoundaryOverlapMm = _pulseSplitInfo?.BoundaryOverlapMm ?? 0.0,
                    Index = index,
                    Label = $"RotaryDivide segment {index + 1}/{_segments.Count}"
                });
            }

            return prepared;
        }
    }

    /// <summary>
    /// Records a completed batch piece and passes the final angle to RotaryDriver, so later
    /// relative moves start from that angle.
    /// </summary>
    public void CommitSingleSessionPiece(int completedPieces, double currentAngle)
    {
        CurrentPart = completedPieces;
        TotalMarkCount = completedPieces;
        RaisePropertyChanged(nameof(TotalMarkCount));
        CurrentAngle = currentAngle;
        RotaryDriver?.CommitExternalRotation(currentAngle);
    }

    /// <summary>
    /// Sets CurrentAngle absolutely, not incrementally, to the angle reached by an interrupted
    /// batch; moves below 1e-9 are ignored.
    /// </summary>
    public void CommitSingleSessionPartialMove(double movedAngle)
    {
        if (Math.Abs(movedAngle) < 1e-9)
            return;
        CurrentAngle = movedAngle;
        RotaryDriver?.CommitExternalRotation(movedAngle);
        RotaryAxisDesktopLog.Log($"[RotaryDivideMark] partial batch move committed: movedAngle={movedAngle:F9}");
    }

    /// <summary>
    /// Like MoveAxisToNextPositionAsync, but the caller supplies the delta, and the angle is
    /// updated only after the rotation finishes.
    /// </summary>
    public async Task RotatePreparedMarkAsync(double deltaDegrees, CancellationToken ct = default)
    {
        if (Math.Abs(deltaDegrees) < 1e-9)
            return;
        await RotateInMarkLoopAsync(deltaDegrees, ct);
        CurrentAngle += deltaDegrees;
    }

    /// <summary>
    /// Ignored while busy. For a rotary axis the distance is added to CurrentAngle unchanged, so it
    /// is taken in degrees.
    /// </summary>
    public override async Task MoveAxisRelativeAsync(double distance, CancellationToken ct = default)
    {
        if (IsBusy)
            return;

        await base.MoveAxisRelativeAsync(distance, ct);
        if (_config.IsRotaryAxis)
            CurrentAngle += distance;
    }
}
