/*
 * Drives one CC3D board over a USB transport for maintenance work: reading AutoText memory,
 * installing a date AutoText resource, the RTC, offline slot selection and arming, PDM dividers
 * and analog calibration nodes. Every exchange goes through QueryAsync, which expects a reply, or
 * WriteAsync, which only writes. Both log hex traffic to the optional audit callback and set
 * WireUncertain when the link misbehaves. Setters mostly follow one order: RequireIdleAsync, then
 * CheckCommandErrorsAsync(true) to refuse a board already in fault, then the write, then
 * CheckCommandErrorsAsync(false), then a readback comparison. ApplyDateResourceAsync uses the
 * shared WriteAttempts and WireUncertain state to decide whether to restore the list write context
 * after a failure.
 */
using System.Buffers.Binary;
using System.IO;

namespace TELVIBEX.Laser.Protocol.CC3D;

/// <summary>
/// Holds no lock or queue, so callers must not overlap calls on one instance; WireUncertain and
/// WriteAttempts are changed by every exchange.
/// </summary>
internal sealed class CC3DBoardToolsSession
{
    private readonly ICC3DUsbTransport _transport;
    /// <summary>
    /// Optional sink for hex traces of every request, write and response, plus restore and fault
    /// notes.
    /// </summary>
    private readonly Action<string>? _audit;
    /// <summary>
    /// Only a session built with allowArm true may call ArmOfflineAsync.
    /// </summary>
    private readonly bool _allowArm;
    /// <summary>
    /// Caller hook awaited in ArmOfflineAsync after the idle check and before the arm request is
    /// sent.
    /// </summary>
    private readonly Func<CancellationToken, Task>? _beforeArm;

    /// <summary>
    /// Reads the window in requests of at most 16 bytes. Each parsed reply is copied into place, so
    /// a count of 40 makes three requests of 16, 16 and 8 bytes at offset, offset+16 and offset+32.
    /// A count of 0 sends nothing and returns an empty array.
    /// </summary>
    public async Task<byte[]> ReadAutoTextBytesAsync(
        uint offset, int count, CancellationToken ct)
    {
        // Keeps offset+count within 28928. Because count is checked first, 28928 - count cannot go
        // negative, and the long cast keeps a large uint offset from wrapping.
        if (count < 0 || count > 28928
            || (long)offset > 28928 - count)
        {
            throw new ArgumentOutOfRangeException(nameof(count));
        }
        var result = new byte[count];
        for (var position = 0; position < count; position += 16)
        {
            var n = Math.Min(16, count - position);
            var response = await QueryAsync(CC3DAutoTextProtocol.Read(
                offset + (uint)position, n), ct).ConfigureAwait(false);
            CC3DAutoTextProtocol.ParseRead(response, n).CopyTo(result, position);
        }
        return result;
    }

    public Task<byte[]> ReadAutoTextHeaderAsync(int slot, CancellationToken ct)
    {
        // Calls Slot before any traffic and discards its result.
        CC3DAutoTextProtocol.Slot(slot);
        // Each slot's header starts 256 bytes after the previous one: slot 3 reads 220 bytes from
        // 4096 + 768 = 4864.
        return ReadAutoTextBytesAsync((uint)(4096 + slot * 256), 220, ct);
    }

    /// <summary>
    /// Reads one 4-byte big-endian word. With segment true it sends a 0x83 request and expects a
    /// 0x83 payload below 20. Otherwise it queries the write pointer and expects a 0xE1 payload
    /// below 200000. An out-of-range value throws InvalidDataException, which callers treat as an
    /// uncertain link.
    /// </summary>
    private async Task<uint> ReadFontContextWordAsync(
        bool segment, CancellationToken ct)
    {
        var request = segment
            ? CC3DFrameCodec.EncodeRequest(0x83, [0, 0, 0, 1])
            : CC3DListProtocol.QueryWritePointer(false);
        var response = await QueryAsync(request, ct).ConfigureAwait(false);
        var value = BinaryPrimitives.ReadUInt32BigEndian(CC3DBoardToolsProtocol.Payload(
            segment ? (byte)0x83 : (byte)0xE1, response, 4));
        if (value >= (segment ? 20U : 200000U))
            throw new InvalidDataException("Invalid current List context.");
        return value;
    }

