/*
 * Runs one CC3D executor per head in parallel under one lease and treats the heads as a single
 * job: a failing head, a failed safety check, caller cancellation or shutdown stops every head.
 * Validate checks the whole request set first. Each request then gets a barrier that holds every
 * head at its first start until all heads reach it, while a background loop polls every head's
 * safety reader every 25 ms. A shared shutdown scope records each active run so a shutdown can
 * cancel it, stop its executors and wait for its cleanup, and it refuses new runs once closed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using TELVIBEX.Common;
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Core.Laser;
using TELVIBEX.Laser.Protocol.CC3D;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window;

internal sealed class MultiHeadCc3dRunCoordinator
{
   /// <summary>
   /// Default scope for coordinators built without one, so StopAllForShutdown reaches every such
   /// run in the process.
   /// </summary>
   private static readonly MultiHeadCc3dShutdownScope GlobalShutdown = new();
   private readonly Func<INormalThreeDCc3dExecutor> _factory;
   private readonly MultiHeadCc3dShutdownScope _shutdownScope;
   internal static Task StopAllForShutdownAsync() => GlobalShutdown.StopAsync();
   /// <summary>
   /// Returns false both on the 5-second timeout and when stopping threw.
   /// </summary>
   internal static bool StopAllForShutdown()
   {
      try { return StopAllForShutdownAsync().Wait(TimeSpan.FromSeconds(5)); }
      catch (Exception) { return false; }
   }
   internal MultiHeadCc3dRunCoordinator(Func<INormalThreeDCc3dExecutor>? factory = null,
                                        MultiHeadCc3dShutdownScope? shutdownScope = null)
   { _factory = factory ?? (() => new Executor()); _shutdownScope = shutdownScope ?? GlobalShutdown; }
   internal async Task ExecuteAsync(IReadOnlyList<MultiHeadCc3dRequest> heads, IDisposable lease,
                                    CancellationToken cancellationToken,
                                    AutoTextMarkingState? autoTextState = null,
                                    Action<MarkOutputAttribution>? completedOutput = null)
   {
      Validate(heads, lease);
      // The first head's mode stands for all, because Validate rejects mixed modes.
      bool exactTracks = heads[0].Request.Mode == CC3DExecutionMode.Mark;
      MarkOutputAttribution? output = null;
      if (exactTracks)
      {
         MarkOutputAttribution[] attributions = heads
            .Select(head => head.Request.Trace.RuntimeOutputAttribution).ToArray();
         // The combined attribution exists only if every head supplied one; one missing trace
         // leaves output null.
         if (attributions.All(trace => trace is not null)) output = MarkOutputAttribution.Combine(attributions!);
         // With auto-text history, the combined attribution is mandatory, and history is prepared
         // on a worker thread before any head starts.
         if (autoTextState?.HasOutputHistory == true)
         {
            if (output is null)
               throw new InvalidOperationException("The compiled multi-head output is missing auto-text attribution.");
            await Task.Run(() => autoTextState.PrepareOutputHistory(output, cancellationToken), cancellationToken)
                      .ConfigureAwait(false);
         }
      }
      cancellationToken.ThrowIfCancellationRequested();
      using CancellationTokenSource abort =
         CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
      using CancellationTokenSource monitoring = CancellationTokenSource.CreateLinkedTokenSource(abort.Token);
      // executors[i] pairs with heads[i].
      INormalThreeDCc3dExecutor[] executors = heads.Select(_ => _factory()).ToArray();
      if (executors.Any(e => e is null)) throw new InvalidOperationException("CC3D executor is missing.");
      var ready = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
      int remaining = heads.Count; Exception? firstFailure = null;
      Task monitor = Task.CompletedTask;
      // Completes only after cleanup, so a shutdown waiting on it knows the executors are
      // disposed.
      var drained = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
      IDisposable? registration = null;
      try
      {
         // Register throws if the scope is already closed. A shutdown that took its snapshot just
         // before this run ended can still invoke the callback after abort is disposed, which is
         // why ObjectDisposedException is ignored.
         registration = _shutdownScope.Register(() => { try { abort.Cancel(); } catch (ObjectDisposedException) { } }, StopAllAsync, drained.Task);
         foreach (MultiHeadCc3dRequest head in heads)
            head.Request.BeforeFirstStartBarrierAsync = BarrierAsync;
         cancellationToken.ThrowIfCancellationRequested();
         monitor = MonitorAllAsync();
         Task[] runs = Enumerable.Range(0, heads.Count)
            .Select(async index =>
            {
               try
               {
                  abort.Token.ThrowIfCancellationRequested();
                  CC3DExecutionResult result = await executors[index]
                            .ExecuteAsync(heads[index].Request, lease, abort.Token).ConfigureAwait(false);
                  if (!result.MarkEnded || !result.ExplicitDynamicFocusZ)
                     throw new InvalidOperationException("CC3D did not confirm complete XYZ execution.");
                  HardwareRuntimeLog.Write("UI.CC3D.MultiHeadCompleted", data: new Dictionary<string, object?>
                  {
                     ["head"] = heads[index].StableBoardId,
                     ["mode"] = heads[index].Request.Mode.ToString(),
                     ["records"] = result.RecordsWritten,
                     ["markEnded"] = result.MarkEnded,
                  });
               }
               catch (OperationCanceledException) when (abort.IsCancellationRequested) { throw; }
               catch (Exception ex)
               {
                  Fail(new InvalidOperationException(heads[index].StableBoardId + ": " + ex.Message, ex));
                  throw;
               }
            })
            .ToArray();
         Task run = Task.WhenAll(runs);
         // WaitAsync returns as soon as abort fires, even if a head ignores the token. The catch
         // then stops every executor and waits for all head tasks before choosing an error.
         try { await run.WaitAsync(abort.Token).ConfigureAwait(false); }
         catch
         {
            abort.Cancel();
            await Task.WhenAll(executors.Select(StopSafely)).ConfigureAwait(false);
            try { await run.ConfigureAwait(false); } catch { }
            // Precedence: the first recorded failure, then caller cancellation, then a generic
            // interruption such as shutdown.
            if (firstFailure is not null) throw firstFailure;
            cancellationToken.ThrowIfCancellationRequested();
            throw new InvalidOperationException("The CC3D multi-head run was interrupted.");
         }
         if (firstFailure is not null) throw firstFailure;
         // Reached only when every head finished and nothing was recorded by Fail.
         if (exactTracks) completedOutput?.Invoke(output!);
      }
      finally
      {
         try
         {
            // The monitor swallows its own cancellation and errors, so awaiting it here does not
            // throw.
            monitoring.Cancel();
            await monitor.ConfigureAwait(false);
            foreach (CC3DExecutionRequest request in heads.Select(h => h.Request))
               request.BeforeFirstStartBarrierAsync = null;
            foreach (INormalThreeDCc3dExecutor executor in executors)
               (executor as IDisposable)?.Dispose();
         }
         finally
         {
            // Runs even if the cleanup above throws, so a shutdown awaiting drained cannot hang.
            registration?.Dispose();
            drained.TrySetResult();
         }
      }
      return;
      async Task BarrierAsync(CancellationToken token)
      {
         // The last head to arrive checks safety and opens the barrier for all. With 3 heads,
         // remaining goes 3→2→1→0, and the third arrival releases everyone.
         if (Interlocked.Decrement(ref remaining) == 0) { CheckAllSafety(heads); ready.TrySetResult(); }
         // Waits at most 120 seconds; otherwise WaitAsync throws TimeoutException.
         await ready.Task.WaitAsync(TimeSpan.FromSeconds(120), token).ConfigureAwait(false);
         // Safety is checked again after release, since it may have changed during the wait.
         CheckAllSafety(heads); token.ThrowIfCancellationRequested();
      }
      void Fail(Exception error)
      { Interlocked.CompareExchange(ref firstFailure, error, null); abort.Cancel(); }
      async Task MonitorAllAsync()
      {
         try
         {
            while (true)
            {
                // Loops until monitoring is cancelled; a safety failure goes to Fail and aborts
                // the run.
                monitoring.Token.ThrowIfCancellationRequested();
                CheckAllSafety(heads);
                await Task.Delay(25, monitoring.Token).ConfigureAwait(false);
            }
         }
         catch (OperationCanceledException) when (monitoring.IsCancellationRequested) { }
         catch (Exception ex) { Fail(ex); }
      }
      Task StopAllAsync() => Task.WhenAll(executors.Select(StopSafely));
   }
   /// <summary>
   /// Errors are swallowed so one failing stop cannot keep the other executors from stopping.
   /// </summary>
   private static async Task StopSafely(INormalThreeDCc3dExecutor executor)
   {
      try { await executor.StopAsync().ConfigureAwait(false); } catch { }
   }
   internal static void Validate(IReadOnlyList<MultiHeadCc3dRequest> heads, IDisposable lease)
   {
      if (heads is null || heads.Count == 0) throw new InvalidOperationException(Tr.T("MW_NoMarkableTracks"));
      HashSet<string> boards = new(StringComparer.OrdinalIgnoreCase), paths = new(StringComparer.OrdinalIgnoreCase);
      var mode = heads[0]?.Request?.Mode ?? CC3DExecutionMode.Mark;
      // Each head needs a request, a safety reader, an "SN:" board id unique ignoring case, a
      // unique device path, the shared mode, a trace, and no barrier already set.
      foreach (MultiHeadCc3dRequest h in heads)
         if (h?.Request is null || h.ReadSafetyFailure is null
             || string.IsNullOrWhiteSpace(h.StableBoardId)
             || !h.StableBoardId.StartsWith("SN:", StringComparison.OrdinalIgnoreCase)
             || !boards.Add(h.StableBoardId)
             || string.IsNullOrWhiteSpace(h.Request.DevicePath) || !paths.Add(h.Request.DevicePath)
             || h.Request.Mode != mode || h.Request.Trace is null
             || h.Request.BeforeFirstStartBarrierAsync is not null)
            throw new InvalidOperationException(AxisSettingsText.T("MultiHeadInvalidRequest"));
      // Mark runs need exact-track capability; other modes need normal 3D.
      var required = mode == CC3DExecutionMode.Mark ? LaserOperationCapability.ExactTrack
                                                              : LaserOperationCapability.NormalThreeD;
      if (!LaserOperationLaunchGate.TryAuthorizeCurrentLease(lease, required, out var capabilityCancel))
         throw new UnauthorizedAccessException("Multi-head CC3D output requires the current capability-bound lease.");
      // Fails fast if the lease's capability token is already cancelled, then checks safety once
      // before anything starts.
      capabilityCancel.ThrowIfCancellationRequested(); CheckAllSafety(heads);
   }
   private static void CheckAllSafety(IReadOnlyList<MultiHeadCc3dRequest> heads)
   {
      foreach (var h in heads)
      {
         // A null or blank result means safe. Validate has already ensured that the reader is
         // present.
         string? failure = h.ReadSafetyFailure!();
         if (!string.IsNullOrWhiteSpace(failure)) throw new NormalThreeDCc3dSafetyException(h.StableBoardId + ": " + failure);
      }
   }
   /// <summary>
   /// Adapts the hardware executor to the injectable interface; the coordinator disposes it after
   /// the run.
   /// </summary>
   private sealed class Executor : INormalThreeDCc3dExecutor, IDisposable
   {
      private readonly CC3DHardwareExecutor _executor = new();
      public Task<CC3DExecutionResult> ExecuteAsync(CC3DExecutionRequest request, IDisposable lease,
                                                     CancellationToken ct) => _executor.ExecuteAsync(request, lease, ct);
      public Task StopAsync() => _executor.StopAsync();
      public void Dispose() => _executor.Dispose();
   }
}
internal sealed class MultiHeadCc3dShutdownScope
{
   private readonly object _gate = new();
   private readonly HashSet<Registration> _runs = new();
   /// <summary>
   /// Never reset, so once StopAsync runs, every later Register call is refused.
   /// </summary>
   private bool _closed;
   internal IDisposable Register(Action cancel, Func<Task> stop, Task drained)
   {
      lock (_gate)
      {
         if (_closed) throw new OperationCanceledException("CC3D multi-head output is shutting down.");
         Registration registration = new(this, cancel, stop, drained); _runs.Add(registration); return registration;
      }
   }
   internal Task StopAsync()
   {
      Registration[] running;
      // Closing and taking the snapshot under one lock means every run is either registered before
      // the close and stopped, or refused.
      lock (_gate) { _closed = true; running = _runs.ToArray(); }
      return Task.WhenAll(running.Select(run => run.StopAsync()));
   }
   private sealed class Registration : IDisposable
   {
      private MultiHeadCc3dShutdownScope? _owner; private readonly Action _cancel; private readonly Func<Task> _stop;
      private readonly Task _drained;
      internal Registration(MultiHeadCc3dShutdownScope owner, Action cancel, Func<Task> stop, Task drained)
      { _owner = owner; _cancel = cancel; _stop = stop; _drained = drained; }
      /// <summary>
      /// Cancels, then stops, then waits for drained. The first error is rethrown with its original
      /// stack only after cleanup completes.
      /// </summary>
      internal async Task StopAsync()
      {
         Exception? failure = null;
         try { _cancel(); } catch (Exception ex) { failure = ex; }
         try { await _stop().ConfigureAwait(false); } catch (Exception ex) { failure ??= ex; }
         await _drained.ConfigureAwait(false);
         if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
      }
      /// <summary>
      /// Interlocked.Exchange lets only the first Dispose call remove the registration.
      /// </summary>
      public void Dispose() { MultiHeadCc3dShutdownScope? owner = Interlocked.Exchange(ref _owner, null); if (owner is not null) lock (owner._gate) owner._runs.Remove(this); }
   }
}
