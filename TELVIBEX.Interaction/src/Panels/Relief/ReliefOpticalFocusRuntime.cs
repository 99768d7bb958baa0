/*
 * Defines the contract for a runtime that drives and reports an optical focus axis, plus a
 * process-wide slot that holds whichever runtime is active. A runtime reports its state as a
 * ReliefOpticalFocusSnapshot, which can be turned into a CrystalOpticalFocusIdentity together with
 * caller-supplied material and placement revisions. The interface's default members fall back to
 * Inspect or only check cancellation, so an implementation needs to supply only Inspect,
 * MoveToAsync, StopAsync and Invalidate. Capture succeeds by default only when the inspected
 * snapshot reports a confirmed command.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TELVIBEX.Interaction.Panels.Relief;

public sealed record ReliefOpticalFocusSnapshot
{
    public string CalibrationFingerprint { get; init; } = string.Empty;
    public string BoardSessionId { get; init; } = string.Empty;
    public long ExternalAxisRevision { get; init; }
    public long CommandRevision { get; init; }
    public double ReferenceZMm { get; init; }
    public double MinimumZMm { get; init; }
    public double MaximumZMm { get; init; }
    /// <summary>
    /// An unset height reads as NaN rather than 0, so any comparison against it is false.
    /// </summary>
    public double HeightMm { get; init; } = double.NaN;
    public short FocusSignal { get; init; }
    public bool CommandConfirmed { get; init; }

    /// <summary>
    /// Takes the calibration fingerprint, board session and axis revision from this snapshot, and
    /// the material and placement revisions from the caller.
    /// </summary>
    public CrystalOpticalFocusIdentity Identity(long materialRevision, long placementRevision)
        => new(
            CalibrationFingerprint,
            BoardSessionId,
            materialRevision,
            placementRevision,
            ExternalAxisRevision);
}

public interface IReliefOpticalFocusRuntime
{
    ReliefOpticalFocusSnapshot Inspect(IDisposable? operationLease = null);

    Task<ReliefOpticalFocusSnapshot> MoveToAsync(
        double calibratedZMm,
        CancellationToken cancellationToken = default,
        IDisposable? operationLease = null);

    Task StopAsync();
    void Invalidate();

    ReliefOpticalFocusSnapshot InspectModelCoordinates(
        IDisposable? operationLease = null)
        => Inspect(operationLease);

    /// <summary>
    /// The default does no preparation and only honours cancellation.
    /// </summary>
    Task PrepareMarkStartAsync(
        CancellationToken cancellationToken = default,
        IDisposable? operationLease = null)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.CompletedTask;
    }

    Task PrepareModelMarkStartAsync(
        CancellationToken cancellationToken = default,
        IDisposable? operationLease = null)
        => PrepareMarkStartAsync(cancellationToken, operationLease);

    Task<ReliefOpticalFocusSnapshot> CaptureCurrentAsync(
        CancellationToken cancellationToken = default,
        IDisposable? operationLease = null)
    {
        // Cancellation throws synchronously here, while an unavailable capture comes back as a
        // faulted task instead.
        cancellationToken.ThrowIfCancellationRequested();
        ReliefOpticalFocusSnapshot snapshot = Inspect(operationLease);
        // A null snapshot or one whose command is not confirmed both produce the
        // NotSupportedException.
        return snapshot?.CommandConfirmed == true
            ? Task.FromResult(snapshot)
            : Task.FromException<ReliefOpticalFocusSnapshot>(
                new NotSupportedException(TELVIBEX.Resources.Localization.OpticalFocusText.T(
                    "CaptureUnavailable")));
    }
}

public static class ReliefOpticalFocusHost
{
    public static IReliefOpticalFocusRuntime? Current { get; set; }

    /// <summary>
    /// Compares by reference, so a runtime that is shutting down cannot clear a newer runtime that
    /// has replaced it.
    /// </summary>
    public static void ClearIfCurrent(IReliefOpticalFocusRuntime runtime)
    {
        if (ReferenceEquals(Current, runtime))
            Current = null;
    }
}
