/*
 * Drives a rotary axis through a series of mark positions: by a fixed angle step, by splitting the
 * circle into CircleCount parts, or by per-item relative angles. StartMarkAsync picks one of three
 * paths. Prepared workpiece blocks run when PrepareWorkpieceAsync is set; otherwise there is a
 * dedicated ByGraphic loop or the base controller's loop. The overrides below supply that base
 * loop with its stop test, move, mark and scheduling steps. _currentIndex and _roundsDone are
 * reset at each start and in Cleanup. Continuous runs repeat rounds until TotalCount or
 * cancellation, returning to the round's origin between rounds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Core.ExtensionAxis
{
    /// <summary>
    /// 旋转轴打标控制器。
    /// 绕旋转轴按等角度、等分圆或图样角度在多个位置依次打标。
    /// </summary>
    public class RotAngleMarkController : ExtensionAxisMarkController
    {
        #region 角度模式

        private RotationMarkMode _markMode = RotationMarkMode.EqualAngle;
        /// <summary>角度模式：等角度 / 按等分圆 / 按图样角度</summary>
        public RotationMarkMode MarkMode
        {
            get => _markMode;
            set
            {
                if (_markMode != value)
                {
                    _markMode = value;
                    // The three Is*Mode flags derive from _markMode, so they are raised together
                    // whenever the mode changes.
                    RaisePropertyChanged(nameof(MarkMode));
                    RaisePropertyChanged(nameof(IsEqualAngleMode));
                    RaisePropertyChanged(nameof(IsFullCircleMode));
                    RaisePropertyChanged(nameof(IsByGraphicMode));
                }
            }
        }

        public bool IsEqualAngleMode => _markMode == RotationMarkMode.EqualAngle;
        public bool IsFullCircleMode => _markMode == RotationMarkMode.FullCircle;
        public bool IsByGraphicMode => _markMode == RotationMarkMode.ByGraphic;

        private double _angleGap = 30;
        /// <summary>等角度步长（度），默认 30°</summary>
        public double AngleGap
        {
            get => _angleGap;
            set
            {
                // Negative steps are taken by magnitude, so -45 stores 45. A step below 1e-6
                // becomes 90°, which keeps position counts finite.
                double d = Math.Abs(value);
                if (d < 1e-6) d = 90;
                // Changes smaller than 1e-9 count as no change and raise no notification.
                if (Math.Abs(_angleGap - d) > 1e-9)
                {
                    _angleGap = d;
                    RaisePropertyChanged(nameof(AngleGap));
                }
            }
        }

        private int _circleCount = 12;
        /// <summary>按等分圆份数，默认 12（每份 30°）</summary>
        public int CircleCount
        {
            get => _circleCount;
            set
            {
                // Values below 1 are clamped to 1, keeping 360 / _circleCount finite when
                // stepping.
                int v = Math.Max(1, value);
                if (_circleCount != v)
                {
                    _circleCount = v;
                    RaisePropertyChanged(nameof(CircleCount));
                }
            }
        }

        /// <summary>完整圆运行的总位置数（FullCircle 用 CircleCount，其余由步长推算）。</summary>
        public int TargetCount
        {
            get
            {
                // EqualAngle and ByGraphic both get the step-derived count here. The ByGraphic
                // loops size their rounds by item count instead.
                if (_markMode != RotationMarkMode.FullCircle)
                    return CalculateFixedStepPositionCount(_angleGap);
                return _circleCount;
            }
        }

        /// <summary>
        /// 旋转一圈内的位置数：ceil(360°/步长)。
        /// </summary>
        public static int CalculateFixedStepPositionCount(double angleStepDegrees)
        {
            double step = Math.Abs(angleStepDegrees);
            // NaN, infinity and near-zero steps fall back to 90°, which gives 4 positions.
            if (step < 1e-6 || double.IsNaN(step) || double.IsInfinity(step)) step = 90;
            // The 1e-10 tolerance stops float error from adding a position: 360/30 gives exactly
            // 12, while 360/25 = 14.4 rounds up to 15.
            double exact = Math.Ceiling(360.0 / step - 1e-10);
            // The result is never below 1.
            return Math.Max(1, (int)Math.Min(int.MaxValue, exact));
        }

        /// <summary>
        /// 图样按角度模式：每个角度要打的一组图形。
        /// 返回 null 或长度 0 时整次任务不执行。
        /// </summary>
        public Func<IReadOnlyList<RotAngleMarkItem>> MarkItemProvider { get; set; }

        /// <summary>
        /// 按图样角度模式下打标单项；返回 <see langword="false"/> 表示打标失败，任务中止。
        /// </summary>
        public Func<RotAngleMarkItem, CancellationToken, Task<bool>> RealMarkItemAsync { get; set; }

        /// <summary>一次运行开始前旋转轴移动到的角度（度），0 表示不移动</summary>
        public double AxisHomeAngle { get; set; }

        #endregion

        #region 循环模式

        private bool _continuousMark;
        /// <summary>true = 连续打标，直到总圈数或手动停止</summary>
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

        private bool _returnToStartAfterMark;
        /// <summary>打完后旋转轴是否回到本次打标起始角（默认不回）</summary>
        public bool ReturnToStartAfterMark
        {
            get => _returnToStartAfterMark;
            set
            {
                if (_returnToStartAfterMark != value)
                {
                    _returnToStartAfterMark = value;
                    RaisePropertyChanged(nameof(ReturnToStartAfterMark));
                }
            }
        }

        #endregion

        #region 当前状态

        private double _currentAngle;
        /// <summary>当前角度（0-360）</summary>
        public double CurrentAngle
        {
            get => _currentAngle;
            protected set
            {
                if (_currentAngle != value)
                {
                    _currentAngle = value;
                    RaisePropertyChanged(nameof(CurrentAngle));
                }
            }
        }

        private int _currentIndex;
        /// <summary>本轮已打到的角度位次</summary>
        public int CurrentIndex => _currentIndex;

        /// <summary>
        /// Angle read from CurrentPosition when a run starts, before any move to AxisHomeAngle. The
        /// axis returns here after a fixed-step sweep, between non-ByGraphic prepared rounds, and
        /// in AfterMarkingCompletedAsync.
        /// </summary>
        private double _startAngle;

        private int _totalCount;
        /// <summary>总圈数，0 或负数表示无限循环；仅 ContinuousMark 时有效</summary>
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
        /// Rounds finished in continuous fixed-step runs (advanced in ScheduleNextMark) or by
        /// prepared blocks (CompleteRoundAsync). The ByGraphic loop keeps its own local count
        /// instead.
        /// </summary>
        private int _roundsDone;
        #endregion

        #region 构造函数

        public RotAngleMarkController(ExtensionAxisConfig config, TELVIBEX.Core.Laser.IMotionCard motionCard)
            : base(config, motionCard)
        {
        }

        #endregion

        #region 重写方法

        /// <summary>
        /// Captures the shape to mark under _markLock; ExecuteSingleMarkAsync later marks this
        /// captured _clonedShape.
        /// </summary>
        protected override void BeforeMark()
        {
            lock (_markLock)
            {
                _clonedShape = GetShapeToMark();
            }
        }

        /// <summary>
        /// The default matrix applies no transform: positions are reached by turning the axis, not
        /// by transforming the shape.
        /// </summary>
        protected override void CalculateTransformMatrix()
        {
            // 不做旋转矩阵变换。
            _transformMatrix = default;
        }

        private int EffectiveTarget => TargetCount;

        /// <summary>
        /// Continues while positions remain in the round. After the last one, it continues only in
        /// continuous mode, when TotalCount is 0 or less or more rounds are owed.
        /// </summary>
        protected override bool ShouldContinue()
        {
            int target = EffectiveTarget;
            if (_currentIndex < target)
                return true;

            if (!_continuousMark)
                return false;

            // The +1 counts the round that just reached target, which ScheduleNextMark has not yet
            // added. With TotalCount 3, rounds end at _roundsDone 0, 1 and 2, and 2+1<3 is false,
            // so three rounds run.
            return _totalCount <= 0 || _roundsDone + 1 < _totalCount;
        }

        protected override void MoveAxisToNextPosition()
        {
            MoveAxisToNextPositionAsync();
        }
        protected override async Task MoveAxisToNextPositionAsync(CancellationToken ct = default)
        {
            int target = EffectiveTarget;

            // After the last position of a round, the axis goes back to _startAngle instead of
            // stepping on.
            if (_currentIndex >= target)
            {
                // 整圈扫描结束：回到本次扫描的起点。
                double returnDelta = _startAngle - _currentAngle;
                while (returnDelta > 180) returnDelta -= 360;
                while (returnDelta < -180) returnDelta += 360;
                // The delta was folded into -180..180 for the shortest path: start 10° and current
                // 340° give -330, which becomes +30.
                await RotateInMarkLoopAsync(returnDelta, ct);
                CurrentAngle = NormalizeAngle(_startAngle);
                return;
            }

            // ByGraphic yields no move because its angles come from items. An unknown mode falls
            // back to the equal-angle step.
            double nextAngle = _markMode switch
            {
                RotationMarkMode.EqualAngle => _currentAngle + _angleGap,
                RotationMarkMode.FullCircle => _currentAngle + 360.0 / _circleCount,
                RotationMarkMode.ByGraphic => _currentAngle, // 角度由图样单项决定
                _ => _currentAngle + _angleGap
            };

            while (nextAngle >= 360) nextAngle -= 360;
            // The next angle is wrapped below 360 and the delta kept non-negative, so stepping
            // always turns forward. From 350° with a 30° step, next is 20°, and the delta -330
            // becomes +30.
            double deltaAngle = nextAngle - _currentAngle;
            if (deltaAngle < 0) deltaAngle += 360;

            await RotateInMarkLoopAsync(deltaAngle, ct);
            CurrentAngle = nextAngle;
        }

        protected override void ScheduleNextMark()
        {
            int target = EffectiveTarget;
            // In continuous mode, reaching target closes a round: _roundsDone advances and the
            // index restarts at 0, so the next ShouldContinue sees a fresh round. Progress is
            // reported either way.
            if (_continuousMark && _currentIndex >= target)
            {
                _roundsDone++;
                _currentIndex = 0;
            }

            ReportProgress(_currentIndex, target);
        }

        protected override bool ShouldIncrementTotalMarkCount()
        {
            // One total mark is counted per completed round, not per position.
            return _currentIndex >= EffectiveTarget;
        }

        protected override void Cleanup()
        {
            base.Cleanup();
            // Counters reset after the base cleanup, so the next start begins at position 0.
            _currentIndex = 0;
            _roundsDone = 0;
        }

        protected override async Task ExecuteSingleMarkAsync(CancellationToken ct)
        {
            // The index is advanced before marking, so the stop and count checks see this position
            // as done. With no captured shape, only the index moves.
            _currentIndex++;
            if (_clonedShape != null)
                await ExecuteRealMarkOrFallbackAsync(_clonedShape, ct);
        }

        #endregion

        #region 公共方法

        public override async Task StartMarkAsync(CancellationToken ct = default)
        {
            // A start while busy is ignored.
            if (IsBusy)
                return;

            // A workpiece provider takes precedence over every angle mode, ByGraphic included.
            if (PrepareWorkpieceAsync != null)
            {
                await StartPreparedWorkpiecesAsync(ct);
                return;
            }

            _currentIndex = 0;
            _roundsDone = 0;
            // The angle is synced from the axis's reported position, and that value becomes
            // _startAngle before any homing move.
            CurrentAngle = CurrentPosition;
            _startAngle = _currentAngle;

            // ByGraphic 模式：角度由每个图样项指定，走独立的按图样角度执行路径。
            if (_markMode == RotationMarkMode.ByGraphic)
            {
                await StartByGraphicAsync(ct);
                return;
            }

            // A null shape ends the call before any motion or state change.
            var shape = GetShapeToMark();
            if (shape == null)
                return;

            // 0 means no homing move. This delta is not folded to -180..180, so homing to 350°
            // from 10° turns +340°.
            if (AxisHomeAngle != 0)
            {
                // 先转到起始角度，再将该角度作为本次运行的起点。
                await RotateInMarkLoopAsync(AxisHomeAngle - _currentAngle, ct);
                CurrentAngle = AxisHomeAngle;
            }

            // The base loop then runs the fixed-step sequence through the overrides above.
            await base.StartMarkAsync(ct);
        }

        /// <summary>
        /// 以绝对角度移动旋转轴（用于定点调试）。<paramref name="angle"/> 按 0-360 取最近等价位置。
        /// </summary>
        public async Task MoveToAngleAsync(double angle, CancellationToken ct = default)
        {
            // Takes the shortest path: from 350° to 10°, the delta -340 becomes +20.
            double delta = angle - _currentAngle;
            while (delta > 180) delta -= 360;
            while (delta < -180) delta += 360;
            // Moves through MoveAxisRelativeAsync, like AfterMarkingCompletedAsync, and stores
            // angle as given without normalising it.
            await MoveAxisRelativeAsync(delta, ct);
            CurrentAngle = angle;
        }

        /// <summary>
        /// 角度模式（按图样角度）执行路径：对 MarkItemProvider 给出的每个图样项，
        /// 先按该项角度旋转，再打这一项，全部打完为一轮；
        /// 按连续打标与目标圈数决定是否再来一轮。
        /// </summary>
        private async Task StartByGraphicAsync(CancellationToken ct = default)
        {
            if (IsBusy)
                return;

            _cts?.Dispose();
            // The previous source is disposed and replaced by one linked to ct, so cancelling
            // either ct or _cts stops this loop.
            _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            var token = _cts.Token;

            try
            {
                // Drops null items and items with neither tracks nor a shape. A null provider or
                // null result gives an empty list, and the run returns without changing state.
                var items = MarkItemProvider?.Invoke()?.Where(i => i != null && ((i.Tracks?.Count ?? 0) > 0 || i.Shape != null)).ToList()
                            ?? new List<RotAngleMarkItem>();
                if (items.Count == 0)
                    return;

                bool completed = false;
                SetState(ExtensionAxisRunState.Marking);
                // Progress is sized by the filtered item count.
                ReportProgress(0, items.Count);

                // 首轮前先转到起始角度。
                if (AxisHomeAngle != 0)
                {
                    // Homing takes the shortest way: home 350° from 10° gives 340, folded to -20.
                    double homeDelta = AxisHomeAngle - _currentAngle;
                    while (homeDelta > 180) homeDelta -= 360;
                    while (homeDelta < -180) homeDelta += 360;
                    if (homeDelta != 0)
                        await RotateInMarkLoopAsync(homeDelta, token);
                    CurrentAngle = NormalizeAngle(AxisHomeAngle);
                }

                // roundStartAngle 是每一轮的起点，连续打标时每轮都先回到这里。
                double roundStartAngle = _currentAngle;
                // Local round counter; _roundsDone is not used on this path.
                int roundsDone = 0;

                while (!token.IsCancellationRequested)
                {
                    for (int i = 0; i < items.Count; i++)
                    {
                        token.ThrowIfCancellationRequested();
                        // With input triggering on, each item waits for the trigger, passing a
                        // 30000 timeout.
                        if (InputTriggerEnabled)
                            await WaitForInputTriggerAsync(token, 30000);

                        var item = items[i];
                        // Item angles are unfolded increments from the previous position, so four
                        // items of 90 turn a full circle in quarter turns. Only the stored
                        // CurrentAngle is normalised.
                        double angle = item.AngleDegrees;
                        // 图样项角度为相对上一位置的增量。
                        double deltaAngle = angle;
                        if (deltaAngle != 0)
                        {
                            await RotateInMarkLoopAsync(deltaAngle, token);
                        }
                        CurrentAngle = NormalizeAngle(_currentAngle + deltaAngle);
                        _clonedShape = item.Shape;
                        // A supplied RealMarkItemAsync marks the whole item. A false result or a
                        // cancellation after it aborts the run through the catch blocks below.
                        if (RealMarkItemAsync != null)
                        {
                            bool moduleMarked = await RealMarkItemAsync(item, token);
                            token.ThrowIfCancellationRequested();
                            if (!moduleMarked)
                                throw new InvalidOperationException(Tr.T("MW_MarkFailed"));
                        }
                        else
                        {
                            // Without that delegate, the item's shape goes through the same
                            // real-or-fallback mark as the fixed-step path.
                            await ExecuteRealMarkOrFallbackAsync(item.Shape, token);
                        }
                        _currentIndex = i + 1;
                        ReportProgress(_currentIndex, items.Count);
                    }

                    // Each full pass over the items is one round and one TotalMarkCount.
                    // Single-shot runs stop after one round; continuous runs stop after TotalCount
                    // rounds when it is positive.
                    roundsDone++;
                    TotalMarkCount++;
                    RaisePropertyChanged(nameof(TotalMarkCount));
                    if (!_continuousMark) { completed = true; break; }
                    if (_totalCount > 0 && roundsDone >= _totalCount) { completed = true; break; }

                    // 继续下一轮前，先回到本轮起始角。
                    double returnDelta = roundStartAngle - _currentAngle;
                    while (returnDelta > 180) returnDelta -= 360;
                    while (returnDelta < -180) returnDelta += 360;
                    // Between rounds the axis returns to roundStartAngle by the shortest path, so
                    // the item increments replay from the same origin.
                    if (returnDelta != 0) await RotateInMarkLoopAsync(returnDelta, token);
                    CurrentAngle = NormalizeAngle(roundStartAngle);
                    _currentIndex = 0;
                    ReportProgress(0, items.Count);
                }

                Cleanup();
                SetState(ExtensionAxisRunState.Idle);
                // Leaving the loop through cancellation leaves completed false, so only a
                // finished, uncancelled run gets the optional return move.
                if (completed && !token.IsCancellationRequested)
                    await AfterMarkingCompletedAsync(token);
            }
            catch (OperationCanceledException ex) { ObserveProductionRunFailure(ex); Cleanup(); SetState(ExtensionAxisRunState.Idle); }
            catch (Exception ex)
            {
                // Any other failure, including a false RealMarkItemAsync result, ends in Error
                // state with the message reported.
                ObserveProductionRunFailure(ex);
                Cleanup();
                SetState(ExtensionAxisRunState.Error, ex.Message);
                ReportError(ex.Message);
            }
        }

        protected override async Task AfterMarkingCompletedAsync(CancellationToken ct = default)
        {
            // Runs only when ReturnToStartAfterMark is set.
            if (!_returnToStartAfterMark)
                return;

            // Returns to the angle read at start by the shortest path; a zero delta makes no move.
            double delta = _startAngle - _currentAngle;
            while (delta > 180) delta -= 360;
            while (delta < -180) delta += 360;
            if (delta != 0)
            {
                await MoveAxisRelativeAsync(delta, ct);
                CurrentAngle = _startAngle;
            }
        }

        /// <summary>
        /// 分块工件提供者：每次返回一块待打标工件，返回 null 或空工件时结束。
        /// </summary>
        public Func<CancellationToken, Task<IRotAngleMarkWorkpiece>> PrepareWorkpieceAsync { get; set; }

        private async Task StartPreparedWorkpiecesAsync(CancellationToken ct)
        {
            _cts?.Dispose();
            // Same linked-token setup as the ByGraphic path.
            _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            var token = _cts.Token;
            _currentIndex = 0;
            _roundsDone = 0;
            CurrentAngle = CurrentPosition;
            _startAngle = _currentAngle;
            // Makes homing happen once, during the first block's first positioning call inside the
            // workpiece's MarkAsync.
            bool firstRound = true;
            // Origin that ByGraphic blocks return to between rounds; it is set after homing.
            double graphicRoundStart = _currentAngle;
            try
            {
                bool completed = false;
                SetState(ExtensionAxisRunState.Marking);
                while (!token.IsCancellationRequested)
                {
                    // The mode is re-read for each block, so a mode change between blocks applies
                    // to the next block.
                    bool byGraphic = _markMode == RotationMarkMode.ByGraphic;

                    // The block is disposed at the end of each loop iteration, including when an
                    // exception leaves it.
                    using var piece = await PrepareWorkpieceAsync(token);
                    token.ThrowIfCancellationRequested();
                    // A null block, an empty item list or a negative LastOutputItemIndex ends the
                    // run normally, but with completed false.
                    if (piece == null || piece.Items.Count == 0 || piece.LastOutputItemIndex < 0)
                        break;
                    // ByGraphic visits each item once. Other modes visit TargetCount positions and
                    // always mark item 0.
                    int positions = byGraphic ? piece.Items.Count : EffectiveTarget;
                    ReportProgress(0, positions);

                    // ByGraphic 时各项角度先累加，定位时一次性转过；其余模式逐位置前进到目标位次。
                    double pendingGraphicMove = 0;
                    // Positions already reached in this block; fixed-step moves continue from
                    // here.
                    int positionedAt = 0;
                    bool counted = false;
                    // Both the failure path and the normal path call this; TotalMarkCount and
                    // _roundsDone advance together.
                    Task CompleteRoundAsync()
                    {
                        // 每块最多计数一次。
                        if (counted) return Task.CompletedTask;
                        counted = true;
                        TotalMarkCount++;
                        RaisePropertyChanged(nameof(TotalMarkCount));
                        _roundsDone++;
                        return Task.CompletedTask;
                    }
                    // Handed to the workpiece as its positioning step, so the axis moves inside
                    // MarkAsync just before marking.
                    async Task PreparedPositionAsync(int position, CancellationToken t)
                    {
                        if (firstRound)
                        {
                            // 首块定位前先回到起始角度；ByGraphic 时按 -180°..180° 取最短路径。
                            if (AxisHomeAngle != 0)
                            {
                                double homeDelta = AxisHomeAngle - _currentAngle;
                                if (byGraphic) { while (homeDelta > 180) homeDelta -= 360; while (homeDelta < -180) homeDelta += 360; }
                                if (homeDelta != 0) await RotateInMarkLoopAsync(homeDelta, t);
                                CurrentAngle = NormalizeAngle(AxisHomeAngle);
                            }
                            graphicRoundStart = _currentAngle;
                            firstRound = false;
                        }

                        if (byGraphic)
                        {
                            // If a block's MarkAsync skips positioning for an item, that item's
                            // angle carries into the next call: 30 then 15 turn 45° at once.
                            if (pendingGraphicMove != 0) await RotateInMarkLoopAsync(pendingGraphicMove, t);
                            CurrentAngle = NormalizeAngle(_currentAngle + pendingGraphicMove);
                            pendingGraphicMove = 0;
                            return;
                        }

                        // Position 0 marks where the axis already is, and position n needs n
                        // steps. _currentIndex stays below target, so each call steps forward
                        // instead of returning to start.
                        while (positionedAt < position)
                        {
                            _currentIndex = positionedAt + 1;
                            await MoveAxisToNextPositionAsync(t);
                            positionedAt++;
                        }
                    }
                    try
                    {
                        for (int position = 0; position < positions; position++)
                        {
                            token.ThrowIfCancellationRequested();
                            if (InputTriggerEnabled)
                                await WaitForInputTriggerAsync(token, 30000);
                            int itemIndex = byGraphic ? position : 0;
                            if (byGraphic) pendingGraphicMove += piece.Items[itemIndex].AngleDegrees;
                            // True for the item at LastOutputItemIndex in ByGraphic, or for the
                            // last position in other modes.
                            bool completesWorkpiece = byGraphic
                                ? itemIndex == piece.LastOutputItemIndex
                                : position == positions - 1;
                            // The lambda captures this position; the block decides whether and
                            // when to run it before marking.
                            bool markedPosition = await piece.MarkAsync(itemIndex, completesWorkpiece, t => PreparedPositionAsync(position, t), token);
                            token.ThrowIfCancellationRequested();
                            // A false result aborts the run as a failure.
                            if (!markedPosition)
                                throw new InvalidOperationException(Tr.T("MW_MarkFailed"));
                            _currentIndex = position + 1;
                            ReportProgress(_currentIndex, positions);
                        }
                    }
                    catch
                    {
                        // 已确认完成输出的工件仍计为一轮。
                        if (piece.CompletedOutputConfirmed)
                            await CompleteRoundAsync();
                        // The exception goes on to the outer handlers after any round is counted.
                        throw;
                    }
                    // A block without confirmed output ends the run uncounted and without the
                    // completion return.
                    if (!piece.HasConfirmedOutput) break;
                    await CompleteRoundAsync();
                    // _roundsDone already includes this block here, so TotalCount 3 stops right
                    // after the third block.
                    if (!_continuousMark || (_totalCount > 0 && _roundsDone >= _totalCount)) { completed = true; break; }
                    // ByGraphic blocks return to graphicRoundStart, set after homing. Other modes
                    // return to _startAngle, read before homing.
                    double returnDelta = (byGraphic ? graphicRoundStart : _startAngle) - _currentAngle;
                    while (returnDelta > 180) returnDelta -= 360;
                    while (returnDelta < -180) returnDelta += 360;
                    if (returnDelta != 0) await RotateInMarkLoopAsync(returnDelta, token);
                    CurrentAngle = NormalizeAngle(byGraphic ? graphicRoundStart : _startAngle);
                    _currentIndex = 0;
                }
                Cleanup();
                SetState(ExtensionAxisRunState.Idle);
                // As in the ByGraphic path, only a completed, uncancelled run gets the return
                // move.
                if (completed && !token.IsCancellationRequested) await AfterMarkingCompletedAsync(token);
            }
            catch (OperationCanceledException ex) { ObserveProductionRunFailure(ex); Cleanup(); SetState(ExtensionAxisRunState.Idle); }
            catch (Exception ex) { ObserveProductionRunFailure(ex); RotaryAxisDesktopLog.Log($"[RotAngleMark] Prepared workpiece error: {ex}"); Cleanup(); var safe = OperatorErrorText.FormatKnownExecutionFailure(ex) ?? ex.Message; SetState(ExtensionAxisRunState.Error, safe); ReportError(safe); }
        }

        #endregion
    }
}
