/*
 * Marks a range of layers of a TpmMarkingJob through one session opened from an output, and
 * reports each finished layer index. During a run the session is published in _session, so
 * StopAsync called from another thread can halt it; outside a run StopAsync completes at once. On
 * any failure, including cancellation, the session is stopped before the exception is rethrown. If
 * stopping fails too, both exceptions are wrapped together. The session is always disposed.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Dialogs.Tpm;

public sealed class TpmMarkingRunner
{
    private ITpmMarkingSession? _session;

    public Task StopAsync() => Volatile.Read(ref _session)?.StopAsync() ?? Task.CompletedTask;

    public async Task RunAsync(
        TpmMarkingJob job,
        ITpmMarkingOutput output,
        IDisposable lease,
        int first,
        int count,
        Action<int> completed,
        CancellationToken ct
    )
    {
        ArgumentNullException.ThrowIfNull(job);
        ArgumentNullException.ThrowIfNull(output);
        // Written as a subtraction so first + count can't overflow: with 10 layers, first 8 and
        // count 3, the check 8 > 7 rejects it.
        if (first < 0 || count <= 0 || first > job.Document.Layers.Count - count)
            throw new ArgumentOutOfRangeException(nameof(first));
        ct.ThrowIfCancellationRequested();
        var session = await output.OpenSessionAsync(lease, ct).ConfigureAwait(false);
        try
        {
            Volatile.Write(ref _session, session);
            try
            {
                for (int layer = first; layer < first + count; layer++)
                {
                    ct.ThrowIfCancellationRequested();
                    var groups = job.BuildLayer(layer, ct);
                    // Empty layers skip execution but are still reported as completed; a false
                    // result is treated as an incomplete mark.
                    if (groups.Count > 0 && !await session.ExecuteLayerAsync(groups, ct).ConfigureAwait(false))
                        throw new InvalidOperationException(TpmPreviewText.T("MarkIncomplete"));
                    // Rechecked so that a cancel arriving during execution does not report the
                    // layer as completed.
                    ct.ThrowIfCancellationRequested();
                    completed?.Invoke(layer);
                }
            }
            catch (Exception failure)
            {
                try
                {
                    await session.StopAsync().ConfigureAwait(false);
                }
                catch (Exception cleanup)
                {
                    throw new InvalidOperationException(
                        TpmPreviewText.T("StopFailed"),
                        new AggregateException(failure, cleanup)
                    );
                }

                throw;
            }
            finally
            {
                // Cleared before the outer finally disposes the session, so StopAsync no longer
                // reaches it.
                Volatile.Write(ref _session, null);
            }
        }
        finally
        {
            await session.DisposeAsync();
        }
    }
}