    public async Task ApplyDateResourceAsync(
        CC3DAutoTextResource resource, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(resource);
        var slot = resource.Slot;
        var header = resource.Header;
        var font = resource.Font;
        var glyphs = resource.Glyphs;
        // Besides being idle, the board must not be under offline control before its text
        // resources are replaced.
        await RequireIdleAsync(ct, true).ConfigureAwait(false);
        await CheckCommandErrorsAsync(true, ct).ConfigureAwait(false);
        // Logs the header being replaced; it is not used to restore anything.
        var oldHeader = await ReadAutoTextHeaderAsync(slot, ct).ConfigureAwait(false);
        _audit?.Invoke("Previous resident AutoText header slot=" + slot +
                       " " + Convert.ToHexString(oldHeader));
        // Saves the list write pointer and segment so the finally block can put them back after
        // the resource writes move them.
        var oldPointer = await ReadFontContextWordAsync(false, ct).ConfigureAwait(false);
        var oldSegment = await ReadFontContextWordAsync(true, ct).ConfigureAwait(false);
        // Comparing against this count later shows whether any write was attempted in this call; a
        // failure before the first write needs no restore.
        var writesBefore = WriteAttempts;
        Exception? primary = null;
        try
        {
            // Points list writes at segment 12 + slot; that is where the font records go.
            await WriteAsync(CC3DListProtocol.SelectWriteSegment(12 + slot, false), ct).ConfigureAwait(false);
            await CheckCommandErrorsAsync(false, ct).ConfigureAwait(false);
            for (var first = 0; first < font.Length; first += 64)
            {
                // Sends the font frames in batches of 64 concatenated frames, and checks for
                // command errors after each batch.
                await WriteAsync(CC3DFrameCodec.ConcatFrames(font.Skip(first).Take(64).ToArray()), ct).ConfigureAwait(false);
                await CheckCommandErrorsAsync(false, ct).ConfigureAwait(false);
            }

            var wrote = await QueryAsync(CC3DListProtocol.QueryWritePointer(false), ct).ConfigureAwait(false);
            // After the font, the write pointer must be ((12 + slot) * 10000 + font.Length) mod
            // 200000. For slot 1 with 150 font records that is 130150. Any other value means
            // records were lost or duplicated.
            if (BinaryPrimitives.ReadUInt32BigEndian(CC3DBoardToolsProtocol.Payload(0xE1, wrote, 4)) !=
                (uint)((12 + slot) * 10000 + font.Length) % 200000U)
            {
                throw new CC3DBoardToolException("字形记录数量未对上，资源尚未保存。", wrote);
            }

            foreach (var glyph in glyphs)
            {
                // Writes one character entry, then reads its 8 bytes back from 6144 + slot * 2048
                // + character * 8. The bytes must equal the big-endian pointer (U32), width (I16)
                // and height (I16) exactly.
                await WriteAsync(CC3DAutoTextProtocol.Character(
                    slot, glyph.Character, glyph.Pointer, glyph.Width, glyph.Height), ct).ConfigureAwait(false);
                await CheckCommandErrorsAsync(false, ct).ConfigureAwait(false);
                var readBack = await ReadAutoTextBytesAsync(
                    (uint)(6144 + slot * 2048) + glyph.Character * 8U, 8, ct).ConfigureAwait(false);
                var expected = new CC3DPayloadWriter()
                    .U32(glyph.Pointer).I16(glyph.Width).I16(glyph.Height).ToArray();
                if (!readBack.AsSpan().SequenceEqual(expected))
                    throw new CC3DBoardToolException("字符表读回不一致，资源尚未保存。", readBack);
            }

            // Identity map: byte n maps to n. It goes out as eight 32-byte writes at slot * 256 +
            // first, with one error check after all eight, and is read back in full from 26880 +
            // slot * 256.
            var map = Enumerable.Range(0, 256).Select(n => (byte)n).ToArray();
            for (var first = 0; first < 256; first += 32)
            {
                await WriteAsync(CC3DAutoTextProtocol.SerialMap(
                    slot * 256 + first, map.AsSpan(first, 32)), ct).ConfigureAwait(false);
            }
            await CheckCommandErrorsAsync(false, ct).ConfigureAwait(false);
            var mapped = await ReadAutoTextBytesAsync(
                (uint)(26880 + slot * 256), 256, ct).ConfigureAwait(false);
            if (!mapped.AsSpan().SequenceEqual(map))
                throw new CC3DBoardToolException("字符映射读回不一致，资源尚未保存。", mapped);

            // The header goes last, so it is written only after the font, character table and map
            // have all been verified.
            await WriteAsync(CC3DAutoTextProtocol.Header(slot, header), ct).ConfigureAwait(false);
            await CheckCommandErrorsAsync(false, ct).ConfigureAwait(false);
            var readHeader = await ReadAutoTextHeaderAsync(slot, ct).ConfigureAwait(false);
            if (!readHeader.AsSpan().SequenceEqual(header))
                throw new CC3DBoardToolException("日期模板读回不一致，资源尚未保存。", readHeader);
        }
        catch (Exception ex)
        {
            primary = ex;
            // A malformed or unexpected reply leaves the board state unknown, which later
            // suppresses the context restore.
            if (ex is InvalidDataException or CC3DProtocolException) WireUncertain = true;
            throw;
        }
        finally
        {
            // Restores the saved segment and pointer on both success and failure, but only if a
            // write was attempted.
            if (WriteAttempts > writesBefore)
            {
                // Skips the restore when the link is uncertain or the first failure was an I/O
                // error or timeout, so no further commands go out over a bad link.
                if (!WireUncertain && primary is not IOException and not TimeoutException)
                {
                    try
                    {
                        // The restore uses its own 8-second token instead of ct, so it still runs
                        // after the caller cancels.
                        using var cleanup = new CancellationTokenSource(TimeSpan.FromSeconds(8));
                        await WriteAsync(CC3DListProtocol.SelectWriteSegment(
                            checked((int)oldSegment), false), cleanup.Token).ConfigureAwait(false);
                        await WriteAsync(CC3DListProtocol.SetWritePointer(
                            oldPointer, false), cleanup.Token).ConfigureAwait(false);
                        await CheckCommandErrorsAsync(false, cleanup.Token).ConfigureAwait(false);
                        var restoredSegment = await ReadFontContextWordAsync(true, cleanup.Token).ConfigureAwait(false);
                        // The segment is compared first. The pointer is read only if the segment
                        // matches, and a mismatch in either one becomes a restore failure.
                        var restoredPointer = restoredSegment == oldSegment
                            && await ReadFontContextWordAsync(false, cleanup.Token).ConfigureAwait(false) == oldPointer;
                        if (!restoredPointer)
                            throw new InvalidDataException("List context restore readback mismatch.");
                    }
                    catch (Exception restore)
                    {
                        if (restore is InvalidDataException or CC3DProtocolException) WireUncertain = true;
                        _audit?.Invoke("AutoText context restore failed: " + restore);
                        // After a successful install, a restore failure is thrown to the caller.
                        // If the install had already failed, the restore error is attached to that
                        // exception's Data and the original exception keeps propagating.
                        if (primary is null) throw;
                        primary.Data["AutoTextRestoreFailure"] = restore.ToString();
                    }
                }
                else
                {
                    _audit?.Invoke("AutoText context not restored because the link state is uncertain; no command replay.");
                }
            }
        }
    }

