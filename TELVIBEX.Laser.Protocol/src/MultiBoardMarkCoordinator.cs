/*
 * Starts one marking run across several laser boards at once. It first checks that the boards are
 * ready, then pairs jobs with boards: either the same track groups on every board, or per-head
 * jobs from a tile plan. Both entry points feed StartAssignmentsAsync. That method prepares boards
 * one at a time in board-number order, then dispatches all boards at the same time; the first
 * failure or cancellation stops every target through a set-once flag. Each stage writes audit
 * entries under one operation id. A failure before dispatch returns a result that marks every
 * target failed with the same message.
 */
using System.Diagnostics;
using TELVIBEX.Core.Hardware;
using TELVIBEX.Core.Laser;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Laser.Protocol;

public static class MultiBoardMarkCoordinator
{
    /// <summary>
    /// Returns the first problem found, formatted as the board's DisplayName, a full-width colon,
    /// then the message, or null when every board passes. Checks run in a fixed order: offline,
    /// busy, red light, test laser, door open, laser-ready input. A board with several problems
    /// reports only the first.
    /// </summary>
    public static string? ValidateTargets(
        IReadOnlyList<LaserBoardConnection> targets,
        bool allowRedLight = false,
        bool allowMarkLoopBusy = false)
    {
        // A null or empty list gets the no-boards message, with no board-name prefix.
        if (targets == null || targets.Count == 0) return Tr.T("MultiBoard_Error_NoBoards");
        foreach (var item in targets)
        {
            var service = item.Service;
            var prefix = item.DisplayName + "：";
            if (service.DumpOnly || !service.IsConnectedLive) return prefix + Tr.T("MultiBoard_Error_Offline");
            // IsProcessing always rejects a board, but MarkLoopBusy rejects it only when
            // allowMarkLoopBusy is false; both start methods in this class pass true.
            if (service.IsProcessing || (!allowMarkLoopBusy && service.MarkLoopBusy)) return prefix + Tr.T("MultiBoard_Error_Busy");
            if (!allowRedLight && service.IsRedLightRunning) return prefix + Tr.T("MultiBoard_Error_RedLight");
            if (service.IsTestLaserRunning) return prefix + Tr.T("MultiBoard_Error_TestLaser");
            if (service.IsDoorOpen) return prefix + Tr.T("MultiBoard_Error_DoorOpen");
            if (!service.IsLaserReadyInputOk) return prefix + Tr.T("MultiBoard_Error_NotReady");
        }
        return null;
    }

    /// <summary>
    /// Duplicates the same track groups onto every target. Each board gets its own job object, but
    /// all the jobs share the one groups list instance.
    /// </summary>
    public static async Task<MultiBoardMarkResult> StartAsync(
        IReadOnlyList<LaserBoardConnection> targets,
        List<TELVIBEXPenGroup> groups,
        double? fieldSize,
        object? sessionConfig,
        bool allowRedLight = false,
        bool runPostProcess = true,
        int ackTimeoutMs = 3000,
        CancellationToken ct = default)
    {
        var operationId = MultiBoardDispatchAuditLog.NewOperationId();
        // Board readiness is checked before the groups, so when both are bad the caller sees the
        // readiness error.
        var validationError = ValidateTargets(targets, allowRedLight, allowMarkLoopBusy: true);
        if (validationError != null)
        {
            AuditRejectedTargets(operationId, targets, "synchronized-duplicate", validationError);
            return FailedAll(targets, validationError);
        }
        if (groups == null || groups.Count == 0)
        {
            AuditRejectedTargets(operationId, targets, "synchronized-duplicate", Tr.T("MultiBoard_Error_NoTracks"));
            return FailedAll(targets, Tr.T("MultiBoard_Error_NoTracks"));
        }

        // One assignment per target, in target order.
        var assignments = targets
            .Select(board => new MultiHeadBoardMarkAssignment
            {
                Board = board,
                Job = new MultiHeadBoardJob { Groups = groups }
            })
            .ToArray();
        return await StartAssignmentsAsync(
            targets,
            assignments,
            fieldSize,
            sessionConfig,
            allowRedLight,
            runPostProcess,
            ackTimeoutMs,
            ct,
            operationId,
            "synchronized-duplicate").ConfigureAwait(false);
    }

