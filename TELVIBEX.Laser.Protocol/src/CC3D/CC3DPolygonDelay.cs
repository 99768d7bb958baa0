/*
 * Splits an async stream of binary list blocks into runs of consecutive blocks that share one
 * polygon delay, and builds controller request frames that set up or clear the polygon delay. A
 * caller alternates MoveNextRunAsync with a full enumeration of ReadCurrentRun. One lookahead
 * block is shared between these two methods. Each run after the first opens with a block that
 * replays the last frame seen for each remembered tag.
 */
namespace TELVIBEX.Laser.Protocol.CC3D;

using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

internal sealed class CC3DPolygonBinaryRuns : IAsyncDisposable {
    private readonly CancellationTokenSource _readStop;
    private readonly IAsyncEnumerator<CC3DListBinaryBlock> _source;
    private readonly bool _compilerOwnsFiberPower;
    /// <summary>
    /// Keyed by frame tag and holding the latest whole frame for that tag; the sorted keys make
    /// replay go in ascending tag order.
    /// </summary>
    private readonly SortedDictionary<byte, byte[]> _modal = [];
    /// <summary>
    /// Lookahead of one block: the block whose delay differs ends the current run, but it stays
    /// here to open the next run.
    /// </summary>
    private CC3DListBinaryBlock? _pending;
    private bool _sourceEnded;
    private bool _hadRun;
    /// <summary>
    /// Starts true so that the first MoveNextRunAsync passes RequireCurrentRunEof.
    /// </summary>
    private bool _runEnded = true;

    internal CC3DPolygonBinaryRuns(
            IAsyncEnumerable<CC3DListBinaryBlock> source,
            bool compilerOwnsFiberPower,
            CancellationToken token) {
        _readStop = CancellationTokenSource.CreateLinkedTokenSource(token);
        _source = source.GetAsyncEnumerator(_readStop.Token);
        _compilerOwnsFiberPower = compilerOwnsFiberPower;
    }

    internal ushort Microseconds { get; private set; }

    internal async Task<bool> MoveNextRunAsync() {
        RequireCurrentRunEof();
        // The source is read only when nothing is buffered, and never again once it has reported
        // its end.
        if (_pending is null && !_sourceEnded) {
            if (await _source.MoveNextAsync().ConfigureAwait(false))
                _pending = _source.Current;
            else
                _sourceEnded = true;
        }
        if (_pending is null)
            return false;
        // The run's delay comes from its first block. For delays 10, 10, 20, the first run holds
        // two blocks and the next run gets 20.
        Microseconds = _pending.PolygonDelayMicroseconds;
        _runEnded = false;
        return true;
    }

    /// <summary>
    /// Meaningful once the current run has been read to its boundary; before that, later blocks may
    /// still be unread.
    /// </summary>
    internal bool IsLastRun => _sourceEnded && _pending is null;

    internal async IAsyncEnumerable<CC3DListBinaryBlock> ReadCurrentRun(
            [System.Runtime.CompilerServices.EnumeratorCancellation]
            CancellationToken token = default) {
        if (_runEnded || _pending is null)
            throw new InvalidOperationException(
                "No active Polygon run.");
        using CancellationTokenRegistration _ = token.Register(() =>
            _readStop.Cancel());
        // Modal: every run after the first starts by replaying the
        // saved modal settings.  Tag 43 is skipped when the compiler
        // owns the fiber power.
        if (_hadRun) {
            using MemoryStream modal = new();
            foreach (KeyValuePair<byte, byte[]> saved in _modal) {
                if (saved.Key == 43 && _compilerOwnsFiberPower)
                    continue;
                modal.Write(saved.Value);
            }
            // If nothing was saved, or only tag 43 while the compiler owns fiber power, no empty
            // block is yielded.
            if (modal.Length > 0) {
                yield return new(modal.ToArray(),
                    Microseconds);
            }
        }
        // Set before the loop, so the first run never gets a replay block.
        _hadRun = true;
        // Blocks with this Microseconds belong to the run; a
        // different delay or the end of the source ends it.
        while (_pending is not null
                && _pending.PolygonDelayMicroseconds == Microseconds) {
            token.ThrowIfCancellationRequested();
            CC3DListBinaryBlock block = _pending;
            _pending = null;
            // Modal frames are recorded before the block is handed out, so they count even if the
            // consumer stops right after this yield.
            ObserveModal(block);
            yield return block;
            if (await _source.MoveNextAsync().ConfigureAwait(false))
                _pending = _source.Current;
            else
                _sourceEnded = true;
        }
        // This is reached only when the caller enumerates to the end. Stopping early leaves the
        // run open, and MoveNextRunAsync then throws.
        _runEnded = true;
    }

