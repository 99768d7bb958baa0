namespace TELVIBEX.Laser.Protocol.CC3D;

internal sealed partial class CC3DFirmwareUpdateService
{
    /// <summary>
    /// BEGIN, every DATA chunk in sequence, then COMMIT. A recoverable failure before COMMIT
    /// (recoverable Boot status, timeout, I/O) drains EP6 and restarts the stream from BEGIN, at most
    /// MaximumStreamRecoveries times. COMMIT is never resent: once it is out the update is commit
    /// critical, and a lost COMMIT reply is settled only by proving the new firmware runs.
    /// </summary>
    private async Task<TransferOutcome> TransferPackageAsync(
        ICC3DUsbTransport transport,
        CC3DFirmwareUpdateRequest request,
        CC3DSdPrepareResponse prepare,
        CancellationToken token,
        PublishDelegate publish,
        CC3DFirmwareUpdateManifest manifest,
        CC3DFirmwareUpdateAuditWriter audit)
    {
        byte[] package = request.Package.Bytes;
        int attempts = 0;
        while (true)
        {
            attempts++;
            manifest.StreamAttempts = attempts;
            try
            {
                EnsureAuthorized(request.OperationLease, token);
                publish(CC3DFirmwareUpdateStage.BeginningTransfer,
                    $"UFW2 BEGIN for {package.Length} bytes into SD slot {prepare.Target}, attempt {attempts}.",
                    attempt: attempts);
                var beginResponse = await WriteReadAsync(transport,
                        CC3DFirmwareUpdateProtocol.EncodeBegin(package.Length), StreamAckTimeoutMs, token)
                    .ConfigureAwait(false);
                var begin = CC3DFirmwareUpdateProtocol.ParseBegin(beginResponse);
                RequireStreamOk("BEGIN", begin.Status);
                if (begin.ProtocolVersion != CC3DFirmwareUpdateProtocol.CurrentDownloadProtocolVersion)
                    throw new CC3DFirmwareUpdateException(
                        $"Boot download protocol {begin.ProtocolVersion} is not supported.");
                int chunkSize = ResolveChunkSize(request.RequestedChunkSize, begin.DeviceMaximumChunk);
                int chunkCount = (package.Length + chunkSize - 1) / chunkSize;
                // DATA sequences are 16 bits wide, so one stream holds at most 65536 chunks.
                if (chunkCount > ushort.MaxValue + 1)
                    throw new CC3DFirmwareUpdateException(
                        $"UFW2 needs {chunkCount} DATA chunks of {chunkSize} bytes; the sequence allows 65536.");
                publish(CC3DFirmwareUpdateStage.BeginningTransfer,
                    $"UFW2 BEGIN accepted: chunk={chunkSize} bytes, chunks={chunkCount}.", "OK", beginResponse,
                    0, chunkCount, attempts);

                for (int index = 0; index < chunkCount; index++)
                {
                    token.ThrowIfCancellationRequested();
                    int offset = index * chunkSize;
                    int length = Math.Min(chunkSize, package.Length - offset);
                    var sequence = (ushort)index;
                    var dataResponse = await WriteReadAsync(transport,
                            CC3DFirmwareUpdateProtocol.EncodeData(sequence, package.AsSpan(offset, length),
                                index == chunkCount - 1),
                            StreamAckTimeoutMs, token)
                        .ConfigureAwait(false);
                    var data = CC3DFirmwareUpdateProtocol.ParseData(dataResponse);
                    RequireStreamOk("DATA", data.Status);
                    // An OK reply echoes the chunk's own sequence; anything else means the stream is
                    // out of step and has to start over.
                    if (data.SequenceOrExpected != sequence)
                        throw new RecoverableFirmwareStreamException(
                            $"UFW2 DATA {sequence} was acknowledged as {data.SequenceOrExpected}.");
                    publish(CC3DFirmwareUpdateStage.TransferringData,
                        $"UFW2 DATA {index + 1}/{chunkCount}.", "PROGRESS", default,
                        index + 1, chunkCount, attempts);
                    if (request.DataPacingMilliseconds > 0)
                        await _delayAsync(TimeSpan.FromMilliseconds(request.DataPacingMilliseconds), token)
                            .ConfigureAwait(false);
                }

                EnsureAuthorized(request.OperationLease, token);
                audit.SaveAttempt(manifest);
                // From here the device may be writing the slot, so the update is commit critical
                // and nothing below observes cancellation.
                Volatile.Write(ref _commitCritical, 1);
                publish(CC3DFirmwareUpdateStage.Committing,
                    "UFW2 COMMIT sent; the controller verifies and writes the SD slot. Keep power applied.",
                    "INFO", default, chunkCount, chunkCount, attempts, true);
                byte[] commitResponse;
                try
                {
                    commitResponse = await WriteReadAsync(transport,
                            CC3DFirmwareUpdateProtocol.EncodeCommit(request.Package.Crc32), CommitTimeoutMs,
                            CancellationToken.None)
                        .ConfigureAwait(false);
                }
                catch (TimeoutException)
                {
                    // The reply was lost. Only a running main firmware of the package's version,
                    // with authentication as expected, proves the commit.
                    var reconciled = await TryReconcileCommittedRuntimeAsync(transport, request, publish)
                        .ConfigureAwait(false);
                    if (reconciled is null) throw;
                    return new TransferOutcome(chunkSize, chunkCount, attempts, true, string.Empty, reconciled);
                }
                var commit = CC3DFirmwareUpdateProtocol.ParseCommit(commitResponse);
                if (commit.Status != CC3DBootStatus.Ok)
                    ThrowBootStatus("UFW2 COMMIT", commit.Status);
                if (commit.CalculatedCrc32 != request.Package.Crc32)
                    throw new CC3DFirmwareUpdateException(
                        $"UFW2 COMMIT CRC32 0x{commit.CalculatedCrc32:X8} differs from the package's 0x{request.Package.Crc32:X8}.");
                publish(CC3DFirmwareUpdateStage.Committing,
                    "UFW2 COMMIT accepted.", "OK", commitResponse, chunkCount, chunkCount, attempts, true);
                return new TransferOutcome(chunkSize, chunkCount, attempts, false,
                    Convert.ToHexString(commitResponse), null);
            }
            catch (Exception exception) when (
                Volatile.Read(ref _commitCritical) == 0 && IsRecoverable(exception) &&
                attempts <= request.MaximumStreamRecoveries && !token.IsCancellationRequested)
            {
                publish(CC3DFirmwareUpdateStage.TransferringData,
                    $"UFW2 stream attempt {attempts} failed ({exception.Message}); restarting from BEGIN.",
                    "RETRY", default, 0, 0, attempts);
                await RecoveryDelayAsync(transport, token).ConfigureAwait(false);
            }
        }
    }
}