    /// <summary>
    /// Runs a tile plan, giving each board the job of the head bound to it. The assignment
    /// structure is checked before board readiness, so a plan or board mismatch is reported even
    /// when boards are offline.
    /// </summary>
    public static async Task<MultiBoardMarkResult> StartStitchedAsync(
        IReadOnlyList<LaserBoardConnection> targets,
        MultiHeadTilePlan plan,
        object? sessionConfig,
        bool allowRedLight = false,
        bool runPostProcess = true,
        int ackTimeoutMs = 3000,
        CancellationToken ct = default)
    {
        var operationId = MultiBoardDispatchAuditLog.NewOperationId();
        var assignmentError = TryCreateStitchedAssignments(targets, plan, out var assignments);
        if (assignmentError != null)
        {
            AuditRejectedTargets(operationId, targets, "stitched", assignmentError);
            return FailedAll(targets, assignmentError);
        }

        // Rejections above are audited as "stitched" whatever the plan's mode; only accepted runs
        // use the mode label computed below.
        var validationError = ValidateTargets(targets, allowRedLight, allowMarkLoopBusy: true);
        if (validationError != null)
        {
            AuditRejectedTargets(operationId, targets, "stitched", validationError);
            return FailedAll(targets, validationError);
        }

        var dispatchMode = plan.Layout.OperationMode == MultiHeadOperationMode.SynchronizedDuplicate
            ? "synchronized-duplicate"
            : "stitched";
        return await StartAssignmentsAsync(
            targets,
            assignments!,
            fieldSize: null,
            sessionConfig,
            allowRedLight,
            runPostProcess,
            ackTimeoutMs,
            ct,
            operationId,
            dispatchMode).ConfigureAwait(false);
    }

    /// <summary>
    /// Pairs each plan job with the target whose StableId equals the job head's StableBoardId,
    /// ignoring case. Returns an error message or null; on every error path the out list stays
    /// empty.
    /// </summary>
    public static string? TryCreateStitchedAssignments(
        IReadOnlyList<LaserBoardConnection> targets,
        MultiHeadTilePlan plan,
        out IReadOnlyList<MultiHeadBoardMarkAssignment> assignments)
    {
        assignments = Array.Empty<MultiHeadBoardMarkAssignment>();
        if (plan == null || !plan.IsValid)
            return plan?.Errors?.FirstOrDefault() ?? Tr.T("MultiHead_Error_InvalidPlan");
        if (targets == null || targets.Count == 0)
            return Tr.T("MultiBoard_Error_NoBoards");

        // Case-insensitive keys mean ids such as "A1" and "a1" count as the same board and are
        // rejected as duplicates.
        var targetMap = new Dictionary<string, LaserBoardConnection>(StringComparer.OrdinalIgnoreCase);
        foreach (var target in targets)
        {
            if (target == null)
                return Tr.T("MultiHead_Error_InvalidTarget");
            if (!targetMap.TryAdd(target.StableId, target))
                return Tr.F("MultiHead_Error_DuplicateBoard", target.StableId);
        }

        // Only enabled heads count, and null heads are skipped. A plan with no Layout has no
        // active heads, so any target then fails the unexpected-board check below.
        var activeHeads = (plan.Layout?.Heads ?? new List<MultiHeadDefinition>())
            .Where(head => head?.Enabled ?? false)
            .ToArray();
        var head_ids = new HashSet<string>(activeHeads.Select(head => head.StableBoardId), StringComparer.OrdinalIgnoreCase);
        foreach (var head in activeHeads)
        {
            if (!targetMap.ContainsKey(head.StableBoardId))
                return Tr.F("MultiHead_Error_MissingBoard", head.Name, head.StableBoardId);
        }
        // Together with the loop above, this requires the targets to match exactly the set of
        // boards used by enabled heads, with no board missing and no extra board.
        foreach (var target in targets)
        {
            if (!head_ids.Contains(target.StableId))
                return Tr.F("MultiHead_Error_UnexpectedBoard", target.DisplayName);
        }

        assignments = plan.Jobs
            .Select(job => new MultiHeadBoardMarkAssignment
            {
                Board = targetMap[job.Head.StableBoardId],
                Job = job
            })
            .ToArray();
        return null;
    }