    /// <summary>
    /// Set by any transport error, empty or oversized reply, or failed context readback. No code
    /// here clears it.
    /// </summary>
    internal bool WireUncertain { get; private set; }

    /// <summary>
    /// Incremented before each write is sent, so a write whose transport call threw is still
    /// counted.
    /// </summary>
    internal int WriteAttempts { get; private set; }

    /// <summary>
    /// The three arm flags are set in order by ArmOfflineAsync, so after a failure a caller can
    /// tell whether the request was sent, accepted, and followed by a selection read.
    /// </summary>
    internal bool ArmRequestAttempted { get; private set; }

    internal bool ArmAcknowledged { get; private set; }

    internal bool ArmSelectionObserved { get; private set; }

    public CC3DBoardToolsSession(
        ICC3DUsbTransport transport,
        Action<string>? audit = null,
        bool allowArm = false,
        Func<CancellationToken, Task>? beforeArm = null)
    {
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
        _audit = audit;
        _allowArm = allowArm;
        _beforeArm = beforeArm;
    }

    /// <summary>
    /// Sends the request and reads at most 512 bytes, passing 2000 as the transport timeout
    /// argument. Any transport exception, a zero or negative count, or a count above the buffer
    /// size marks the link uncertain and throws. Otherwise the buffer is trimmed to the bytes
    /// received.
    /// </summary>
    internal async Task<byte[]> QueryAsync(byte[] request, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var response = new byte[512];
        _audit?.Invoke("Request " + Convert.ToHexString(request));
        int count;
        try
        {
            count = await _transport.TransactEp6FirstAsync(
                request, response, 0, response.Length, 2000, ct).ConfigureAwait(false);
        }
        catch
        {
            WireUncertain = true;
            throw;
        }
        if (count <= 0)
        {
            WireUncertain = true;
            // The message names the request's first byte as the command code.
            throw new TimeoutException($"No CC3D response for 0x{request[0]:X2}.");
        }
        if (count > response.Length)
        {
            WireUncertain = true;
            throw new InvalidDataException("CC3D returned an invalid response count.");
        }
        Array.Resize(ref response, count);
        _audit?.Invoke("Response " + Convert.ToHexString(response));
        return response;
    }

