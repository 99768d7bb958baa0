/*
 * Builds request frames and parses response payloads for a firmware update exchange: identity
 * probes, a version query, the bootloader handoff, SDU1 prepare, UFW2 begin/data/commit, an
 * authentication query and a cold restart. Each encoder passes an opcode and payload to
 * CC3DFrameCodec.EncodeRequest, with multi-byte fields written through CC3DPayloadWriter. Each
 * parser checks the exact length and any fixed marker bytes, throws InvalidDataException on a
 * mismatch, and reads multi-byte fields big-endian. The class holds no mutable state, so callers
 * decide the order of requests; ParsePrepareProgress also needs a boot version supplied by the
 * caller.
 */
using System;
using System.Buffers.Binary;
using System.IO;

namespace TELVIBEX.Laser.Protocol.CC3D;

/// <summary>
/// CC3D UFW2/SDU1 payload encode and parse helpers.
/// </summary>
internal static class CC3DFirmwareUpdateProtocol
{
    internal const byte EnterBootloaderOpcode = 0x7B;
    internal const byte FirmwareBeginOpcode = 0x78;
    internal const byte FirmwareDataOpcode = 0x7E;
    internal const byte FirmwareCommitOpcode = 0x7F;
    internal const byte FirmwareInfoOpcode = 0x7C;
    internal const byte IdentityOpcode = 0x7D;
    internal const byte AuthenticationOpcode = 0x6B;
    internal const byte ColdRestartOpcode = 0xE9;
    internal const byte MinimumBootVersion = 0x02;
    /// <summary>
    /// ParsePrepareProgress rejects progress frames when the caller's boot version is below this
    /// value.
    /// </summary>
    internal const byte PrepareProgressBootVersion = 0x03;
    /// <summary>
    /// A leading status byte with this value marks a progress frame rather than a final result.
    /// </summary>
    internal const byte PrepareProgressStatus = 0x7F;
    internal const byte CurrentDownloadProtocolVersion = 0x01;
    /// <summary>
    /// Upper bound on the data bytes per DATA request, enforced by EncodeData.
    /// </summary>
    internal const int MaximumDataChunk = 248;
    internal const int DefaultDataChunk = 124;

    internal static byte[] EncodeUniversalIdentityProbe() =>
        CC3DFrameCodec.EncodeRequest(IdentityOpcode, [0x00, 0x00]);

    internal static byte[] EncodeBootIdentityProbe() =>
        CC3DFrameCodec.EncodeRequest(IdentityOpcode, ReadOnlySpan<byte>.Empty);

    internal static byte[] EncodeFirmwareVersionQuery() =>
        CC3DFrameCodec.EncodeRequest(FirmwareInfoOpcode, ReadOnlySpan<byte>.Empty);

    internal static byte[] EncodeEnterBootloader() =>
        CC3DFrameCodec.EncodeRequest(EnterBootloaderOpcode, ReadOnlySpan<byte>.Empty);


    /// <summary>
    /// PREPARE reuses the FirmwareInfo opcode and is told apart only by the ASCII "SDU1" payload.
    /// </summary>
    internal static byte[] EncodePrepareSdu1() =>
        CC3DFrameCodec.EncodeRequest(FirmwareInfoOpcode, "SDU1"u8);

    internal static byte[] EncodeBegin(int completePackageLength)
    {
        // Accepts 108 through 262248 inclusive, as long as the value is a multiple of 4. For
        // example, 108 passes, while 110 fails because 110 & 3 = 2. After this check the checked
        // cast to uint cannot overflow.
        if (completePackageLength is < 108
            or > 262248 || (completePackageLength & 0b11) != 0)
            throw new ArgumentOutOfRangeException(nameof(completePackageLength),
                "Complete UFW2 length must be valid and 4-byte aligned.");
        return CC3DFrameCodec.EncodeRequest(FirmwareBeginOpcode,
            new CC3DPayloadWriter().U32(checked((uint)completePackageLength)).ToArray());
    }