    /// <summary>
    /// Shared pipeline: audits acceptance, prepares boards one by one, then dispatches every
    /// assignment at the same time and gathers one result per target.
    /// </summary>
    private static async Task<MultiBoardMarkResult> StartAssignmentsAsync(
        IReadOnlyList<LaserBoardConnection> targets,
        IReadOnlyList<MultiHeadBoardMarkAssignment> assignments,
        double? fieldSize,
        object? sessionConfig,
        bool allowRedLight,
        bool runPostProcess,
        int ackTimeoutMs,
        CancellationToken ct,
        string operationId,
        string dispatchMode)
    {
        if (assignments == null || assignments.Count == 0)
            return FailedAll(targets, Tr.T("MultiBoard_Error_NoTracks"));
        // RunAccepted is logged for each assignment before any hardware call is made.
        foreach (var assignment in assignments)
            MultiBoardDispatchAuditLog.Write(operationId, "RunAccepted", dispatchMode, assignment.Board, assignment.Job);

        // Boards are prepared one at a time in ascending board order.
        foreach (var assignment in assignments.OrderBy(item => item.Board.Number))
        {
            // Cancellation is checked between boards. At this stage nothing has been dispatched,
            // so the run just fails without calling StopAll.
            if (ct.IsCancellationRequested)
            {
                AuditCompletionForAll(operationId, dispatchMode, assignments, false, Tr.T("MultiBoard_Error_Cancelled"));
                return FailedAll(targets, Tr.T("MultiBoard_Error_Cancelled"));
            }

            var service = assignment.Board?.Service;
            // A board whose service offers no preparation step is logged as a successful skip and
            // dispatched later without preparation.
            if (service is not ISynchronizedMarkSessionPreparer preparer)
            {
                MultiBoardDispatchAuditLog.Write(operationId, "PrepareSkipped", dispatchMode, assignment.Board, assignment.Job, success: true);
                continue;
            }

            var prepareStopwatch = Stopwatch.StartNew();
            MultiBoardDispatchAuditLog.Write(operationId, "PrepareStarted", dispatchMode, assignment.Board, assignment.Job);
            bool prepared;
            try
            {
                // Task.Run moves the blocking prepare call off the caller's thread. The token only
                // keeps the work from starting when it is already cancelled; a prepare already
                // running is not interrupted. A cancelled Task.Run throws a TaskCanceledException,
                // which the catch below handles.
                prepared = await Task.Run(
                    () => preparer.PrepareSynchronizedMarkStart(ackTimeoutMs),
                    ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                MultiBoardDispatchAuditLog.Write(
                    operationId,
                    "PrepareCompleted",
                    dispatchMode,
                    assignment.Board,
                    assignment.Job,
                    false,
                    Tr.T("MultiBoard_Error_Cancelled"),
                    prepareStopwatch.ElapsedMilliseconds);
                AuditCompletionForAll(operationId, dispatchMode, assignments, false, Tr.T("MultiBoard_Error_Cancelled"));
                return FailedAll(targets, Tr.T("MultiBoard_Error_Cancelled"));
            }
            catch
            {
                prepared = false;
            }
            MultiBoardDispatchAuditLog.Write(
                operationId,
                "PrepareCompleted",
                dispatchMode,
                assignment.Board,
                assignment.Job,
                prepared,
                prepared ? null : Tr.T("MultiBoard_Error_MarkFailed"),
                prepareStopwatch.ElapsedMilliseconds);
            // One board failing to prepare stops all targets, including boards prepared earlier,
            // and fails the whole run.
            if (!prepared)
            {
                var reason = assignment.Board.DisplayName + ": " + Tr.T("MultiBoard_Error_MarkFailed");
                AuditStopIssued(operationId, dispatchMode, assignments, reason);
                StopAll(targets);
                AuditCompletionForAll(operationId, dispatchMode, assignments, false, reason);
                return FailedAll(targets, reason);
            }
        }

        // Keyed by DevicePath, ignoring case. A concurrent dictionary is used because the dispatch
        // tasks below write to it in parallel.
        var results = new System.Collections.Concurrent.ConcurrentDictionary<string, MultiBoardMarkItemResult>(
            StringComparer.OrdinalIgnoreCase);
        // 0 until a group stop has run, then 1. Interlocked.Exchange lets only the first caller
        // audit and stop. For example, if two boards fail and cancellation fires, only one StopAll
        // and one GroupStopIssued batch happen.
        var stopIssued = 0;
        Action<string> stopGroup = reason =>
        {
            if (Interlocked.Exchange(ref stopIssued, 1) == 0)
            {
                AuditStopIssued(
                    operationId,
                    dispatchMode,
                    assignments,
                    reason);
                StopAll(targets);
            }
        };
        // If the token is already cancelled, Register runs the callback at once, so the group stop
        // happens before dispatch. Disposing the registration at method exit means a later
        // cancellation no longer stops the boards.
        using var registration = ct.Register(() => stopGroup(Tr.T("MultiBoard_Error_Cancelled")));

        // Dispatches one assignment and records its outcome. It catches every exception, so its
        // task completes normally and Task.WhenAll waits for every board.
        async Task StartAssignmentAsync(MultiHeadBoardMarkAssignment assignment)
        {
            var board = assignment.Board;
            bool ok = false;
            string? error = null;
            string? hardwareError = null;
            // Keeps the latest non-blank port status message at Warning level or above raised
            // during this dispatch. That message becomes the error text when the start call
            // returns false.
            Action<string, HardwareEventLevel> remember_error = (message, level) =>
            {
                if (level >= HardwareEventLevel.Warning && !string.IsNullOrWhiteSpace(message))
                    hardwareError = message;
            };
            // The handler is removed in the finally block, so it stays subscribed only for this
            // dispatch attempt.
            board.Service.PortStatusChanged += remember_error;
            var dispatchStopwatch = Stopwatch.StartNew();
            MultiBoardDispatchAuditLog.Write(
                operationId,
                "DispatchStarted",
                dispatchMode,
                board,
                assignment.Job);
            try
            {
                // An already-cancelled token skips the start call, and the cancellation catch
                // records the cancelled message.
                ct.ThrowIfCancellationRequested();
                ok = await board.Service.StartProcessingMultiGroupAsync(
                    assignment.Job.Groups,
                    fieldSize,
                    sessionConfig,
                    ackTimeoutMs,
                    runPostProcess).ConfigureAwait(false);
                if (!ok)
                    error = hardwareError ?? Tr.T("MultiBoard_Error_MarkFailed");
            }
            catch (OperationCanceledException)
            {
                error = Tr.T("MultiBoard_Error_Cancelled");
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
            finally
            {
                board.Service.PortStatusChanged -= remember_error;
            }

            MultiBoardDispatchAuditLog.Write(
                operationId,
                "DispatchCompleted",
                dispatchMode,
                board,
                assignment.Job,
                ok,
                error,
                dispatchStopwatch.ElapsedMilliseconds);

            results[board.DevicePath] = new MultiBoardMarkItemResult
            {
                Board = board,
                Success = ok,
                Error = error
            };
            // A failing board stops the whole group, so boards that have already started are
            // stopped too.
            if (!ok)
                stopGroup(error ?? Tr.T("MultiBoard_Error_MarkFailed"));
        }

        await Task.WhenAll(assignments.Select(StartAssignmentAsync)).ConfigureAwait(false);
        // Items follow the order of targets. A target with no recorded result is reported as
        // failed with the no-result message.
        var result = new MultiBoardMarkResult
        {
            Items = targets
                .Select(board => results.TryGetValue(board.DevicePath, out var item)
                    ? item
                    : new MultiBoardMarkItemResult { Board = board, Success = false, Error = Tr.T("MultiBoard_Error_NoResult") })
                .ToArray()
        };
        foreach (var item in result.Items)
        {
            // Looks up the job by DevicePath only for the RunCompleted audit entry; when no
            // assignment matches, the entry is written with a null job.
            var assignment = assignments.FirstOrDefault(candidate =>
                string.Equals(candidate.Board?.DevicePath, item.Board?.DevicePath, StringComparison.OrdinalIgnoreCase));
            MultiBoardDispatchAuditLog.Write(
                operationId,
                "RunCompleted",
                dispatchMode,
                item.Board,
                assignment?.Job,
                item.Success,
                item.Error);
        }
        return result;
    }

    /// <summary>
    /// Logs RunRejected for each target; a null target list writes nothing.
    /// </summary>
    private static void AuditRejectedTargets(
        string operationId,
        IReadOnlyList<LaserBoardConnection> targets,
        string dispatchMode,
        string error)
    {
        foreach (var target in targets ?? Array.Empty<LaserBoardConnection>())
            MultiBoardDispatchAuditLog.Write(
                operationId,
                "RunRejected",
                dispatchMode,
                target,
                success: false,
                error: error);
    }

    /// <summary>
    /// Logs GroupStopIssued against every assignment, whichever board caused the stop.
    /// </summary>
    private static void AuditStopIssued(
        string operationId,
        string dispatchMode,
        IReadOnlyList<MultiHeadBoardMarkAssignment> assignments,
        string reason)
    {
        foreach (var assignment in assignments)
            MultiBoardDispatchAuditLog.Write(
                operationId,
                "GroupStopIssued",
                dispatchMode,
                assignment.Board,
                assignment.Job,
                success: false,
                error: reason);
    }

    /// <summary>
    /// Writes the same outcome for every assignment; used when the run ends before per-board
    /// results exist.
    /// </summary>
    private static void AuditCompletionForAll(
        string operationId,
        string dispatchMode,
        IReadOnlyList<MultiHeadBoardMarkAssignment> assignments,
        bool success,
        string? error)
    {
        foreach (var assignment in assignments)
            MultiBoardDispatchAuditLog.Write(
                operationId,
                "RunCompleted",
                dispatchMode,
                assignment.Board,
                assignment.Job,
                success,
                error);
    }

    /// <summary>
    /// Exceptions from individual boards are ignored so the remaining boards still get the stop
    /// command; a null list does nothing.
    /// </summary>
    public static void StopAll(IReadOnlyList<LaserBoardConnection> targets)
    {
        if (targets == null) return;
        foreach (var board in targets)
        {
            try { board.Service.StopProcessing(); } catch { }
        }
    }

    /// <summary>
    /// Same fan-out as StopAll, sending pause to each board and ignoring per-board exceptions.
    /// </summary>
    public static void PauseAll(IReadOnlyList<LaserBoardConnection> targets)
    {
        if (targets == null) return;
        foreach (var board in targets)
        {
            try { board.Service.PauseProcessing(); } catch { }
        }
    }

    /// <summary>
    /// Same fan-out as StopAll, sending resume to each board and ignoring per-board exceptions.
    /// </summary>
    public static void ResumeAll(IReadOnlyList<LaserBoardConnection> targets)
    {
        if (targets == null) return;
        foreach (var board in targets)
        {
            try { board.Service.ResumeProcessing(); } catch { }
        }
    }

    /// <summary>
    /// Builds a result in which every target failed with the same message; null targets give an
    /// empty Items array.
    /// </summary>
    private static MultiBoardMarkResult FailedAll(IReadOnlyList<LaserBoardConnection> targets, string error)
    {
        return new MultiBoardMarkResult
        {
            Items = (targets ?? Array.Empty<LaserBoardConnection>())
                .Select(board => new MultiBoardMarkItemResult { Board = board, Success = false, Error = error })
                .ToArray()
        };
    }
}
