namespace SOLROVIA.PlanarMarking.Sdk;

/// <summary>
/// Stand-in for the client of the planar device host. The host process this client talked to (over
/// the IpcSerialization envelopes) is not part of this code base and nothing here creates a device,
/// so this plain stand-in reaches no hardware: no mark can run on it. A status query answers that
/// the operation faulted with DEVICE_HOST_UNAVAILABLE, a wait ends with that failure, and cancel,
/// pause and resume find nothing running and complete at once.
/// </summary>
internal sealed class PlanarDevice
{
    internal const string HostUnavailableCode = "DEVICE_HOST_UNAVAILABLE";
    private const string HostUnavailableMessage = "No planar device host is available.";

    internal Task<MarkProgress> GetMarkOperationStatusAsync(string token, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(new MarkProgress(MarkOperationState.Faulted, 0, 0, 0, HostUnavailableMessage));
    }

    internal async Task<MarkResult> WaitForMarkOperationAsync(
        string token, IProgress<MarkProgress>? progress, CancellationToken cancellationToken)
    {
        var status = await GetMarkOperationStatusAsync(token, cancellationToken).ConfigureAwait(false);
        progress?.Report(status);
        return new MarkResult(false, false, TimeSpan.Zero, HostUnavailableCode, HostUnavailableMessage);
    }

    internal Task CancelMarkAsync(CancellationToken cancellationToken) =>
        cancellationToken.IsCancellationRequested ? Task.FromCanceled(cancellationToken) : Task.CompletedTask;

    internal Task PauseMarkAsync(CancellationToken cancellationToken) => CancelMarkAsync(cancellationToken);

    internal Task ResumeMarkAsync(CancellationToken cancellationToken) => CancelMarkAsync(cancellationToken);
}
