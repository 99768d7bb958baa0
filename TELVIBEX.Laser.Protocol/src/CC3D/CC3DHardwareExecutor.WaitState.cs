using TELVIBEX.Common;

namespace TELVIBEX.Laser.Protocol.CC3D;

internal sealed partial class CC3DHardwareExecutor
{
    /// <summary>
    /// State of one input wait between submissions, handed by reference to the connection check
    /// and the cleanup-failure recorder.
    /// </summary>
    private struct BetweenSubmissionReadyWait
    {
        public IDisposable lease;
        public LaserOperationCapability capability;
        public CancellationTokenSource stop;
        public CC3DInputWaitRequest request;
        public Exception? failure;
    }

    /// <summary>What the ready wait checks before each poll: cancellation, the start lease, and the caller's current-state check.</summary>
    private struct ReadyWaitOptions
    {
        public CancellationToken ct;
        public IDisposable lease;
        public Action? current;
    }
}
