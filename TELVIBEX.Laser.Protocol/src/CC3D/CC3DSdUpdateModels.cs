/*
 * Immutable value types hold the decoded fields of each device reply in an SD firmware update:
 * identity, preparation reply and progress, begin, data and commit replies, and authentication
 * status. The identity and preparation reply also keep the raw response bytes next to the decoded
 * fields.
 */
namespace TELVIBEX.Laser.Protocol.CC3D;

internal readonly record struct CC3DFirmwareIdentity(
    CC3DFirmwareRuntimeKind Runtime,
    byte BootVersion,
    ReadOnlyMemory<byte> RawResponse);

internal readonly record struct CC3DSdPrepareResponse(
    CC3DBootStatus Status,
    CC3DSdUpdateMode Mode,
    CC3DFirmwareSlot Target,
    CC3DFirmwareSlot Fallback,
    uint NextSequence,
    ReadOnlyMemory<byte> RawResponse);

internal readonly record struct CC3DSdPrepareProgress(
    CC3DSdPrepareStage Stage,
    byte Attempt,
    uint Detail);

internal readonly record struct CC3DFirmwareBeginResponse(
    CC3DBootStatus Status,
    byte ProtocolVersion,
    byte DeviceMaximumChunk);

internal readonly record struct CC3DFirmwareDataResponse(
    CC3DBootStatus Status,
    ushort SequenceOrExpected);

internal readonly record struct CC3DFirmwareCommitResponse(
    CC3DBootStatus Status,
    uint CalculatedCrc32);

internal readonly record struct CC3DAuthStatus(
    CC3DAuthVerdict RawVerdict,
    bool ControlAllowed,
    byte Flags)
{
    /// <summary>
    /// True only when all three conditions hold: the verdict is Mismatch, control is allowed, and
    /// bit 1 (mask 2) of Flags is set. For example, Flags 0x03 yields true, while Flags 0x01 yields
    /// false even when the other two conditions are met.
    /// </summary>
    internal bool IsDebugMismatchBypass =>
        RawVerdict == CC3DAuthVerdict.Mismatch &&
        ControlAllowed &&
        (Flags & 2) != 0;
}
