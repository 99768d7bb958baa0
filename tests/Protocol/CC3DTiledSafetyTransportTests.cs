/*
 * Checks the safety transports around CC3DStandInBoard. The tiled transport sends a 0x9d input
 * query before a firing frame and refuses the frame on the stop bit or a failed input callback. It
 * rechecks the inputs for retained frames only after 50 ms. The rotary transport holds back a
 * firing frame until its axis is confirmed.
 */
using TELVIBEX.Laser.Protocol.CC3D;
using Xunit;

namespace TELVIBEX.Tests.Protocol;

public class CC3DTiledSafetyTransportTests
{
    static async Task<CC3DStandInBoard> BoardAsync()
    {
        var board = new CC3DStandInBoard();
        await board.OpenAsync(CC3DStandInBoard.DevicePath);
        return board;
    }

    [Fact]
    public async Task FiringFrameGoesOutOnlyAfterTheLiveInputsPass()
    {
        var board = await BoardAsync();
        using var wire = new CC3DTiledSafetyTransport(board, () => true, inputs => (inputs & 1) == 0);
        var start = CC3DListProtocol.ExecuteCurrentQueue();

        await wire.WriteEp2Async(start);
        // 0x86 is the queue-start frame that ExecuteCurrentQueue builds.
        Assert.Equal(new byte[] { 0x9d, 0x86 }, board.ReceivedFrames.Select(f => f[0]));

        // The stop bit stops the job whatever the callback says; a refused input stops it too.
        board.Inputs = 0x8000;
        await Assert.ThrowsAsync<InvalidOperationException>(() => wire.WriteEp2Async(start));
        board.Inputs = 1;
        await Assert.ThrowsAsync<InvalidOperationException>(() => wire.WriteEp2Async(start));
        // Both refused starts sent nothing, so only the first 0x86 reached the board.
        Assert.Single(board.ReceivedFrames, f => f[0] == 0x86);
    }

    [Fact]
    public async Task RetainedPhaseRechecksTheInputsEvery50Ms()
    {
        var board = await BoardAsync();
        long now = 0;
        using var wire = new CC3DTiledSafetyTransport(board, () => true, _ => true, () => now);
        byte[] retained = [0x3c, 4, 0, 0];

        await wire.WriteEp2Async(retained);
        now = 30;
        await wire.WriteEp2Async(retained);
        now = 80;
        await wire.WriteEp2Async(retained);
        // At 0 the write queries first; at 30 less than 50 ms has passed, so there is no query; at
        // 80, 80 ms after the last query, it queries again.
        Assert.Equal(new byte[] { 0x9d, 0x3c, 0x3c, 0x9d, 0x3c }, board.ReceivedFrames.Select(f => f[0]));
    }
    [Fact]
    public async Task RotaryFiringFrameNeedsTheAxisConfirmedFirst()
    {
        var board = await BoardAsync();
        var start = CC3DListProtocol.ExecuteCurrentQueue();
        using var wire = new CC3DRotarySafetyTransport(board, 2, 1000, () => true, _ => true);

        // The stand-in board does not report its axes, so the axis is never confirmed.
        await Assert.ThrowsAsync<IOException>(() => wire.WriteEp2Async(start));
        Assert.DoesNotContain(board.ReceivedFrames, f => f[0] == 0x86);
    }
}
