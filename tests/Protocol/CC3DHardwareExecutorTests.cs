/*
 * Checks CC3DHardwareExecutor in three ways. Output-write requests are validated statically. An
 * execution on CC3DStandInBoard under a Mark lease stops at authentication, having sent only the
 * firmware-info and authentication queries. Frames whose opcode has no wire byte are refused
 * before they reach the board.
 */
using TELVIBEX.Common;
using TELVIBEX.Laser.Protocol.CC3D;
using Xunit;

namespace TELVIBEX.Tests.Protocol;

// Takes a lease from the program-wide launch gate, so it runs apart from the gate's own tests.
[Collection("Launch gate")]
public class CC3DHardwareExecutorTests
{
    [Fact]
    public void OutputWriteThatSelectsNothingOrAPerBitOutputAboveSevenIsRefused()
    {
        // A mask of zero selects no output, so the request is out of range.
        Assert.Throws<ArgumentOutOfRangeException>(() =>
            CC3DHardwareExecutor.ValidateOutputWrite(new CC3DOutputWriteRequest { Mask = 0, High = true }));
        // Mask 0x0101 sets bit 8, which per-bit mode cannot drive.
        Assert.Throws<NotSupportedException>(() =>
            CC3DHardwareExecutor.ValidateOutputWrite(new CC3DOutputWriteRequest { Mask = 0x0101, High = true }));
    }

    [Fact]
    public void WholePortWriteReachesTheHighOutputs()
    {
        // The same bit 8 is accepted when the whole port is written.
        CC3DHardwareExecutor.ValidateOutputWrite(
            new CC3DOutputWriteRequest { Mask = 0x0100, WholePort = true, WholeValue = 0x0100, Pulse = true, PulseWidthMilliseconds = 20 });
    }

    [Fact]
    public async Task ExecutionOnTheStandInBoardIsRefusedByAuthenticationWithNothingConfigured()
    {
        var board = new CC3DStandInBoard();
        using var executor = new CC3DHardwareExecutor(() => board, _ => null);
        Assert.True(LaserOperationLaunchGate.TryAcquire("mark", LaserOperationCapability.Mark, out var lease));
        using (lease)
        {
            var request = new CC3DExecutionRequest
            {
                DevicePath = CC3DStandInBoard.DevicePath,
                Trace = new CC3DProtocolTraceDocument(),
                Mode = CC3DExecutionMode.Mark,
            };

            var error = await Assert.ThrowsAsync<UnauthorizedAccessException>(() => executor.ExecuteAsync(request, lease!, CancellationToken.None));

            // The message states that the board was left unconfigured.
            Assert.Contains("nothing was configured", error.Message);
        }
        // The board was asked for its firmware and its authentication, and was sent nothing else.
        Assert.Equal(
            [CC3DFirmwareUpdateProtocol.FirmwareInfoOpcode, CC3DFirmwareUpdateProtocol.AuthenticationOpcode],
            board.ReceivedFrames.Select(frame => frame[0]));
        Assert.Equal(0, board.ExecutedRecords);
    }

    [Fact]
    public void FrameOfACommandWithNoKnownWireByteIsRefusedBeforeItIsSent()
    {
        var board = new CC3DStandInBoard();
        CC3DOpcode[] unknown =
        [
            CC3DOpcode.ClearSpecificDoFlag, CC3DOpcode.SetSpecificDoFlag, CC3DOpcode.StoreZeroDo, CC3DOpcode.UploadMp,
            CC3DOpcode.SafetyControl, CC3DOpcode.IoStatus, CC3DOpcode.ListControl, CC3DOpcode.ListQueueClear,
            CC3DOpcode.GetListProcess, CC3DOpcode.GalvoCall, CC3DOpcode.ClearXyRecord, CC3DOpcode.Mm3dCallibGo,
            CC3DOpcode.GalvoHpenSet, CC3DOpcode.PositionStreamSet, CC3DOpcode.MotorPosition, CC3DOpcode.VectorStartSpeed,
            CC3DOpcode.VectorEndSpeed,
        ];
        foreach (var opcode in unknown)
        {
            var error = Assert.Throws<NotSupportedException>(() =>
            {
                // The lambda discards the task and Assert.Throws is not awaited, so ExchangeAsync
                // must throw synchronously; the refusal comes before any await, and the board
                // records no frame.
                _ = CC3DHardwareExecutor.ExchangeAsync(board, CC3DFrameCodec.EncodeRequest(opcode, [0, 0]), CancellationToken.None);
            });
            Assert.Contains(opcode.ToString(), error.Message);
        }
        Assert.Empty(board.ReceivedFrames);
    }
}
