/*
 * Defines the rotary output contract, in which only OpenSessionAsync has no body and every other
 * member has a default an implementer may override. The surface audit defaults throw
 * NotSupportedException: the plan overload rejects ordered plans and passes unordered ones to the
 * segment overload. Preview start reports a localized failure, and stop completes at once.
 * StopPreviewWithFeedbackAsync wraps StopPreviewAsync so that cancellation still propagates but
 * any other failure becomes the string returned by the caller's callback.
 */
using TELVIBEX.Core.ExtensionAxis;
using TELVIBEX.Occt;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Panels.ExtensionAxis;

/// <summary>Interaction-owned authenticated rotary output.</summary>
public interface IRotaryCc3dOutput
{
    /// <summary>Opens an authenticated rotary transaction using the supplied shared service lease.</summary>
    Task<IRotaryCc3dSession> OpenSessionAsync(IDisposable lease, bool marking, CancellationToken ct);

    /// <summary>Audit the exact generated trajectory without opening a device session.</summary>
    Task<RotarySurfaceSimulationReport?> SimulateSurfaceAsync(
        IReadOnlyList<SegmentedRotaryMarkSegment> segments,
        ExtensionAxisConfig motor,
        CancellationToken ct)
        => throw new NotSupportedException("This output does not provide an offline surface instruction audit.");

    /// <summary>
    /// Overriding only the segment overload is enough for unordered plans, because their
    /// LegacySegments are passed on; ordered plans still throw unless this overload is overridden
    /// too.
    /// </summary>
    Task<RotarySurfaceSimulationReport?> SimulateSurfaceAsync(
        RotarySurfaceExecutionPlan plan,
        ExtensionAxisConfig motor,
        CancellationToken ct)
        => plan.IsOrdered
            ? throw new NotSupportedException("This output does not audit ordered surface templates.")
            : SimulateSurfaceAsync(plan.LegacySegments, motor, ct);

    /// <summary>
    /// Null means this output has no encoder readout, so callers must handle a null result.
    /// </summary>
    IRotaryEncoderReadoutSession? CreateEncoderReadout(RotaryEncoderInput input)
        => null;

    /// <summary>Start the rotary output's dedicated preview stream.</summary>
    bool TryStartPreview(IReadOnlyList<Pnt> outline, double speed, out string error)
    {
        // The default never starts a preview; it returns false with a localized message the caller
        // can show.
        error = AxisSettingsText.T("RotaryCc3dPreviewUnavailable");
        return false;
    }

    /// <summary>Stop the rotary output's dedicated preview stream.</summary>
    Task StopPreviewAsync(CancellationToken ct = default) => Task.CompletedTask;

    /// <summary>
    /// Returns null when the stop succeeds, otherwise whatever publishFailure returns for the
    /// formatted error message.
    /// </summary>
    async Task<string?> StopPreviewWithFeedbackAsync(
        Func<string, string> publishFailure,
        CancellationToken ct = default)
    {
        // A null callback is rejected before any stop is attempted, so the failure path can always
        // report.
        ArgumentNullException.ThrowIfNull(publishFailure);
        try
        {
            await StopPreviewAsync(ct).ConfigureAwait(false);
            return null;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown instead of being reported as an operator failure; this
            // catch must precede the general one, which would otherwise take it.
            throw;
        }
        catch (Exception ex)
        {
            // The exception is formatted with a null second argument and handed to the callback;
            // its return value becomes the method's result.
            return publishFailure(OperatorErrorText.Format(ex, null));
        }
    }
}