    internal static byte[] EncodeData(ushort sequence, ReadOnlySpan<byte> data, bool isLastChunk)
    {
        // Each chunk carries 1 to 248 data bytes, so the payload, including its 2-byte sequence
        // prefix, is at most 250 bytes.
        if (data.Length is < 1 or > MaximumDataChunk) throw new ArgumentOutOfRangeException(nameof(data));
        // Only the final chunk may have a length that is not a multiple of 4. For example, 125
        // bytes is allowed as the last chunk but is rejected anywhere else.
        if (!isLastChunk && (data.Length & 0b11) != 0)
            throw new ArgumentException("Every non-final UFW2 DATA chunk must be 4-byte aligned.", nameof(data));
        return CC3DFrameCodec.EncodeRequest(FirmwareDataOpcode,
            new CC3DPayloadWriter().U16(sequence).Bytes(data).ToArray());
    }

    /// <summary>
    /// Sends the CRC32 of the whole package as a u32, which the COMMIT response reports a u32
    /// alongside.
    /// </summary>
    internal static byte[] EncodeCommit(uint completePackageCrc32) =>
        CC3DFrameCodec.EncodeRequest(FirmwareCommitOpcode,
            new CC3DPayloadWriter().U32(completePackageCrc32).ToArray());

    internal static byte[] EncodeAuthenticationQuery() =>
        CC3DFrameCodec.EncodeRequest(AuthenticationOpcode, ReadOnlySpan<byte>.Empty);

    /// <summary>
    /// The payload is fixed, and ParseColdRestartAck expects exactly E9 04 00 01 in reply.
    /// </summary>
    internal static byte[] EncodeColdRestart() =>
        CC3DFrameCodec.EncodeRequest(ColdRestartOpcode, [0x01, 0x00, 0x52, 0x53, 0x54, 0x31]);

    internal static CC3DFirmwareIdentity ParseIdentity(ReadOnlySpan<byte> response)
    {
        // A two-byte reply starting with 0xB1 is classed as Bootloader and carries its second
        // byte. A reply equal to MainIdentity is classed as MainFirmware. Any other reply becomes
        // Unknown instead of throwing, and the raw bytes are copied in every case.
        if (response.Length == 2 && response[0] == 0xB1)
            return new CC3DFirmwareIdentity(CC3DFirmwareRuntimeKind.Bootloader, response[1], response.ToArray());
        if (response.SequenceEqual(MainIdentity))
            return new CC3DFirmwareIdentity(CC3DFirmwareRuntimeKind.MainFirmware, 0, response.ToArray());
        return new CC3DFirmwareIdentity(CC3DFirmwareRuntimeKind.Unknown, 0, response.ToArray());
    }

    internal static uint ParseFirmwareVersion(ReadOnlySpan<byte> response)
    {
        RequireExact(response, 6, "main-firmware version");
        // The reply must begin 7C 06, followed by the value at offset 2. For example, 7C 06 00 01
        // 02 03 yields 0x00010203.
        if (response[0] != FirmwareInfoOpcode || response[1] != 0x06)
            throw new InvalidDataException("Main-firmware version response must be 7C 06 plus u32_be.");
        return BinaryPrimitives.ReadUInt32BigEndian(response.Slice(2, 4));
    }

    internal static void ParseEnterBootloaderAck(ReadOnlySpan<byte> response)
    {
        // The format is checked before the status, so a malformed reply raises
        // InvalidDataException. A well-formed reply with a nonzero status instead raises
        // CC3DFirmwareUpdateException carrying that byte. For example, "00" and "00 00" pass, "05"
        // throws with RawStatus 5, and "00 01" is treated as malformed.
        if (response.Length is < 1 or > 2 ||
            response.Length == 2 && response[1] != 0x00)
            throw new InvalidDataException("enter-Boot ACK must be status 00 with at most one zero padding byte.");
        if (response[0] != 0) throw new CC3DFirmwareUpdateException(
            "Main firmware refused the safe Boot handoff.", response[0]);
    }