    internal async Task WriteAsync(byte[] request, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        WriteAttempts++;
        _audit?.Invoke("Write " + Convert.ToHexString(request));
        try { await _transport.WriteEp2Async(request, ct).ConfigureAwait(false); }
        catch { WireUncertain = true; throw; }
    }

    /// <summary>
    /// If the RTC payload word is all ones, it reads detailed status, plus a follow-up query when
    /// the status requires one, so that state reaches the audit log. It still parses and returns
    /// the original RTC response.
    /// </summary>
    public async Task<DateTimeOffset> ReadRtcAsync(CancellationToken ct)
    {
        var response = await QueryAsync(CC3DBoardToolsProtocol.ReadRtc(), ct)
            .ConfigureAwait(false);
        if (CC3DBigEndian.ReadUInt32(CC3DBoardToolsProtocol.Payload(0x91, response, 4)) == uint.MaxValue)
        {
            var status = await QueryAsync(CC3DListProtocol.QueryDetailedStatus(),
                ct).ConfigureAwait(false);
            if (CC3DListProtocol.DecodeDetailedStatus(status, status.Length)
                .RequiresListErrorFollowup)
            {
                await QueryAsync(CC3DListProtocol.QueryDetailedStatus(),
                    ct).ConfigureAwait(false);
            }
        }
        return CC3DBoardToolsProtocol.ParseRtc(response);
    }