    private void ObserveModal(CC3DListBinaryBlock block) {
        ReadOnlySpan<byte> bytes = block.Bytes;
        int offset = 0;
        // Frames sit back to back, and each frame's length gives the next offset. A later frame
        // with the same tag replaces the earlier one.
        while (offset < block.ByteCount) {
            int length = CC3DListBinaryBlock.FrameLength(
                bytes[offset..]);
            byte tag = bytes[offset];
            if (tag is 0 or 1 or 7 or 8 or 30 or 43 or 76)
                _modal[tag] = bytes.Slice(offset, length).ToArray();
            offset += length;
        }
    }

    internal static async IAsyncEnumerable<CC3DListBinaryBlock> ReplayValidated(
            IReadOnlyList<CC3DListBinaryBlock> blocks,
            [System.Runtime.CompilerServices.EnumeratorCancellation]
            CancellationToken token) {
        // A completed await, so the method is a valid async iterator while it yields the list as
        // it is.
        await Task.CompletedTask.ConfigureAwait(false);
        foreach (CC3DListBinaryBlock block in blocks) {
            token.ThrowIfCancellationRequested();
            yield return block;
        }
    }

    internal void RequireCurrentRunEof() {
        if (!_runEnded)
            throw new InvalidOperationException(
                "The current Polygon run has not reached its boundary.");
    }

    public async ValueTask DisposeAsync() {
        // Cancelling first stops any read in progress. The finally still disposes the token source
        // if disposing the source throws.
        _readStop.Cancel();
        try { await _source.DisposeAsync().ConfigureAwait(false); }
        finally { _readStop.Dispose(); }
    }
}

/// <summary>
/// CC3D controller commands for the delay after a polygon: up to
/// four delay slots, the number of slots in use, and the delay mode.
/// </summary>
internal static class CC3DPolygonDelay {
    internal const string CommandPurposeKey =
        "SOLROVIA.ControllerFailure.CommandPurpose";
    internal const string CommandPurpose = "PolygonDelay";

    /// <summary>
    /// The slot index runs from 0 to 3, one per delay slot. The payload is the delay followed by
    /// the index, each written as U16.
    /// </summary>
    internal static byte[] Slot(ushort microseconds, ushort index) {
        if (index > 3)
            throw new ArgumentOutOfRangeException(nameof(index));
        return CC3DFrameCodec.EncodeRequest(
            0x72, new CC3DPayloadWriter()
                .U16(microseconds).U16(index).ToArray());
    }

    /// <summary>
    /// The count runs from 0 to 4, matching the four slots.
    /// </summary>
    internal static byte[] Count(ushort count) {
        if (count > 4)
            throw new ArgumentOutOfRangeException(nameof(count));
        return CC3DFrameCodec.EncodeRequest(
            0x9A, new CC3DPayloadWriter().U16(count).ToArray());
    }

    internal static byte[] Mode(uint mode) {
        if (mode > 3)
            throw new ArgumentOutOfRangeException(nameof(mode));
        return CC3DFrameCodec.EncodeRequest(
            0xA5, new CC3DPayloadWriter().U32(mode).ToArray());
    }

    /// <summary>Puts <paramref name="microseconds"/> in slot 0,
    /// clears slots 1-3, then sets the count to 1 and the mode to 2.
    /// Zero leaves the count and the mode at 0.</summary>
    internal static IEnumerable<byte[]> Configure(ushort microseconds) {
        // Mode and count are zeroed before the slots are rewritten. Configure(50) yields eight
        // frames; Configure(0) yields the first six, the same frames Clear yields.
        yield return Mode(0);
        yield return Count(0);
        yield return Slot(microseconds, 0);
        for (ushort index = 1; index < 4; index++)
            yield return Slot(0, index);
        if (microseconds is 0)
            yield break;
        yield return Count(1);
        yield return Mode(2);
    }

    internal static IEnumerable<byte[]> Clear() {
        yield return Mode(0);
        yield return Count(0);
        for (ushort index = 0; index < 4; index++)
            yield return Slot(0, index);
    }
}

/// <summary>
/// Holds one delay value together with a power percentage and the list commands that belong with
/// them.
/// </summary>
internal sealed record CC3DPolygonDelayRun(
    ushort Microseconds,
    double PowerPercent,
    IReadOnlyList<CC3DListCommand> Commands);
