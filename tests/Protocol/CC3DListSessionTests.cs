/*
 * Runs CC3DListSession against CC3DStandInBoard. A short job uploads its records, then commits and
 * starts the queue. A board command error or an overrun completion limit ends with an abort frame.
 * A repeated job on a one-segment pool still completes, and an unanswered status query marks the
 * wire as uncertain. OpenAsync opens the board before the session is built over it.
 */
using TELVIBEX.Laser.Protocol.CC3D;
using Xunit;

namespace TELVIBEX.Tests.Protocol;

public class CC3DListSessionTests
{
    static readonly CC3DListCommand[] Job =
    [
        CC3DListProtocol.MarkSpeed(500),
        CC3DListProtocol.Jump2D(100, -2, 10),
        CC3DListProtocol.Mark2D(-100, 2, 20, 40),
        CC3DListProtocol.Delay(300),
    ];

    /// <summary>
    /// Unless realDelay is asked for, the session's delay callback completes at once, so polling
    /// does not slow the tests.
    /// </summary>
    static async Task<(CC3DStandInBoard Board, CC3DListSession Session)> OpenAsync(int recordsPerPoll = 50_000, bool realDelay = false)
    {
        var board = new CC3DStandInBoard(40_000, recordsPerPoll);
        await board.OpenAsync(CC3DStandInBoard.DevicePath);
        return (board, new CC3DListSession(board, realDelay ? null : (_, _) => Task.CompletedTask));
    }

    [Fact]
    public async Task JobRunsOnTheBoardToCompletion()
    {
        var (board, session) = await OpenAsync();
        var result = await session.RunAsync(Job, new CC3DListSessionOptions { Mode = CC3DListMode.Single, OwnsEmptyQueue = true });

        Assert.True(result.Completed);
        // Four records were written and submitted, and the queue was started with one request.
        Assert.Equal((4L, 4L, 1), (result.RecordsWritten, result.RecordsSubmitted, result.StartRequests));
        // The records went out whole and in order, then the short segment was committed and started.
        var frames = board.ReceivedFrames.Where(f => f[0] is 0x01 or 0x26 or 0x28 or 0x13 or 0x18 or 0x86).ToList();
        Assert.Equal([.. Job.Select(c => c.Frame), CC3DListProtocol.CommitCurrentSegment(), CC3DListProtocol.ExecuteCurrentQueue()], frames);
        Assert.Equal(10_000, board.ExecutedRecords);
    }

    [Fact]
    public async Task BoardCommandErrorStopsTheJobAndAbortsTheQueue()
    {
        var (board, session) = await OpenAsync();
        // 0x28 is the opcode of the Mark2D record, the third record in the job.
        board.FailOnOpcode = 0x28;

        var error = await Assert.ThrowsAsync<CC3DListSessionException>(() =>
            session.RunAsync(Job, new CC3DListSessionOptions { Mode = CC3DListMode.Single, OwnsEmptyQueue = true }));

        Assert.Equal((byte)0x28, error.Data["SOLROVIA.ControllerFailure.Command"]);
        Assert.Equal((byte)CC3DErrorReason.Hardware, error.Data["SOLROVIA.ControllerFailure.Reason"]);
        // The last frame sent is 0xE5, the queue abort that follows the failure; no record ran.
        Assert.Equal(0xE5, board.ReceivedFrames[^1][0]);
        Assert.Equal(0, board.ExecutedRecords);
    }

    [Fact]
    public async Task JobThatOutlivesItsCompletionLimitIsAborted()
    {
        // With one record per poll, a 5 ms poll and a 50 ms limit, the run cannot finish, so it
        // times out part-way, as the range check shows.
        var (board, session) = await OpenAsync(recordsPerPoll: 1, realDelay: true);

        await Assert.ThrowsAsync<TimeoutException>(() => session.RunAsync(Job, new CC3DListSessionOptions
        {
            Mode = CC3DListMode.Single, OwnsEmptyQueue = true, PollIntervalMilliseconds = 5, CompletionTimeoutMilliseconds = 50,
        }));

        Assert.Equal(0xE5, board.ReceivedFrames[^1][0]);
        Assert.InRange(board.ExecutedRecords, 1, 9_999);
    }

    [Fact]
    public async Task RepeatedJobOnASingleSegmentPoolRunsToCompletion()
    {
        // A one-segment pool leaves no room for the two segments of complete-copy headroom, so
        // the copies are streamed the ordinary way.
        var board = new CC3DStandInBoard(10_000);
        await board.OpenAsync(CC3DStandInBoard.DevicePath);
        var session = new CC3DListSession(board, (_, _) => Task.CompletedTask);
        // Twelve records: one port write, then eleven 3D marks.
        CC3DListCommand[] job = [CC3DListProtocol.OrderedPort(6, 0), .. Enumerable.Range(0, 11).Select(i => CC3DListProtocol.Mark3D((short)(i * 10), 0, 0, 10))];

        var result = await session.RunAsync(job, new CC3DListSessionOptions
        {
            Mode = CC3DListMode.Automatic, OwnsEmptyQueue = true, RepeatCopies = 1000, BufferCompleteCopies = true,
            CopiesPerCommit = 1000, CompletionTimeoutMilliseconds = 5000,
        });

        Assert.True(result.Completed);
    }

    [Fact]
    public async Task SilentBoardLeavesTheWireUncertain()
    {
        var (board, session) = await OpenAsync();
        board.Unresponsive = true;

        var error = await Assert.ThrowsAsync<CC3DListSessionException>(() =>
            session.RunAsync(Job, new CC3DListSessionOptions { Mode = CC3DListMode.Single, OwnsEmptyQueue = true }));

        Assert.IsType<TimeoutException>(error.InnerException);
        // After a timeout it is unknown what the board received, so the session reports
        // HasUncertainWire.
        Assert.True(session.HasUncertainWire);
        // Nothing was uploaded before the first status query went unanswered.
        Assert.DoesNotContain(board.ReceivedFrames, f => f[0] == 0x28);
    }
}
