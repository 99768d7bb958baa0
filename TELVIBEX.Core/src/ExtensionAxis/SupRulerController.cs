/*
 * Runs a ruler marking job on an extension axis: it marks ticks for linear, disk or ring rulers,
 * moves the axis between marks and can repeat whole pieces. The mode depends on what was set up.
 * Track segments from SetMarkSegments take priority, then a prebuilt shape, then tick groups that
 * PrepareTickLists turns into edge compounds. The protected overrides answer the base controller's
 * questions about what to mark, whether to continue, how far to move and when a piece is finished,
 * and they share the index, segment and piece counters that StartMarkAsync and Cleanup reset. In
 * track mode on a rotary axis, several segments can go out as one batch through
 * RealMarkSegmentBatchAsync, and the batch's axis motion is committed to the position only
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TELVIBEX.Core.Laser;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.ExtensionAxis;

/// <summary>
/// Ruler 超长幅拼图控制器。
/// 按Ruler信息打标刻度，支持连续打标，支持直线/圆盘/圆弧三种型式。
/// </summary>
public class SupRulerController : ExtensionAxisMarkController
{
    /// <summary>
    /// Built once and shared by every instance; it is an empty compound with no edges.
    /// </summary>
    private static readonly TopoDS_Shape _trackModeGuard = CreateTrackModeGuard();

    private RulerType _rulerType;
    /// <summary>
    /// In tick mode this is the step applied per mark, passed straight to RotateInMarkLoopAsync as
    /// a degree delta.
    /// </summary>
    private double _moveDistance = 5.0;
    private bool _reverseDirection;
    private bool _continuousMark;
    /// <summary>
    /// Zero or negative means no limit on pieces in continuous mode.
    /// </summary>
    private int _totalCount;
    /// <summary>
    /// Counts completed pieces: whole passes over all segments in track mode, or over all ticks in
    /// tick mode.
    /// </summary>
    private int _piecesDone;
    /// <summary>
    /// Tick mode: ticks already marked in the current piece, incremented at the start of
    /// ExecuteSingleMarkAsync.
    /// </summary>
    private int _currentIndex;
    /// <summary>
    /// Sum of Count over all tick groups, kept in step by AddTickGroup, ClearTickGroups and
    /// SetTickGroups.
    /// </summary>
    private int _targetCount;
    /// <summary>
    /// Axis position captured in StartMarkAsync; both return-to-start moves aim for it.
    /// </summary>
    private double _startPosition;
    private TopoDS_Shape? _prebuiltMarkShape;
    private readonly List<RulerTickGroup> _rulerTickGroups = new();
    private readonly List<TopoDS_Shape> _markShapes = new();
    private readonly List<(IReadOnlyList<LaserTrack> Tracks, double CenterPos)> _markSegments = new();
    /// <summary>
    /// Index into _markSegments of the segment being marked; it wraps to zero when a piece
    /// completes.
    /// </summary>
    private int _currentSegment;
    private IReadOnlyList<LaserTrack>? _currentSegmentTracks;
    /// <summary>
    /// Set when axis moves were already committed while a batch was running, so that
    /// CommitSingleSessionRotaryBatch does not apply them a second time.
    /// </summary>
    private bool _singleSessionMovesCommitted;

    private static TopoDS_Shape CreateTrackModeGuard()
    {
        var builder = new BRep_Builder();
        var compound = new TopoDS_Compound();
        builder.MakeCompound(compound);
        return compound;
    }

    /// <summary>
    /// Used only for the batch log; null lists, tracks or point lists count as zero, so tracks with
    /// 3 points and with null points give 3.
    /// </summary>
    private static int CountTrackPoints(IReadOnlyList<LaserTrack>? tracks)
    {
        if (tracks == null)
        {
            return 0;
        }

        var count = 0;
        foreach (var track in tracks)
        {
            count += track?.Points?.Count ?? 0;
        }

        return count;
    }

    /// <summary>
    /// Ruler型式。
    /// </summary>
    public RulerType RulerType
    {
        get => _rulerType;
        set
        {
            if (_rulerType != value)
            {
                _rulerType = value;
                RaisePropertyChanged(nameof(RulerType));
            }
        }
    }

    /// <summary>
    /// 每个Ruler的移动距离。
    /// </summary>
    public double MoveDistance
    {
        get => _moveDistance;
        set
        {
            // The 1e-9 tolerance keeps tiny floating-point differences from raising change
            // notifications.
            if (Math.Abs(_moveDistance - value) > 1e-9)
            {
                _moveDistance = value;
                RaisePropertyChanged(nameof(MoveDistance));
            }
        }
    }

    /// <summary>
    /// 是否反向移动。
    /// </summary>
    public bool ReverseDirection
    {
        get => _reverseDirection;
        set
        {
            if (_reverseDirection != value)
            {
                _reverseDirection = value;
                RaisePropertyChanged(nameof(ReverseDirection));
            }
        }
    }

    /// <summary>
    /// 是否连续打标。
    /// </summary>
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

    /// <summary>
    /// 总根数（连续打标时使用）。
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

    /// <summary>
    /// Ruler刻度组列表。
    /// </summary>
    public IReadOnlyList<RulerTickGroup> TickGroups => _rulerTickGroups;

    /// <summary>
    /// Per-segment projected track marking callback.
    /// </summary>
    public Func<IReadOnlyList<LaserTrack>, CancellationToken, Task<bool>>? RealMarkTracksAsync { get; set; }

    /// <summary>
    /// Single-session prepared-track batch path for rotary layers.
    /// </summary>
    public Func<IReadOnlyList<SupRulerSegmentBatchItem>, CancellationToken, Task<bool>>? RealMarkSegmentBatchAsync { get; set; }

    public SupRulerController(ExtensionAxisConfig config, IMotionCard motionCard)
        : base(config, motionCard)
    {
    }

    /// <summary>
    /// 添加刻度组。
    /// </summary>
    public void AddTickGroup(RulerTickGroup group)
    {
        _rulerTickGroups.Add(group);
        // The target grows by the group's Count, so adding the same group twice counts its ticks
        // twice.
        _targetCount += group.Count;
    }

    /// <summary>
    /// 清除刻度组。
    /// </summary>
    public void ClearTickGroups()
    {
        _rulerTickGroups.Clear();
        _targetCount = 0;
    }

    /// <summary>
    /// 设置刻度组（替换现有）。
    /// </summary>
    public void SetTickGroups(IEnumerable<RulerTickGroup> groups)
    {
        // Clearing and then going through AddTickGroup keeps _targetCount equal to the sum of the
        // new groups.
        _rulerTickGroups.Clear();
        _targetCount = 0;
        foreach (var group in groups)
        {
            AddTickGroup(group);
        }
    }

    /// <summary>
    /// 设置预构建的刻度形状（用于从DXF实体直接构建复杂形状）。
    /// </summary>
    public void SetPrebuiltMarkShape(TopoDS_Shape shape)
    {
        // Once set, this shape takes precedence over tick groups in PrepareTickLists,
        // ShouldContinue and the move logic.
        _prebuiltMarkShape = shape;
    }

    /// <summary>
    /// Set track-based mark segments.  Segments without tracks are skipped.
    /// </summary>
    public void SetMarkSegments(IEnumerable<(IReadOnlyList<LaserTrack> Tracks, double CenterPos)> segments)
    {
        // Replacing the list does not reset _currentSegment; StartMarkAsync does that. A null or
        // all-empty input leaves the list empty, which switches off track mode.
        _markSegments.Clear();
        if (segments != null)
        {
            foreach (var seg in segments)
            {
                if (seg.Tracks != null && seg.Tracks.Count > 0)
                {
                    _markSegments.Add(seg);
                }
            }
        }
    }


    protected override void BeforeMark()
    {
        if (_markSegments.Count > 0)
        {
            // Track mode: pick the tracks of the current segment; the guard
            // shape only signals that there is something to mark.
            lock (_markLock)
            {
                // An out-of-range index gives null tracks, so _clonedShape is also null and this
                // step has nothing to mark.
                _currentSegmentTracks = _currentSegment >= 0 && _currentSegment < _markSegments.Count
                    ? _markSegments[_currentSegment].Tracks
                    : null;
                _clonedShape = _currentSegmentTracks != null && _currentSegmentTracks.Count > 0
                    ? _trackModeGuard
                    : null;
            }
            return;
        }
        // Without segments, the base class prepares the shape for this step.
        base.BeforeMark();
    }

    protected override TopoDS_Shape? GetShapeToMark()
    {
        return base.GetShapeToMark();
    }


    /// <summary>
    /// 计算变换矩阵。
    /// </summary>
    protected override void CalculateTransformMatrix()
    {
        // Linear moves along X by the current position. Disk and Ring both rotate about Z, using
        // the configured work diameter. Any other enum value leaves the previous matrix in place.
        switch (_rulerType)
        {
            case RulerType.Linear:
                _transformMatrix = ExtensionAxisTransformMatrix.CreateTranslation(
                    (float)CurrentPosition, 0f);
                break;

            case RulerType.Disk:
                _transformMatrix = ExtensionAxisTransformMatrix.CreateRotation(
                    (float)CurrentPosition,
                    (float)_config.WorkDiameter,
                    RotaryAxisOrientation.Z);
                break;

            case RulerType.Ring:
                // 圆弧型式：与圆盘相同的旋转变换
                _transformMatrix = ExtensionAxisTransformMatrix.CreateRotation(
                    (float)CurrentPosition,
                    (float)_config.WorkDiameter,
                    RotaryAxisOrientation.Z);
                break;
        }
    }

    /// <summary>
    /// 判断是否继续执行。
    /// </summary>
    protected override bool ShouldContinue()
    {
        // Example: with 3 segments and index 2 there are no more segments; in continuous mode with
        // TotalCount 2 and no pieces done, 0+1<2 holds, so another piece starts. With TotalCount 0
        // the run does not stop on its own.
        if (_markSegments.Count > 0)
        {
            // Track mode: continue if more segments OR continuous mode
            return _currentSegment + 1 < _markSegments.Count ||
                   (_continuousMark && (_totalCount <= 0 || _piecesDone + 1 < _totalCount));
        }

        if (_prebuiltMarkShape != null)
        {
            // 单次预构建形状打标，检查是否连续
            if (!_continuousMark)
            {
                return false;
            }

            // 连续打标：检查是否达到目标数量
            return _totalCount <= 0 || TotalMarkCount < _totalCount;
        }

        // 检查当前索引是否超过目标数量
        if (_currentIndex < _targetCount)
        {
            return true;
        }

        // 连续打标模式下继续
        if (!_continuousMark)
        {
            return false;
        }

        // 检查是否达到目标根数
        return _totalCount <= 0 || (_piecesDone + 1) < _totalCount;
    }

    /// <summary>
    /// True when track segments or a prebuilt shape are set, as opposed to plain tick groups.
    /// </summary>
    internal bool HasPreparedProductionOutput =>
        _markSegments.Count > 0 || _prebuiltMarkShape != null;

    /// <summary>
    /// True on the submission that completes a piece, using the same rule as the total mark count.
    /// </summary>
    internal bool IsFinalProductionSubmission => ShouldIncrementTotalMarkCount();

    protected override bool ShouldIncrementTotalMarkCount()
    {
        if (_markSegments.Count > 0)
        {
            // Only the last segment of a pass completes a piece.
            return _currentSegment + 1 >= _markSegments.Count;
        }

        if (_prebuiltMarkShape != null)
        {
            // Each prebuilt-shape mark is a complete piece.
            return true;
        }

        // Requiring a non-zero target means an empty tick list never counts as a finished piece.
        return _targetCount > 0 && _currentIndex >= _targetCount;
    }

    /// <summary>
    /// 移动到下一个位置。
    /// </summary>
    protected override void MoveAxisToNextPosition()
    {
        // The task is discarded: it gets no cancellation token, and nothing here waits for it or
        // observes its exceptions.
        _ = MoveAxisToNextPositionAsync();
    }

    /// <summary>
    /// Ruler 移轴使用相对增量。
    ///
    /// Ruler 的“到下一位置”使用相对增量，由 RotateInMarkLoopAsync 执行移动；
    /// 增量为零时跳过。
    /// </summary>
    protected override async Task MoveAxisToNextPositionAsync(CancellationToken ct = default)
    {
        if (_markSegments.Count > 0)
        {
            if (_currentSegment < 0 || _currentSegment >= _markSegments.Count)
            {
                return;
            }

            // After the last segment the axis goes back to the start instead of on to a next
            // segment.
            if (_currentSegment + 1 >= _markSegments.Count)
            {
                // All segments are done.  Return to the start so the next
                // execution run begins at the same position.
                var returnDtheta = _startPosition - CurrentPosition;
                // Wraps the return move into the range from -180 to 180 so the rotary axis takes
                // the short way: start 10 and current 350 give -340, which becomes +20.
                if (_config.IsRotaryAxis)
                {
                    while (returnDtheta > 180.0) returnDtheta -= 360.0;
                    while (returnDtheta < -180.0) returnDtheta += 360.0;
                }

                if (Math.Abs(returnDtheta) < 1e-9)
                {
                    return;
                }

                await RotateInMarkLoopAsync(returnDtheta, ct);
                return;
            }

            // The step is the difference between the next and current segment centers, for example
            // centers 0 and 12.5 give 12.5, or -12.5 when reversed.
            var dArc = _markSegments[_currentSegment + 1].CenterPos
                     - _markSegments[_currentSegment].CenterPos;
            if (_reverseDirection)
            {
                dArc = -dArc;
            }

            if (Math.Abs(dArc) < 1e-9)
            {
                return;
            }

            // For Linear and Ring on a rotary axis, the center delta is an arc length and is
            // converted to degrees. In other cases the delta is used as it is.
            var dtheta = SegmentCenterDeltaIsArcLength() && _config.IsRotaryAxis
                ? _pulseCalculator.ArcLengthToDegrees(dArc)
                : dArc;
            await RotateInMarkLoopAsync(dtheta, ct);
            return;
        }

        // A prebuilt shape is marked in place, so there is no move between marks.
        if (_prebuiltMarkShape != null)
        {
            return;
        }

        // Tick mode moves a fixed step each time, with its sign flipped when the direction is
        // reversed.
        var deltaDegrees = _reverseDirection ? -_moveDistance : _moveDistance;
        await RotateInMarkLoopAsync(deltaDegrees, ct);
    }

    protected override void ScheduleNextMark()
    {
        if (_markSegments.Count > 0)
        {
            // Advances to the next segment, or wraps to segment 0 and counts a finished piece.
            // After a wrap the reported progress is 0 of N.
            if (_currentSegment + 1 < _markSegments.Count)
            {
                _currentSegment++;
            }
            else
            {
                _piecesDone++;
                _currentSegment = 0;
            }
            ReportProgress(_currentSegment, _markSegments.Count);
            return;
        }

        // ExecuteSingleMarkAsync has already advanced the index past the tick just marked. The
        // _targetCount > 0 check keeps an empty tick list from counting a piece on every step.
        if (_continuousMark && _currentIndex >= _targetCount && _targetCount > 0)
        {
            _piecesDone++;
            _currentIndex = 0;
        }
        ReportProgress(_currentIndex, _targetCount);
    }

    /// <summary>
    /// 准备刻度数据。
    /// </summary>
    protected override void PrepareTickLists()
    {
        // Rebuilds all per-run lists from scratch so that a rerun does not accumulate shapes or
        // entities.
        _tickGroups.Clear();
        _tickEntities.Clear();
        _markShapes.Clear();

        // A prebuilt shape is the only mark shape, and no tick entities are created for it.
        if (_prebuiltMarkShape != null)
        {
            _markShapes.Add(_prebuiltMarkShape);
            return;
        }

        foreach (var group in _rulerTickGroups)
        {
            _tickGroups.Add(group);

            // One entity per tick but one compound per group. Groups whose compound came back null
            // are skipped, so _markShapes can be shorter than the group list.
            for (var i = 0; i < group.Count; i++)
            {
                var tickEntity = CreateTickEntity(group, i);
                _tickEntities.Add(tickEntity);
            }

            var markShape = GenMarkShapes(group);
            if (markShape != null)
            {
                _markShapes.Add(markShape);
            }
        }
    }

    /// <summary>
    /// 更新总移动距离。
    /// </summary>
    protected override void UpdateTotalDistance()
    {
        // Track mode adds nothing here, so a segment move is not counted here as a _moveDistance
        // step.
        if (_markSegments.Count > 0)
        {
            return;
        }
        // Adds the absolute step, so reversed moves also increase the distance.
        TotalDistance += Math.Abs(_moveDistance);
    }

    /// <summary>
    /// 清理数据。
    /// </summary>
    protected override void Cleanup()
    {
        // Resets the run counters but keeps the tick groups, segments, prebuilt shape and
        // _startPosition, so the same job can be started again.
        base.Cleanup();
        _currentIndex = 0;
        _currentSegment = 0;
        _piecesDone = 0;
        _currentSegmentTracks = null;
        _markShapes.Clear();
    }

    protected override async Task AfterMarkingCompletedAsync(CancellationToken ct = default)
    {
        // Takes the shortest rotary path back to the recorded start. If the axis is already there,
        // for example after the final segment returned it, the 1e-9 check skips the move.
        if (_config.ReturnToStartAfterMark)
        {
            var delta = _startPosition - CurrentPosition;
            if (_config.IsRotaryAxis)
            {
                while (delta > 180.0) delta -= 360.0;
                while (delta < -180.0) delta += 360.0;
            }
            if (Math.Abs(delta) > 1e-9)
            {
                await MoveAxisRelativeAsync(delta, ct);
            }
        }
    }

    /// <summary>
    /// 生成单个刻度组的标刻形状（XCurve轨迹）。
    /// </summary>
    private TopoDS_Shape? GenMarkShapes(RulerTickGroup group)
    {
        // A group with zero or negative Count produces no shape.
        if (group.Count <= 0)
        {
            return null;
        }

        try
        {
            var builder = new BRep_Builder();
            var compound = new TopoDS_Compound();
            builder.MakeCompound(compound);

            switch (_rulerType)
            {
                case RulerType.Linear:
                    GenLinearTickShapes(builder, compound, group);
                    break;

                case RulerType.Disk:
                    GenDiskTickShapes(builder, compound, group);
                    break;

                case RulerType.Ring:
                    GenRingTickShapes(builder, compound, group);
                    break;
            }

            // Any exception while building yields null, and PrepareTickLists then leaves this
            // group out.
            return compound;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private void GenLinearTickShapes(BRep_Builder builder, TopoDS_Compound compound, RulerTickGroup group)
    {
        for (var i = 0; i < group.Count; i++)
        {
            // Ticks sit at StartOffset plus i times StepValue: offset 0 and step 2 give ticks at
            // 0, 2 and 4, each a 5-unit vertical edge along Y.
            var position = group.StartOffset + i * group.StepValue;
            var x = position;
            var y = 0.0;
            var length = 5.0;

            try
            {
                // An edge that fails to build is dropped silently, so the compound can hold fewer
                // edges than Count.
                var start = new Pnt(x, y, 0);
                var end = new Pnt(x, y + length, 0);
                var edge = new BRepBuilderAPI_MakeEdge(start, end).Edge();

                builder.Add(compound, edge);
            }
            catch (Exception)
            {
            }
        }
    }

    private void GenDiskTickShapes(BRep_Builder builder, TopoDS_Compound compound, RulerTickGroup group)
    {
        // Each tooth is a radial edge from the work radius 5 units outward: diameter 100 at 90
        // degrees gives an edge from (0,50) to (0,55).
        var radius = _config.WorkDiameter / 2.0;
        var toothLength = 5.0;

        for (var i = 0; i < group.Count; i++)
        {
            var positionDeg = group.StartOffset + i * group.StepValue;
            var theta = positionDeg * Math.PI / 180.0;

            var x1 = radius * Math.Cos(theta);
            var y1 = radius * Math.Sin(theta);
            var x2 = (radius + toothLength) * Math.Cos(theta);
            var y2 = (radius + toothLength) * Math.Sin(theta);

            try
            {
                var start = new Pnt(x1, y1, 0);
                var end = new Pnt(x2, y2, 0);
                var edge = new BRepBuilderAPI_MakeEdge(start, end).Edge();

                builder.Add(compound, edge);
            }
            catch (Exception)
            {
            }
        }
    }

    private void GenRingTickShapes(BRep_Builder builder, TopoDS_Compound compound, RulerTickGroup group)
    {
        for (var i = 0; i < group.Count; i++)
        {
            // Ring ticks are laid out flat: the tick angle becomes an arc length on X, with a
            // 5-unit vertical edge at that point.
            var positionDeg = group.StartOffset + i * group.StepValue;
            var arcLength = _pulseCalculator.DegreesToArcLength(positionDeg);

            try
            {
                var x1 = arcLength;
                var y1 = 0.0;
                var x2 = arcLength;
                var y2 = 5.0;

                var start = new Pnt(x1, y1, 0);
                var end = new Pnt(x2, y2, 0);
                var edge = new BRepBuilderAPI_MakeEdge(start, end).Edge();

                builder.Add(compound, edge);
            }
            catch (Exception)
            {
            }
        }
    }

    private RulerTickEntity CreateTickEntity(RulerTickGroup group, int index)
    {
        // Linear entities are 10 units long, while the Linear edges built above are 5. Disk
        // entities span from the tick angle to the next tick angle between the radius and
        // radius+5. Unknown types give the default value.
        var position = group.StartOffset + index * group.StepValue;

        return _rulerType switch
        {
            RulerType.Linear => RulerTickEntity.CreateLine(position, 0, position, 10),
            RulerType.Disk => RulerTickEntity.CreateArc(0, 0, (float)_config.WorkDiameter / 2.0f,
                (float)_config.WorkDiameter / 2.0f + 5, position, position + group.StepValue),
            RulerType.Ring => RulerTickEntity.CreateLine((float)_pulseCalculator.DegreesToArcLength(position), 0,
                (float)_pulseCalculator.DegreesToArcLength(position), 5),
            _ => default
        };
    }

    private bool CanUseSingleSessionRotaryBatch()
    {
        // The batch path needs at least two segments, a batch callback, a rotary axis and a Linear
        // or Ring ruler. Anything else is marked segment by segment.
        return _markSegments.Count > 1
            && RealMarkSegmentBatchAsync != null
            && _config.IsRotaryAxis
            && (_rulerType == RulerType.Linear || _rulerType == RulerType.Ring);
    }

    private bool SegmentCenterDeltaIsArcLength()
    {
        // Linear and Ring treat segment centers as arc lengths, and Disk treats them as degrees.
        return _rulerType == RulerType.Linear || _rulerType == RulerType.Ring;
    }

    public static bool RequiresCylindricalProjection(RulerType rulerType)
    {
        // Public static form of the same Linear-or-Ring rule, for callers that have no controller
        // instance.
        return rulerType == RulerType.Linear || rulerType == RulerType.Ring;
    }

    /// <summary>
    /// Same step rule as MoveAxisToNextPositionAsync, but the arc conversion does not check
    /// IsRotaryAxis, because batches are only built for rotary axes. The last segment or an
    /// out-of-range index gives 0.
    /// </summary>
    private double ComputeSegmentMotionDegrees(int segmentIndex)
    {
        if (segmentIndex < 0 || segmentIndex + 1 >= _markSegments.Count)
        {
            return 0.0;
        }

        var dArc = _markSegments[segmentIndex + 1].CenterPos - _markSegments[segmentIndex].CenterPos;
        var appliedArc = _reverseDirection ? -dArc : dArc;
        if (Math.Abs(appliedArc) < 1e-9)
        {
            return 0.0;
        }

        return SegmentCenterDeltaIsArcLength()
            ? _pulseCalculator.ArcLengthToDegrees(appliedArc)
            : appliedArc;
    }

    private List<SupRulerSegmentBatchItem> BuildSingleSessionRotaryBatch()
    {
        // One item per segment. The last item's move is 0, so the batch does not move back to the
        // start.
        var batch = new List<SupRulerSegmentBatchItem>(_markSegments.Count);
        for (var index = 0; index < _markSegments.Count; index++)
        {
            var segment = _markSegments[index];
            batch.Add(new SupRulerSegmentBatchItem
            {
                Tracks = segment.Tracks,
                CenterPos = segment.CenterPos,
                MoveAfterDegrees = index + 1 < _markSegments.Count
                    ? ComputeSegmentMotionDegrees(index)
                    : 0.0,
                Label = $"PowerRuler segment {index + 1}/{_markSegments.Count}"
            });
        }

        return batch;
    }

    /// <summary>
    /// Lets the batch callback state that it is committing moves itself, so the final batch commit
    /// skips the per-item degrees.
    /// </summary>
    internal void BeginSingleSessionMoveTracking()
    {
        _singleSessionMovesCommitted = true;
    }

    /// <summary>
    /// Commits one move that happened during the batch and marks the batch's moves as already
    /// committed.
    /// </summary>
    internal void CommitSingleSessionBatchMove(double movedAngle)
    {
        _singleSessionMovesCommitted = true;
        CommitSingleSessionPartialMove(movedAngle);
    }

    /// <summary>
    /// Example: moves of 10, 10 and 0 degrees not yet committed advance CurrentPosition by 20,
    /// normalized on a rotary axis, and add 20 to TotalDistance.
    /// </summary>
    private void CommitSingleSessionRotaryBatch(IReadOnlyList<SupRulerSegmentBatchItem> batch)
    {
        if (batch == null)
        {
            return;
        }

        double movedAngle = 0.0;
        double totalDistance = 0.0;

        // If the interior movements were already committed while the batch
        // was running, do not apply those degrees again here.
        IReadOnlyList<SupRulerSegmentBatchItem> itemsToApply = _singleSessionMovesCommitted
            ? Array.Empty<SupRulerSegmentBatchItem>()
            : batch;

        foreach (var item in itemsToApply)
        {
            var delta = item?.MoveAfterDegrees ?? 0.0;
            if (Math.Abs(delta) < 1e-9)
            {
                continue;
            }

            RotaryDriver?.CommitExternalRotation(delta);
            movedAngle += delta;
            totalDistance += Math.Abs(delta);
        }

        if (Math.Abs(movedAngle) > 1e-9)
        {
            CurrentPosition += movedAngle;
            if (_config.IsRotaryAxis)
            {
                CurrentPosition = NormalizeAngle(CurrentPosition);
            }
            RaisePropertyChanged(nameof(CurrentPosition));
        }

        if (totalDistance > 1e-9)
        {
            TotalDistance += totalDistance;
            RaisePropertyChanged(nameof(TotalDistance));
        }

        // Parking on the last segment makes ShouldIncrementTotalMarkCount true and sends the next
        // move back to the start. With no segments, Math.Max keeps the index at 0.
        _currentSegment = Math.Max(0, _markSegments.Count - 1);
        ReportProgress(_markSegments.Count, _markSegments.Count);
    }

    /// <summary>
    /// A move below 1e-9 is ignored. Otherwise the rotary driver, position, distance and log are
    /// all updated for the same angle.
    /// </summary>
    public void CommitSingleSessionPartialMove(double movedAngle)
    {
        if (Math.Abs(movedAngle) < 1e-9)
        {
            return;
        }

        RotaryDriver?.CommitExternalRotation(movedAngle);
        CurrentPosition += movedAngle;
        if (_config.IsRotaryAxis)
        {
            CurrentPosition = NormalizeAngle(CurrentPosition);
        }
        TotalDistance += Math.Abs(movedAngle);
        RaisePropertyChanged(nameof(CurrentPosition));
        RaisePropertyChanged(nameof(TotalDistance));
        RotaryAxisDesktopLog.Log(
            $"[SupRulerAxis] partial batch move committed: movedAngle={movedAngle:F9}, currentPosition={CurrentPosition:F9}");
    }

    protected override async Task ExecuteSingleMarkAsync(CancellationToken ct)
    {
        if (_markSegments.Count > 0)
        {
            // The batch runs only when starting at segment 0 and covers the whole pass in one
            // call.
            if (_currentSegment == 0 && CanUseSingleSessionRotaryBatch())
            {
                var batch = BuildSingleSessionRotaryBatch();
                RotaryAxisDesktopLog.Log(
                    $"[SupRuler] Per-segment rotary batch start: segments={batch.Count}, ruler={_rulerType}, " +
                    $"moveDistance={_moveDistance:F6}, diameter={_config.WorkDiameter:F6}, " +
                    $"reverse={_reverseDirection}");
                // Logs at most the first 20 items plus the last one, so long batches do not flood
                // the log.
                const int batchPreview = 20;
                for (var i = 0; i < batch.Count; i++)
                {
                    if (i >= batchPreview && i != batch.Count - 1)
                    {
                        if (i == batchPreview)
                        {
                            RotaryAxisDesktopLog.Log("[SupRuler] Batch dump truncated; showing first 20 and last segment.");
                        }

                        continue;
                    }

                    var item = batch[i];
                    RotaryAxisDesktopLog.Log(
                        $"[SupRuler] Batch[{i}] center={item.CenterPos:F6}, moveAfterDeg={item.MoveAfterDegrees:F9}, " +
                        $"tracks={item.Tracks?.Count ?? 0}, points={CountTrackPoints(item.Tracks)}");
                }

                // Cleared before the call, so only commits made during this batch set it.
                _singleSessionMovesCommitted = false;
                var markedAll = await RealMarkSegmentBatchAsync!(batch, ct);
                // A failure without cancellation throws. A cancelled run returns quietly and
                // commits no motion.
                if (!markedAll && !ct.IsCancellationRequested)
                {
                    throw new InvalidOperationException(TELVIBEX.Resources.Localization.Tr.T("MW_MarkFailed"));
                }

                // Commit the batch movements only after a complete run that
                // produced optical output.
                if (markedAll && LastOpticalSubmissionHadOutput != false)
                {
                    CommitSingleSessionRotaryBatch(batch);
                }
                return;
            }

            // Per-segment path: the tracks go to the callback when one is set, otherwise the
            // current shape goes to the motion card.
            if (_currentSegmentTracks != null && _currentSegmentTracks.Count > 0)
            {
                if (RealMarkTracksAsync != null)
                {
                    var submitted = await RealMarkTracksAsync(_currentSegmentTracks, ct);
                    if (!submitted && !ct.IsCancellationRequested)
                    {
                        throw new InvalidOperationException(TELVIBEX.Resources.Localization.Tr.T("MW_MarkFailed"));
                    }
                }
                else
                {
                    await _motionCard.MarkShapeAsync(_clonedShape!, ct);
                }
            }
            return;
        }

        // Incremented before marking, so the first tick (index 1) uses shape 0.
        _currentIndex++;

        // Prefer prebuilt mark shapes even with empty tick entities.
        if (_markShapes.Count > 0)
        {
            // The index is clamped: two groups with 3 ticks each give two shapes, and index 1 uses
            // shape 0 while indexes 2 to 6 all use shape 1.
            var markIdx = Math.Min(_currentIndex - 1, _markShapes.Count - 1);
            var swept = _markShapes[markIdx];
            if (swept != null)
            {
                await ExecuteRealMarkOrFallbackAsync(swept, ct);
                return;
            }
        }

        // Falls back to the shape the base prepared when there are no mark shapes or the selected
        // one is null.
        if (_clonedShape != null)
        {
            await ExecuteRealMarkOrFallbackAsync(_clonedShape, ct);
        }
    }

    public override async Task StartMarkAsync(CancellationToken ct = default)
    {
        // A call while busy, or with no groups, prebuilt shape or segments, returns without
        // starting a run.
        if (IsBusy)
        {
            return;
        }

        if (_rulerTickGroups.Count == 0 && _prebuiltMarkShape == null && _markSegments.Count == 0)
        {
            return;
        }

        LastError = null;
        RaisePropertyChanged(nameof(LastError));

        // Counters are reset and the start position is captured before the base run begins,
        // because both return-to-start moves aim for it.
        _currentIndex = 0;
        _currentSegment = 0;
        _piecesDone = 0;
        _startPosition = CurrentPosition;

        await base.StartMarkAsync(ct);
    }
}