    public async Task<DateTimeOffset> SetRtcAsync(
        DateTimeOffset instant, CancellationToken ct)
    {
        var confirmation = await QueryAsync(
            CC3DBoardToolsProtocol.SetRtc(instant), ct).ConfigureAwait(false);
        CC3DBoardToolsProtocol.ParseSetRtc(confirmation);
        var observed = await ReadRtcAsync(ct).ConfigureAwait(false);
        // Accepts the readback when it is within 5 seconds of the requested instant in either
        // direction.
        if (Math.Abs((observed - instant).TotalSeconds) > 5)
            throw new InvalidDataException("RTC readback differs from the requested UTC time.");
        return observed;
    }

    public async Task<CC3DOfflineProgress> ReadOfflineProgressAsync(
        CancellationToken ct)
    {
        var response = await QueryAsync(
            CC3DBoardToolsProtocol.Offline(CC3DOfflineAction.Status, 0), ct)
            .ConfigureAwait(false);
        return CC3DBoardToolsProtocol.ParseOfflineProgress(response);
    }

    public async Task<CC3DOfflineSelection> ReadOfflineSelectionAsync(
        CancellationToken ct)
    {
        var response = await QueryAsync(
            CC3DBoardToolsProtocol.Offline(CC3DOfflineAction.Selection, 0),
            ct).ConfigureAwait(false);
        return CC3DBoardToolsProtocol.ParseOfflineSelection(response);
    }

    public async Task<CC3DOfflineSelection> SelectOfflineSlotAsync(
        uint slot, CancellationToken ct)
    {
        var request = CC3DBoardToolsProtocol.Offline(CC3DOfflineAction.SelectSlot, slot);
        var response = await QueryAsync(request, ct).ConfigureAwait(false);
        CC3DBoardToolsProtocol.ParseOfflineResult(response);
        var observed = await ReadOfflineSelectionAsync(ct)
            .ConfigureAwait(false);
        // The set call succeeding is not enough; the board must report the requested host slot
        // when read back.
        if (observed.HostSlot != slot)
            throw new InvalidDataException("The board did not retain the selected offline slot.");
        return observed;
    }

