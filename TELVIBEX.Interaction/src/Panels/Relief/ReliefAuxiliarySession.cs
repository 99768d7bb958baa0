/*
 * Wraps the mark, move and stop callbacks so that only one mark or move runs at a time. A shared
 * cancellation source ends the whole session after any failure or incomplete mark. Each operation
 * links the caller's token with that source and takes the semaphore, and on failure it cancels the
 * session and runs the stop callback before rethrowing. Once the session source is cancelled,
 * later operations fail while waiting for the semaphore and never reach the callbacks.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TELVIBEX.Common;
using TELVIBEX.Core.Laser;

namespace TELVIBEX.Interaction.Panels.Relief;

/// <summary>
/// Serializes auxiliary marking and mechanical moves with an explicit stop edge.
/// Cancellation, failure or an incomplete mark always sends the STOP edge.
/// </summary>
internal sealed class ReliefAuxiliarySession : IReliefAuxiliarySession, IAsyncDisposable
{
    private readonly Func<IReadOnlyList<TELVIBEXPenGroup>, CancellationToken, Task<bool>> _mark;
    private readonly Func<double, CancellationToken, Task> _move;
    private readonly ReliefAuxiliaryStop _stop;
    private readonly Func<ValueTask> _dispose;
    /// <summary>
    /// Admits one mark or move at a time; StopAsync takes and releases it only to wait for the
    /// current holder.
    /// </summary>
    private readonly SemaphoreSlim _serial = new(1, 1);
    /// <summary>
    /// Session-wide cancellation that is never reset, so after it fires every newly linked token
    /// starts out cancelled.
    /// </summary>
    private readonly CancellationTokenSource _cancel = new();
    private bool _disposed;

    internal ReliefAuxiliarySession(
        Func<IReadOnlyList<TELVIBEXPenGroup>, CancellationToken, Task<bool>> mark,
        Func<double, CancellationToken, Task> move,
        Func<Task> stop,
        Func<ValueTask> dispose)
    {
        _mark = mark;
        _move = move;
        _stop = new ReliefAuxiliaryStop(stop);
        _dispose = dispose;
    }

    public async Task<bool> ExecuteAsync(
        IReadOnlyList<TELVIBEXPenGroup> groups,
        CancellationToken ct)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _cancel.Token);
        await _serial.WaitAsync(linked.Token).ConfigureAwait(false);
        try
        {
            linked.Token.ThrowIfCancellationRequested();
            ObjectDisposedException.ThrowIf(_disposed, this);
            bool completed = await _mark(groups, linked.Token).ConfigureAwait(false);
            // A mark returning false ends the session and sends stop, but the caller receives
            // false rather than an exception.
            if (!completed)
            {
                _cancel.Cancel();
                await _stop.RunAsync().ConfigureAwait(false);
            }
            return completed;
        }
        catch
        {
            _cancel.Cancel();
            await _stop.RunAsync().ConfigureAwait(false);
            throw;
        }
        finally
        {
            _serial.Release();
        }
    }

    public async Task MoveMechanicalByMmAsync(double deltaMm, CancellationToken ct)
    {
        // NaN and infinities are rejected before any wait, so no stop is sent for them.
        if (!double.IsFinite(deltaMm)) throw new ArgumentOutOfRangeException(nameof(deltaMm));
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _cancel.Token);
        await _serial.WaitAsync(linked.Token).ConfigureAwait(false);
        try
        {
            linked.Token.ThrowIfCancellationRequested();
            ObjectDisposedException.ThrowIf(_disposed, this);
            await _move(deltaMm, linked.Token).ConfigureAwait(false);
        }
        catch
        {
            _cancel.Cancel();
            await _stop.RunAsync().ConfigureAwait(false);
            throw;
        }
        finally
        {
            _serial.Release();
        }
    }

    public async Task StopAsync()
    {
        _cancel.Cancel();
        await _stop.RunAsync().ConfigureAwait(false);
        // Cancelling first makes a running operation's token fire; the wait then returns only
        // after that operation has released the semaphore.
        await _serial.WaitAsync().ConfigureAwait(false);
        _serial.Release();
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        try
        {
            await StopAsync().ConfigureAwait(false);
        }
        finally
        {
            // The flag and the dispose callback sit in a finally, so both happen even if stopping
            // throws.
            _disposed = true;
            await _dispose().ConfigureAwait(false);
        }
    }
}
