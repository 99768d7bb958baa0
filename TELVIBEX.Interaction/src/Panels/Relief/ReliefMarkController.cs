/*
 * Runs a relief engraving job by turning triangles or a shape into machining layers, either from a
 * matching dot-cloud cache or from a lazy slicer. Layers without points are dropped, and the rest
 * go through a channel to _RunMarkingStreamCore, together with a layer-count estimate and a linked
 * cancellation token. In the streaming path a background producer fills a channel bounded to 100
 * layers while the run reads from it, so slicing stays at most that far ahead; the pre-sliced path
 * queues every layer before marking. State, plan totals and phase text are reported through
 * events, and any exception a handler throws is swallowed. Static helpers apply dot-mode jump
 * overrides, convert optical depth, count points with saturation, and dig the real fault out of
 * cancellation exception chains.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using TELVIBEX.Core.ExtensionAxis;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Relief;
using TELVIBEX.Core.ZAxis;
using TELVIBEX.Occt;

namespace TELVIBEX.Interaction.Panels.Relief
{
    /// <summary>浮雕按层扫描控制器状态。</summary>
    public enum ReliefRunState
    {
        /// <summary>
        /// Shown paths also return to Idle when counting or the first read is cancelled, when no
        /// layer has points, or when the shape snapshot is null.
        /// </summary>
        Idle,       // 待机 — 未出光
        Slicing,    // 切片
        Marking,    // 扫描激光
        Paused,     // 暂停出光
        Cancelled,  // 已取消
        Finished,   // 浮雕整体完成
        /// <summary>
        /// Set when the first channel read surfaces a producer fault; LastError then holds the base
        /// exception message.
        /// </summary>
        Error,
    }

    /// <summary>
    /// 浮雕按层扫描控制器：切片 → 逐层扫描 → 每层结束执行 Z 下降。
    /// </summary>
    public sealed partial class ReliefMarkController
    {
        private readonly ZAxisController _zAxis;        // 可为 null（离线）
        /// <summary>
        /// When set, MoveZByMm uses this instead of _zAxis.
        /// </summary>
        private readonly Func<double, CancellationToken, Task> _zMoveByMm;  // 扩展轴批准入口 Z 动作（可为 null）
        private readonly IDisposable _laserOperationLease; // 完整雕刻运行租约
        // 双源取消：外部 ct + Cancel() 显式触发
        private CancellationTokenSource _cts;
        /// <summary>
        /// Volatile so a flag written by Pause or Resume on one thread is seen by readers on
        /// another thread without a lock.
        /// </summary>
        private volatile bool _paused;
        /// <summary>切片领先层数：切片侧最多领先扫描侧的层数（有界通道容量）。</summary>
        private const int SliceAheadLayers = 100;

        /// <summary>
        /// 单点特征覆盖：仅当计划全为单点层（<see cref="TELVIBEX.Core.Laser.LaserTrack.IsDotMode"/>）
        /// 且 <paramref name="useOverride"/> 为真时，用用户填的定位跳速/跳延时/跳距延时覆盖工序组参数。
        /// </summary>
        internal static void ApplyDotJumpOverride(
            TELVIBEX.Core.Laser.TELVIBEXPenGroup group,
            List<TELVIBEX.Core.Laser.LaserTrack> tracks,
            ReliefMarkOptions opts,
            bool useOverride)
        {
            // Any null or empty input, or the override being off, leaves the group untouched.
            if (group == null || opts == null || !useOverride || tracks == null || tracks.Count == 0) return;
            // A single null track or non-dot track disables the whole override.
            if (!tracks.TrueForAll(t => t != null && t.IsDotMode)) return;
            // Each value is applied independently; NaN, infinity and non-positive speeds are
            // ignored.
            if (opts.DotJumpSpeedMmPerS is { } speed && double.IsFinite(speed) && speed > 0)
                group.JumpSpeedMmPerS = speed;
            // The range check keeps the cast within int; the value is rounded, so 12.6 becomes 13.
            if (opts.DotJumpDelayUs is { } delay
                && double.IsFinite(delay) && delay >= 0 && delay <= int.MaxValue)
                group.JumpBaseUs = (int)Math.Round(delay);
            // Unlike speed, a factor of zero is accepted.
            if (opts.DotJumpDistanceDelayUsPerMm is { } factor && double.IsFinite(factor) && factor >= 0)
                group.JumpDistanceFactor = factor;
        }

        /// <summary>介质折射率折算：光学模式的扫描缩放表测的是空气中光斑，
        /// 透明介质内折射聚焦更深（空气→折射光）。光学深度 ÷ n 才是真实机械 Z 深度。</summary>
        public static double OpticalDepthToMechanicalZ(double opticalDepthMm, double refractionIndex)
            => refractionIndex > 1.000000001 ? opticalDepthMm / refractionIndex : opticalDepthMm;

        public ReliefRunState State { get; private set; }
        public string LastError { get; private set; }
        /// <summary>
        /// Keeps the first failure recorded since the last Slicing or Marking state; later failures
        /// do not overwrite it.
        /// </summary>
        public Exception LastFailure { get; private set; }

        public event EventHandler StateChanged;
        public event Action<int, int> LayerProgress;
        public event Action<ReliefLayer> LayerMarked;
        /// <summary>计划就绪：[可加工层数, 总点数]。</summary>
        public event Action<int, long> MarkPlanReady;

        public Guid ActivePolishingObjectId { get; private set; }
        public string ActivePolishingName { get; private set; }
        public bool ActivePolishingCompleted { get; private set; }
        public int LastCompletedMainLayerNumber { get; private set; }
        internal bool PieceOutputConfirmed { get; private set; }
        internal bool IsAtStartZ { get; private set; }

        public event Action<double, bool, long> LayerWorkProgress;
        public event Action MarkingStarted;
        public event Action<string> Phase;

        private void _Phase(string s)
        {
            // Handler exceptions are swallowed so that progress text cannot abort a run.
            try { Phase?.Invoke(s); } catch { }
        }

        public bool IsPaused => _paused;

        /// <summary>
        /// Only sets the flag; no state change or event is raised.
        /// </summary>
        public void Pause() => _paused = true;

        public void Resume() => _paused = false;

        /// <summary>
        /// All dependencies are optional; with both Z sources null, MoveZByMm completes without
        /// moving anything.
        /// </summary>
        public ReliefMarkController(
            ZAxisController zAxis,
            Func<double, CancellationToken, Task> zMoveByMm = null,
            IDisposable laserOperationLease = null)
        {
            _zAxis = zAxis;
            _zMoveByMm = zMoveByMm;
            _laserOperationLease = laserOperationLease;
        }

        /// <summary>是否具备 Z 下降能力（批准扩展轴 Z 动作或 ZAxisController）。</summary>
        private bool HasZ => _zMoveByMm != null || _zAxis != null;

        /// <summary>层是否存在真正的雕刻路径（至少一条带点的轨迹）。</summary>
        internal static bool HasMachiningPoints(ReliefLayer layer) =>
            layer?.Tracks?.Exists(track => track?.Points?.Count > 0) == true;

        /// <summary>逐层切片（或读取点云缓存），只产出含雕刻路径的层。</summary>
        internal static IEnumerable<ReliefLayer> GetMachiningLayers(
            IReadOnlyList<(Pnt, Pnt, Pnt)> triangles,
            ReliefSliceOptions options,
            ReliefDotCloudComponent cloud = null,
            CancellationToken cancellationToken = default)
        {
            // Because this is an iterator, the check runs on the first MoveNext rather than at the
            // call.
            cancellationToken.ThrowIfCancellationRequested();
            // The cache is read only when the options are cacheable and the key computed from
            // these triangles and options matches; otherwise slicing runs lazily with the token.
            IEnumerable<ReliefLayer> source =
                cloud != null && ReliefDotCloudComponent.IsCacheable(options)
                && cloud.Matches(ReliefDotCloudComponent.ComputeKey(triangles, options))
                    ? cloud.ReadLayers(triangles, options)
                    : ReliefSlicer.SliceLazy(triangles, options, cancellationToken);
            foreach (ReliefLayer layer in source)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Empty layers are skipped, so the yielded layer indexes can have gaps.
                if (HasMachiningPoints(layer))
                    yield return layer;
            }
        }

        /// <summary>Z 下降：优先批准扩展轴入口，其次 ZAxisController；都没有时为空操作。</summary>
        private Task MoveZByMm(double deltaMm, CancellationToken ct)
        {
            // The approved extension-axis delegate takes precedence over _zAxis.
            if (_zMoveByMm != null)
                return _zMoveByMm(deltaMm, ct);
            return _zAxis != null ? _zAxis.MoveAxisMillimeters(deltaMm, ct) : Task.CompletedTask;
        }

        /// <summary>
        /// A null layer or null track list counts as 0, and null tracks or point lists are skipped.
        /// </summary>
        private static long CountTrackPoints(ReliefLayer layer)
        {
            if (layer?.Tracks == null)
                return 0;
            long total = 0;
            foreach (LaserTrack track in layer.Tracks)
            {
                if (track?.Points != null)
                    total = AddSaturating(total, track.Points.Count);
            }
            return total;
        }

        /// <summary>
        /// Non-positive increments are ignored. Example: current = long.MaxValue - 2 and increment
        /// = 5 fail the check, so the result is long.MaxValue.
        /// </summary>
        private static long AddSaturating(long current, long increment)
        {
            if (increment <= 0)
                return current;
            return increment <= long.MaxValue - current ? current + increment : long.MaxValue;
        }

        /// <summary>
        /// Cancels only the source of the most recent run; it does nothing before any run has
        /// created one.
        /// </summary>
        public void Cancel() => _cts?.Cancel();

        private void SetState(ReliefRunState s, string err = null, Exception failure = null)
        {
            State = s;
            LastError = err;
            // Entering an active state clears the previous failure, while LastError is always
            // overwritten, with null when none is given.
            if (s is ReliefRunState.Slicing or ReliefRunState.Marking)
                LastFailure = null;
            else if (failure != null && LastFailure == null)
                LastFailure = failure;
            // Listener exceptions are swallowed so that state changes always complete.
            try { StateChanged?.Invoke(this, EventArgs.Empty); } catch { }
        }

        public async Task RunAsync(
            IReadOnlyList<(Pnt, Pnt, Pnt)> triangles, ReliefSliceOptions sliceOptions,
            double power, double speed, double freqKHz, ReliefMarkOptions markOptions,
            CancellationToken ct = default)
        {
            // The layer estimate runs on the thread pool; the token can stop it only before it
            // starts.
            await RunLayerSourceCoreAsync(
                token => GetMachiningLayers(triangles, sliceOptions, markOptions?.DotCloud, token),
                token => Task.Run(() => ReliefSlicer.EstimateLayerCount(triangles, sliceOptions, true), token),
                power, speed, freqKHz, markOptions, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Uses a caller-supplied layer source and a fixed total in place of an estimate.
        /// </summary>
        internal Task RunLayerSourceAsync(
            Func<CancellationToken, IEnumerable<ReliefLayer>> readLayers, int totalLayers,
            double power, double speed, double freqKHz, ReliefMarkOptions options,
            CancellationToken ct)
        {
            return RunLayerSourceCoreAsync(
                readLayers, _ => Task.FromResult(totalLayers),
                power, speed, freqKHz, options, ct);
        }

        /// <summary>切片侧在后台写入有界通道，扫描侧按层读取。</summary>
        private async Task RunLayerSourceCoreAsync(
            Func<CancellationToken, IEnumerable<ReliefLayer>> readLayers,
            Func<CancellationToken, Task<int>> countLayers,
            double power, double speed, double freqKHz, ReliefMarkOptions markOptions,
            CancellationToken ct)
        {
            SetState(ReliefRunState.Slicing);
            // The previous source is replaced by one linked to ct, so both ct and Cancel() stop
            // this run.
            _cts?.Dispose();
            _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The local copy lets the finally block cancel this run's source even if another run
            // has replaced _cts by then.
            CancellationTokenSource job = _cts;
            CancellationToken token = job.Token;
            int total;
            try
            {
                // If cancelled here, the run returns to Idle before any producer starts.
                total = await countLayers(token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                SetState(ReliefRunState.Idle);
                return;
            }

            // With Wait mode, the producer blocks once 100 layers are unread, which bounds memory
            // to that many sliced layers.
            var channel = Channel.CreateBounded<ReliefLayer>(new BoundedChannelOptions(SliceAheadLayers)
            {
                FullMode = BoundedChannelFullMode.Wait,
                SingleReader = true,
                SingleWriter = true,
            });
            // The producer blocks its pool thread on each write while the channel is full.
            Task producer = Task.Run(() =>
            {
                int layerCount = 0;
                long pointCount = 0;
                try
                {
                    foreach (ReliefLayer layer in readLayers(token))
                    {
                        token.ThrowIfCancellationRequested();
                        // The filter is repeated because readLayers can be any source passed
                        // through RunLayerSourceAsync.
                        if (!HasMachiningPoints(layer))
                            continue;
                        channel.Writer.WriteAsync(layer, token).AsTask().GetAwaiter().GetResult();
                        layerCount++;
                        pointCount = AddSaturating(pointCount, CountTrackPoints(layer));
                    }
                    // Totals are raised only after the whole source has been read without
                    // cancellation, which may be after marking has begun.
                    if (!token.IsCancellationRequested)
                    {
                        try { MarkPlanReady?.Invoke(layerCount, pointCount); } catch { }
                    }
                    channel.Writer.TryComplete();
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    // On cancellation the channel completes normally, so the reader sees the end
                    // of data rather than an error.
                    channel.Writer.TryComplete();
                }
                catch (Exception ex)
                {
                    // Completing with the exception makes the reader's wait or later reads throw
                    // it.
                    channel.Writer.TryComplete(ex);
                }
            });

            try
            {
                bool hasLayer;
                try
                {
                    // Waits for the first layer before marking starts, so a producer fault or an
                    // empty source is handled here.
                    hasLayer = await channel.Reader.WaitToReadAsync(token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    SetState(ReliefRunState.Idle);
                    return;
                }
                catch (Exception ex)
                {
                    SetState(ReliefRunState.Error, ex.GetBaseException().Message, ex);
                    return;
                }
                // When the source ends without any layer, no marking is started.
                if (!hasLayer)
                {
                    SetState(ReliefRunState.Idle);
                    return;
                }
                await _RunMarkingStreamCore(channel.Reader, total, power, speed, freqKHz, markOptions, token).ConfigureAwait(false);
            }
            finally
            {
                // If marking ended early, the producer may be blocked on a full channel, and
                // cancelling unblocks it. The producer catches its own exceptions, so awaiting it
                // here does not rethrow them.
                if (!producer.IsCompleted)
                    job.Cancel();
                await producer.ConfigureAwait(false);
            }
        }

        public async Task RunAsync(
            TopoDS_Shape shape, ReliefSliceOptions sliceOptions,
            double power, double speed, double freqKHz, ReliefMarkOptions markOptions,
            CancellationToken ct = default)
        {
            // The state is set before the snapshot is taken, so listeners see Slicing during
            // capture and extraction.
            SetState(ReliefRunState.Slicing);
            ReliefGeometrySnapshot snapshot = ReliefGeometrySnapshot.Capture(shape);
            try
            {
                if (snapshot == null)
                {
                    SetState(ReliefRunState.Idle);
                    return;
                }
                IReadOnlyList<(Pnt, Pnt, Pnt)> triangles;
                try
                {
                    // Extraction runs on the thread pool; ct only prevents it from starting.
                    triangles = await Task.Run(() => snapshot.ExtractTriangles(), ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    SetState(ReliefRunState.Idle);
                    return;
                }
                // The inner run sets Slicing again and links its own cancellation source. The
                // snapshot stays alive until that run finishes.
                await RunAsync(triangles, sliceOptions, power, speed, freqKHz, markOptions, ct).ConfigureAwait(false);
            }
            finally
            {
                if (snapshot != null)
                    ((IDisposable)snapshot).Dispose();
            }
        }

        /// <summary>对已切好的层执行扫描会话。</summary>
        public async Task RunMarkingSession(
            IReadOnlyList<ReliefLayer> layers,
            double power, double speed, double freqKHz, ReliefMarkOptions opts,
            CancellationToken ct = default)
        {
            // Empty input returns to Idle without touching _cts.
            if (layers == null || layers.Count == 0)
            {
                SetState(ReliefRunState.Idle);
                return;
            }
            _cts?.Dispose();
            _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The channel is unbounded because every layer is queued before marking starts.
            var channel = Channel.CreateUnbounded<ReliefLayer>();
            int totalEstimate = 0;
            long pointCount = 0;
            int layerCount = 0;
            foreach (ReliefLayer layer in layers)
            {
                // Cancellation here throws out of the method, and the state is left unchanged.
                _cts.Token.ThrowIfCancellationRequested();
                if (!HasMachiningPoints(layer))
                    continue;
                channel.Writer.TryWrite(layer);
                layerCount++;
                // The total comes from the highest index, not the count. Layers with points at
                // indexes 0, 3 and 7 give 8, even though only 3 layers are queued.
                totalEstimate = Math.Max(totalEstimate, layer.Index + 1);
                pointCount = AddSaturating(pointCount, CountTrackPoints(layer));
            }
            channel.Writer.TryComplete();
            if (layerCount == 0)
            {
                SetState(ReliefRunState.Idle);
                return;
            }
            // Unlike the streaming path, totals are raised before marking begins.
            try { MarkPlanReady?.Invoke(layerCount, pointCount); } catch { }
            await _RunMarkingStreamCore(channel.Reader, totalEstimate, power, speed, freqKHz, opts, _cts.Token).ConfigureAwait(false);
        }

        /// <summary>在取消异常链里找出真正的（非取消）故障。</summary>
        private static Exception FindOwnedCancellationFailure(Exception error, HashSet<Exception> visited)
        {
            // The visited set stops cycles and repeats; null or an already seen exception yields
            // nothing.
            if (error == null || !visited.Add(error))
                return null;
            // Inner exceptions are searched depth-first, and the first one that yields a fault
            // wins.
            if (error is AggregateException aggregate)
            {
                foreach (Exception inner in aggregate.InnerExceptions)
                {
                    Exception found = FindOwnedCancellationFailure(inner, visited);
                    if (found != null)
                        return found;
                }
                return null;
            }
            // Any exception that is not a cancellation is itself the fault.
            if (error is not OperationCanceledException)
                return error;
            // Exceptions attached under these Data keys are searched in the listed order.
            foreach (string key in new[]
                     {
                         "CC3D.Tiling.ExecutionFailure", "CC3D.Tiling.StopFailure", "CC3D.Tiling.FinalStopFailure",
                         "CC3D.XY.StopFailure", "CC3D.XY.CleanupFailure", "CC3D.Optical.StopFailure", "CC3D.List.CleanupFailure",
                     })
            {
                if (error.Data[key] is Exception attached)
                {
                    Exception found = FindOwnedCancellationFailure(attached, visited);
                    if (found != null)
                        return found;
                }
            }
            // The inner exception is followed only when it is also a cancellation; an inner
            // exception of another type is not returned.
            return error.InnerException is OperationCanceledException innerCancel
                ? FindOwnedCancellationFailure(innerCancel, visited)
                : null;
        }

        /// <summary>
        /// Logs every exception reachable from the error, including attached Data entries and inner
        /// exceptions.
        /// </summary>
        private static void RecordCancellationEvidence(Exception error)
        {
            try
            {
                var seen = new HashSet<Exception>();
                void Record(Exception current, string source)
                {
                    // The seen set stops repeats and cycles, and a null inner exception ends
                    // recursion here.
                    if (current == null || !seen.Add(current))
                        return;
                    AxisTrafficLog.Log($"[ReliefCancellationFault] source={SafeDiagnosticToken(source)} error={current}");
                    foreach (DictionaryEntry entry in current.Data)
                    {
                        // The source path grows with each step, giving paths such as
                        // cancelledRun.key.inner.
                        if (entry.Value is Exception attached)
                            Record(attached, source + "." + entry.Key?.ToString());
                    }
                    if (current is AggregateException aggregate)
                    {
                        for (int i = 0; i < aggregate.InnerExceptions.Count; i++)
                            Record(aggregate.InnerExceptions[i], source + ".aggregate[" + i + "]");
                        // AggregateException.InnerException is the first of its InnerExceptions,
                        // so returning here avoids logging it twice.
                        return;
                    }
                    Record(current.InnerException, source + ".inner");
                }
                Record(error, "cancelledRun");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Whitespace-only or null input gives "none". Line breaks become spaces so each entry
        /// stays on one log line, and text is cut to 512 characters.
        /// </summary>
        private static string SafeDiagnosticToken(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "none";
            string text = value.Replace('\r', ' ').Replace('\n', ' ');
            return text.Length > 512 ? text.Substring(0, 512) : text;
        }
    }
}