    internal static CC3DSdPrepareResponse ParsePrepare(ReadOnlySpan<byte> response)
    {
        RequireExact(response, 8, "SDU1 PREPARE");
        // Any status byte not defined in CC3DBootStatus is rejected here, so this parser accepts
        // only final results.
        if (!Enum.IsDefined((CC3DBootStatus)response[0]))
            throw new InvalidDataException($"Invalid final SDU1 status 0x{response[0]:X2}; progress is not a final result.");
        // The layout is status, mode, target, fallback, then a big-endian u32 at offset 4. Mode
        // and slots are cast without checks, and they are validated only when the status is Ok;
        // non-Ok results are returned as they are.
        var result = new CC3DSdPrepareResponse((CC3DBootStatus)response[0],
            (CC3DSdUpdateMode)response[1], (CC3DFirmwareSlot)response[2], (CC3DFirmwareSlot)response[3],
            BinaryPrimitives.ReadUInt32BigEndian(response.Slice(4, 4)), response.ToArray());
        if (result.Status == CC3DBootStatus.Ok) ValidatePrepareSuccess(result);
        return result;
    }

    internal static CC3DSdPrepareProgress ParsePrepareProgress(ReadOnlySpan<byte> response, byte bootVersion)
    {
        RequireExact(response, 8, "SDU1 PREPARE progress");
        if (bootVersion < PrepareProgressBootVersion)
            throw new InvalidDataException("PREPARE progress requires Boot v3 or later; Boot v2 must return one final result.");
        // The layout is the 0x7F marker, stage, attempt, a reserved zero byte, then a big-endian
        // u32 at offset 4.
        if (response[0] != PrepareProgressStatus || response[3] != 0 ||
            !Enum.IsDefined((CC3DSdPrepareStage)response[1]))
            throw new InvalidDataException("Malformed SDU1 progress marker, stage or reserved byte.");
        var stage = (CC3DSdPrepareStage)response[1];
        byte attempt = response[2];
        // Accepted requires attempt 0, and every other stage requires attempt 1 to 3. For example,
        // Accepted with attempt 2 is rejected, and so is any other stage with attempt 0.
        if (attempt > 3 || (stage == CC3DSdPrepareStage.Accepted ? attempt != 0 : attempt == 0))
            throw new InvalidDataException("SDU1 progress attempt must be 0 for ACCEPTED or 1..3 for SD checking.");
        return new CC3DSdPrepareProgress(stage, attempt,
            BinaryPrimitives.ReadUInt32BigEndian(response.Slice(4, 4)));
    }

    internal static CC3DFirmwareBeginResponse ParseBegin(ReadOnlySpan<byte> response)
    {
        RequireExact(response, 3, "UFW2 BEGIN");
        // The status is cast without a range check; callers must inspect it.
        return new CC3DFirmwareBeginResponse((CC3DBootStatus)response[0], response[1], response[2]);
    }

    internal static CC3DFirmwareDataResponse ParseData(ReadOnlySpan<byte> response)
    {
        RequireExact(response, 3, "UFW2 DATA");
        // The status byte is followed by a big-endian u16, and the status is not checked here.
        return new CC3DFirmwareDataResponse((CC3DBootStatus)response[0], BinaryPrimitives.ReadUInt16BigEndian(response.Slice(1, 2)));
    }

    internal static CC3DFirmwareCommitResponse ParseCommit(ReadOnlySpan<byte> response)
    {
        RequireExact(response, 5, "UFW2 COMMIT");
        // The status byte is followed by a big-endian u32, and the status is not checked here.
        return new CC3DFirmwareCommitResponse((CC3DBootStatus)response[0], BinaryPrimitives.ReadUInt32BigEndian(response.Slice(1, 4)));
    }

    internal static CC3DAuthStatus ParseAuthentication(ReadOnlySpan<byte> response)
    {
        RequireExact(response, 4, "authentication status");
        if (response[0] != AuthenticationOpcode)
            throw new InvalidDataException("Authentication response must begin with opcode 0x6B.");
        // The boolean is true only when the byte is exactly 1; any other value, including 2, gives
        // false.
        return new CC3DAuthStatus((CC3DAuthVerdict)response[1], response[2] == 1, response[3]);
    }

    internal static void ParseColdRestartAck(ReadOnlySpan<byte> response)
    {
        RequireExact(response, 4, "ICAP restart ACK");
        if (response[0] != ColdRestartOpcode || response[1] != 0x04 || response[2] != 0x00 || response[3] != 0x01)
            throw new InvalidDataException("ICAP restart ACK must be E9 04 00 01.");
    }

