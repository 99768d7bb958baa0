namespace SOLROVIA.PlanarMarking.Sdk;

/// <summary>
/// Handle for an asynchronous marking operation; poll status or wait for completion.
/// </summary>
public sealed class MarkOperation
{
    private readonly PlanarDevice _device;

    internal MarkOperation(PlanarDevice device, string token)
    {
        _device = device;
        Token = token;
    }

    /// <summary>
    /// Only status and wait calls are scoped by this token.
    /// </summary>
    internal string Token { get; }

    public Task<MarkProgress> GetStatusAsync(
        CancellationToken cancellationToken = default) =>
        _device.GetMarkOperationStatusAsync(Token, cancellationToken);

    public Task<MarkResult> WaitAsync(
        IProgress<MarkProgress>? progress = null,
        CancellationToken cancellationToken = default) =>
        _device.WaitForMarkOperationAsync(Token, progress, cancellationToken);

    /// <summary>
    /// Cancel, pause and resume pass no token, so they act on whatever mark the device is currently
    /// running, not necessarily this operation.
    /// </summary>
    public Task CancelAsync(CancellationToken cancellationToken = default) =>
        _device.CancelMarkAsync(cancellationToken);

    /// <summary>
    /// Pauses the matching galvo window when capabilities.SupportsPauseResume is true.
    /// </summary>
    public Task PauseAsync(CancellationToken cancellationToken = default) =>
        _device.PauseMarkAsync(cancellationToken);

    /// <summary>
    /// Resumes the matching galvo window when capabilities.SupportsPauseResume is
    /// true.
    /// </summary>
    public Task ResumeAsync(CancellationToken cancellationToken = default) =>
        _device.ResumeMarkAsync(cancellationToken);
}
