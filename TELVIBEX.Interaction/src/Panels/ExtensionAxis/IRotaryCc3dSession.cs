/*
 * Defines an authenticated rotary session in which only the relative move, input read, mark and
 * stop members, plus async disposal, have no body. Every other member has a default. The prepare
 * steps do nothing, except surface focus, which throws unless overridden. The encoder read throws,
 * attribution is null, and a homing step is an ordinary relative move. All three layer I/O hooks
 * first run ValidateLayerIo, so an enabled layer I/O source fails with NotSupportedException until
 * a session overrides them.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TELVIBEX.Core.ExtensionAxis;
using TELVIBEX.Core.Laser;
using TELVIBEX.Laser.Protocol;

namespace TELVIBEX.Interaction.Panels.ExtensionAxis;

/// <summary>Authenticated rotary-axis transaction coordinated by the shared hardware service.</summary>
public interface IRotaryCc3dSession : IAsyncDisposable
{
    Task MoveRelativePulsesAsync(ExtensionAxisConfig config, long pulses, CancellationToken ct);
    Task<bool> ReadInputAsync(ExtensionAxisConfig config, int bit, CancellationToken ct);
    Task<bool> MarkAsync(IReadOnlyList<TELVIBEXPenGroup> groups, CancellationToken ct);
    Task StopAsync();

    /// <summary>Identity of the underlying connection; by default the session itself.</summary>
    object ConnectionIdentity => this;

    /// <summary>
    /// Axis preparation does nothing by default, so callers may always call it before moving.
    /// </summary>
    Task PrepareAxisAsync(ExtensionAxisConfig config, CancellationToken ct)
        => Task.CompletedTask;

    /// <summary>
    /// Optical-only preparation does nothing by default.
    /// </summary>
    Task PrepareOpticalOnlyAsync(CancellationToken ct)
        => Task.CompletedTask;

    Task PrepareSurfaceFocusAsync(IReadOnlyList<SegmentedRotaryMarkSegment> segments, CancellationToken ct)
        => throw new NotSupportedException("This rotary session does not support optical surface focus.");

    /// <summary>
    /// Only the plan's ValidationSegments reach the segment overload, so without an override this
    /// also throws.
    /// </summary>
    Task PrepareSurfaceFocusAsync(RotarySurfaceExecutionPlan plan, CancellationToken ct)
        => PrepareSurfaceFocusAsync(plan.ValidationSegments, ct);

    /// <summary>
    /// By default a homing step is the same relative pulse move, with the same config and count.
    /// </summary>
    Task MoveHomeStepAsync(ExtensionAxisConfig config, long pulses, CancellationToken ct)
        => MoveRelativePulsesAsync(config, pulses, ct);

    Task<(int Position, int Value)> ReadEncoderPositionAsync(
        ExtensionAxisConfig config, int encoderChannel, CancellationToken ct)
        => throw new NotSupportedException("This rotary session does not expose a physical encoder input.");

    /// <summary>
    /// Null attribution is the default result, and callers must accept it.
    /// </summary>
    Task<MarkOutputAttribution?> CompileOutputAttributionAsync(
        IReadOnlyList<TELVIBEXPenGroup> groups, CancellationToken ct)
        => Task.FromResult<MarkOutputAttribution?>(null);

    /// <summary>
    /// Output attribution generated with the prepared surface snapshot; none by default.
    /// </summary>
    MarkOutputAttribution? PreparedSurfaceOutputAttribution => null;

    /// <summary>
    /// Returns MarkAsync's result unchanged and calls completedOutput only when marking reports
    /// completion; the callback may be null.
    /// </summary>
    async Task<bool> MarkWithOutputAsync(
        IReadOnlyList<TELVIBEXPenGroup> groups,
        CancellationToken ct,
        Action<MarkOutputAttribution?> completedOutput)
    {
        // Attribution is reported only after the mark finishes, so a false or thrown mark never
        // reaches the callback.
        var completed = await MarkAsync(groups, ct).ConfigureAwait(false);
        if (completed)
            completedOutput?.Invoke(null);
        return completed;
    }

    /// <summary>
    /// Authored outer-work I/O is intentionally unavailable until a session
    /// explicitly proves compile/preflight/realtime support. This prevents every
    /// inherited no-op transaction method from accepting an enabled source.
    /// </summary>
    void ValidateLayerIo(LayerIoSource? source)
    {
        // A null source or a disabled source passes; only an enabled source throws.
        if (source?.Settings.IsEnabled == true)
            throw new NotSupportedException(
                "This session does not implement authored layer I/O.");
    }

    /// <summary>
    /// Because validation throws for an enabled source, this default only ever returns true for a
    /// null or disabled source.
    /// </summary>
    Task<bool> BeginLayerIoAsync(LayerIoSource? source, CancellationToken ct)
    {
        ValidateLayerIo(source);
        // Return true means "nothing to do".
        return Task.FromResult(true);
    }

    Task BeforeLayerOutputAsync(LayerIoSource? source, CancellationToken ct)
    {
        ValidateLayerIo(source);
        return Task.CompletedTask;
    }

    Task EndLayerIoAsync(LayerIoSource? source, CancellationToken ct)
    {
        ValidateLayerIo(source);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Skipping a surface segment sends nothing to the device by default.
    /// </summary>
    Task SkipSurfaceSegmentAsync(
        IReadOnlyList<TELVIBEXPenGroup> groups, CancellationToken ct)
        => Task.CompletedTask;
}