    /// <summary>
    /// Only these five statuses count as recoverable. Range, DdrData and the firmware, SD and
    /// authentication statuses all return false.
    /// </summary>
    internal static bool IsRecoverableStreamStatus(CC3DBootStatus status) => status is
        CC3DBootStatus.State or CC3DBootStatus.Sequence or CC3DBootStatus.Crc
        or CC3DBootStatus.Length or CC3DBootStatus.Ddr;

    /// <summary>
    /// Undefined values fall through to a hex label; for example, 0x42 becomes "UNKNOWN_0x42".
    /// </summary>
    internal static string DescribeStatus(CC3DBootStatus status) => status switch
    {
        CC3DBootStatus.Ok => "OK",
        CC3DBootStatus.State => "STATE",
        CC3DBootStatus.Range => "RANGE",
        CC3DBootStatus.Sequence => "SEQUENCE",
        CC3DBootStatus.Crc => "CRC",
        CC3DBootStatus.Length => "LENGTH",
        CC3DBootStatus.Ddr => "DDR",
        CC3DBootStatus.DdrData => "DDR_DATA",
        CC3DBootStatus.FirmwareFormat => "FW_FORMAT",
        CC3DBootStatus.FirmwarePolicy => "FW_POLICY",
        CC3DBootStatus.FirmwareSignature => "FW_SIGNATURE",
        CC3DBootStatus.FirmwareKey => "FW_KEY",
        CC3DBootStatus.Authentication => "AUTH",
        CC3DBootStatus.SdIo => "SD_IO",
        CC3DBootStatus.SdLayout => "SD_LAYOUT",
        CC3DBootStatus.SdNoFallback => "SD_NO_FALLBACK",
        CC3DBootStatus.SdSequence => "SD_SEQUENCE",
        _ => $"UNKNOWN_0x{(byte)status:X2}"
    };

    private static void ValidatePrepareSuccess(CC3DSdPrepareResponse response)
    {
        uint sequence = response.NextSequence;
        // A sequence of 0 or uint.MaxValue is never accepted in a successful PREPARE.
        if (sequence is 0 or uint.MaxValue)
            throw new InvalidDataException("SDU1 returned a reserved sequence number.");
        if (response.Mode == CC3DSdUpdateMode.AbUpdate)
        {
            // AB requires two distinct real slots. For example, A/B passes, but A/A and A/None
            // throw.
            if (!IsRealSlot(response.Target) || !IsRealSlot(response.Fallback) || response.Target == response.Fallback)
                throw new InvalidDataException("SDU1 AB target/fallback selection is invalid.");
        }
        else if (response.Mode == CC3DSdUpdateMode.Provision)
        {
            // An Ok result with any mode other than AbUpdate or Provision throws, so such a result
            // is never returned.
            if (response.Target != CC3DFirmwareSlot.A || response.Fallback != CC3DFirmwareSlot.None)
                throw new InvalidDataException("SDU1 provision must target A with no fallback.");
        }
        else throw new InvalidDataException($"SDU1 returned unsupported mode 0x{(byte)response.Mode:X2}.");
    }

    private static bool IsRealSlot(CC3DFirmwareSlot slot) =>
        slot is CC3DFirmwareSlot.A or CC3DFirmwareSlot.B;

    private static void RequireExact(ReadOnlySpan<byte> response, int required, string name)
    {
        if (response.Length != required)
            throw new InvalidDataException($"{name} response must be exactly {required} bytes; got {response.Length}.");
    }

    /// <summary>
    /// ParseIdentity compares this against the whole reply byte for byte, so any extra or missing
    /// byte yields Unknown.
    /// </summary>
    private static readonly byte[] MainIdentity = [0x7D, 0x06, 0x00, 0x0C, 0x03, 0x01];
}

/// <summary>
/// Carries an optional raw status byte; ParseEnterBootloaderAck fills it with the refusing status.
/// </summary>
internal class CC3DFirmwareUpdateException(string message,
    byte? rawStatus = null, Exception? inner = null) : Exception(message, inner)
{
    internal byte? RawStatus { get; } = rawStatus;
}
