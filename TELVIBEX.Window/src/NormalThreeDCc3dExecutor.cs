/*
 * Defines the CC3D boundary that a normalized three-dimensional run calls through, plus an adapter
 * that forwards each call to a single CC3DHardwareExecutor. The adapter creates that executor in
 * its constructor and disposes it in Dispose. Other implementers that leave out input waits or
 * output writes inherit defaults that throw NotSupportedException, and their origin return
 * completes with false. The adapter overrides all five interface members, so none of those
 * defaults reach it.
 */
using TELVIBEX.Laser.Protocol.CC3D;

namespace TELVIBEX.Window;

/// <summary>
/// Mode-specific CC3D boundary consumed by the normalized three-dimensional run.
/// </summary>
internal interface INormalThreeDCc3dExecutor
{
    /// <summary>Executes the staged request with the operation lease held.</summary>
    Task<CC3DExecutionResult> ExecuteAsync(
        CC3DExecutionRequest request,
        IDisposable operationLease,
        CancellationToken cancellationToken);

    /// <summary>Stops the active CC3D run.</summary>
    Task StopAsync();

    /// <summary>Waits for the CC3D input state of the session.</summary>
    Task<ushort?> WaitForInputsAsync(
        CC3DInputWaitRequest request,
        IDisposable operationLease,
        CancellationToken cancellationToken)
        => throw new NotSupportedException("This executor does not implement CC3D input waits.");

    /// <summary>Writes CC3D outputs.</summary>
    Task<CC3DOutputWriteReceipt> WriteOutputsAsync(
        CC3DOutputWriteRequest request,
        IDisposable operationLease,
        CancellationToken cancellationToken)
        => throw new NotSupportedException("This executor does not implement CC3D output writes.");

    /// <summary>Returns to origin between submissions.</summary>
    Task<bool> ReturnOriginBetweenSubmissionsAsync(IDisposable operationLease)
        => Task.FromResult(false);
}

/// <summary>Thin delegation adapter; complete CC3D lifecycle ownership remains in CC3DHardwareExecutor.</summary>
internal sealed class NormalThreeDCc3dExecutor : INormalThreeDCc3dExecutor, IDisposable
{
    /// <summary>
    /// Set once at construction and never replaced; every member forwards to it, so the adapter
    /// keeps no state of its own.
    /// </summary>
    private readonly CC3DHardwareExecutor _executor;

    internal NormalThreeDCc3dExecutor()
    {
        _executor = new CC3DHardwareExecutor();
    }

    /// <summary>
    /// Hands the transport factory straight to the hardware executor, which decides when to call
    /// it.
    /// </summary>
    internal NormalThreeDCc3dExecutor(Func<ICC3DUsbTransport> transportFactory)
    {
        // The cast fixes which constructor overload the null marking-audit argument binds to.
        _executor = new CC3DHardwareExecutor(transportFactory, (Func<CC3DExecutionRequest, CC3DMarkingAudit>?)null);
    }

    public Task<CC3DExecutionResult> ExecuteAsync(
        CC3DExecutionRequest request,
        IDisposable operationLease,
        CancellationToken cancellationToken)
    {
        return _executor.ExecuteAsync(request, operationLease, cancellationToken);
    }

    public Task StopAsync() => _executor.StopAsync();

    public Task<ushort?> WaitForInputsAsync(
        CC3DInputWaitRequest request,
        IDisposable operationLease,
        CancellationToken cancellationToken)
        => _executor.WaitForInputsAsync(request, operationLease, cancellationToken);

    public Task<CC3DOutputWriteReceipt> WriteOutputsAsync(
        CC3DOutputWriteRequest request,
        IDisposable operationLease,
        CancellationToken cancellationToken)
        => _executor.WriteOutputsAsync(request, operationLease, cancellationToken);

    public Task<bool> ReturnOriginBetweenSubmissionsAsync(IDisposable operationLease)
        => _executor.ReturnOriginBetweenSubmissionsAsync(operationLease);

    /// <summary>
    /// Disposing the adapter disposes the wrapped executor, so any later call reaches a disposed
    /// executor.
    /// </summary>
    public void Dispose() => _executor.Dispose();
}