    public async Task<CC3DOfflineSelection> DisarmOfflineAsync(
        CancellationToken ct)
    {
        var response = await QueryAsync(CC3DBoardToolsProtocol.Offline(
            CC3DOfflineAction.Disarm, 0), ct).ConfigureAwait(false);
        CC3DBoardToolsProtocol.ParseOfflineResult(response);
        // Returns whatever selection the board reports, without comparing it to an expected state.
        return await ReadOfflineSelectionAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Arms offline control, only in a session opened for arming; the owner's check runs just
    /// before the request. The arm counts as acknowledged once the board accepts it, and the
    /// selection read after it is returned.
    /// </summary>
    public async Task<CC3DOfflineSelection> ArmOfflineAsync(
        CancellationToken ct)
    {
        if (!_allowArm)
            throw new InvalidOperationException("This board tools session may not arm offline control.");
        await RequireIdleAsync(ct).ConfigureAwait(false);
        if (_beforeArm is not null) await _beforeArm(ct).ConfigureAwait(false);
        // Set before the query, so a failed or timed-out exchange still records that the arm may
        // have reached the board.
        ArmRequestAttempted = true;
        var response = await QueryAsync(CC3DBoardToolsProtocol.Offline(
            CC3DOfflineAction.Arm, 0), ct).ConfigureAwait(false);
        CC3DBoardToolsProtocol.ParseOfflineResult(response);
        ArmAcknowledged = true;
        var selection = await ReadOfflineSelectionAsync(ct).ConfigureAwait(false);
        ArmSelectionObserved = true;
        return selection;
    }

    public async Task SetOfflineWorkLimitAsync(
        uint limit, CancellationToken ct)
    {
        // No readback; only the command's immediate result is parsed.
        var response = await QueryAsync(CC3DBoardToolsProtocol.Offline(
            CC3DOfflineAction.SetWorkLimit, limit), ct).ConfigureAwait(false);
        CC3DBoardToolsProtocol.ParseOfflineResult(response);
    }

    public async Task<CC3DPdmSettings> ReadPdmAsync(
        ushort channel, CancellationToken ct)
    {
        var response = await QueryAsync(
            CC3DBoardToolsProtocol.ReadPdm(channel), ct).ConfigureAwait(false);
        return CC3DBoardToolsProtocol.ParsePdm(response, channel);
    }

    public async Task<CC3DPdmSettings> SetPdmAsync(
        ushort channel, ushort divider, CancellationToken ct)
    {
        var request = CC3DBoardToolsProtocol.SetPdm(channel, divider);
        await RequireIdleAsync(ct).ConfigureAwait(false);
        await CheckCommandErrorsAsync(true, ct).ConfigureAwait(false);
        await WriteAsync(request, ct).ConfigureAwait(false);
        await CheckCommandErrorsAsync(false, ct).ConfigureAwait(false);
        var observed = await ReadPdmAsync(channel, ct).ConfigureAwait(false);
        // Accepts only an exact divider match on the channel read back.
        if (observed.Divider != divider)
            throw new InvalidDataException("PDM divider readback mismatch.");
        return observed;
    }

    public async Task SetAnalogCalibrationNodeAsync(
        short table, short node, int value, CancellationToken ct)
    {
        // Builds the request before touching the board. No readback follows, only the error
        // checks.
        var request = CC3DBoardToolsProtocol.SetAnalogCalibrationNode(table, node, value);
        await RequireIdleAsync(ct).ConfigureAwait(false);
        await CheckCommandErrorsAsync(true, ct).ConfigureAwait(false);
        await WriteAsync(request, ct).ConfigureAwait(false);
        await CheckCommandErrorsAsync(false, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Queries task status and then VM status. It refuses if marking is busy or the VM is busy or
    /// waiting. When requireHostOwnership is set, it also refuses while offline control owns the
    /// board.
    /// </summary>
    internal async Task RequireIdleAsync(
        CancellationToken ct, bool requireHostOwnership = false)
    {
        var taskResponse = await QueryAsync(
            CC3DListProtocol.QueryTaskStatus(), ct).ConfigureAwait(false);
        var status = CC3DListProtocol.DecodeTaskStatus(taskResponse, taskResponse.Length);
        var vmResponse = await QueryAsync(
            CC3DListProtocol.QueryVmStatus(), ct).ConfigureAwait(false);
        var vm = CC3DListProtocol.DecodeVmStatus(vmResponse, vmResponse.Length);
        if ((status & CC3DSummaryStatus.MarkBusy) != 0 || vm.Busy || vm.Waiting)
            throw new InvalidOperationException("板卡正在执行任务，请等待结束或停止。");
        if (requireHostOwnership)
        {
            var selection = await ReadOfflineSelectionAsync(ct)
                .ConfigureAwait(false);
            if (selection.OwnsBoard)
                throw new InvalidOperationException("板卡处于脱机控制，请先撤防再替换文字资源。");
        }
    }

    /// <summary>
    /// Reads detailed status and returns quietly when there is no error. When the status asks for a
    /// list-error follow-up, a second status read is logged. The exception carries the first
    /// response, and its message tells a pre-existing fault (preexisting true) from one caused by
    /// the last command.
    /// </summary>
    internal async Task CheckCommandErrorsAsync(
        bool preexisting, CancellationToken ct)
    {
        var response = await QueryAsync(
            CC3DListProtocol.QueryDetailedStatus(), ct).ConfigureAwait(false);
        var status = CC3DListProtocol.DecodeDetailedStatus(response, response.Length);
        if (!status.HasError)
            return;
        if (status.RequiresListErrorFollowup)
        {
            var followup = await QueryAsync(
                CC3DListProtocol.QueryDetailedStatus(), ct).ConfigureAwait(false);
            _audit?.Invoke("Persistent list fault " + Convert.ToHexString(followup));
        }
        throw new CC3DBoardToolException(
            preexisting ? "操作前板卡已有故障，详情已记录。" : "板卡执行本次设置失败，详情已记录。",
            response);
    }
}
