namespace TELVIBEX.Laser.Protocol.Usb;

using System.Threading;
using TELVIBEX.Laser.Protocol;

/// <summary>
/// Overlapped EP2 submit + per-slot reap. Ring gives stable buf+OVERLAPPED; DeviceIoControl
/// owns completion for bounded submit/drain/cancel, while sync EP2 stays as the fallback.
/// </summary>
internal sealed partial class TELVIBEXSysTransport
{
    /// <summary>
    /// At most two queued EP2 writes are outstanding.
    /// </summary>
    private const int OverlappedDepth = 2;
    private OvlSlot[]? _ring;
    private int _ringHead;
    private int _ringTail;
    private int _ringCount;
    private bool _ringInit;

    private SyncEp2Slot? _syncEp2Slot;
    /// <summary>Guards the overlapped EP2 ring state.</summary>
    private readonly object _ringLock = new();
    /// <summary>
    /// Volatile because the slot writer reads it without the reset lock.
    /// </summary>
    private volatile bool _syncEp2ResetRequested;

    /// <summary>EP2 超过 16KB 时拆批：按 12B 帧对齐分块依次写 EP2。</summary>
    private const int Ep2SplitThresholdBytes = 16 * 1024;

    /// <summary>542B slot holds a 38B header plus up to 504B payload.</summary>
    private const int OverlappedSlotBytes = 542; // 38+504
    /// <summary>
    /// Used both for reaping queued writes and as the synchronous EP2 write timeout.
    /// </summary>
    private const int ReapTimeoutMs = 5000;
    /// <summary>
    /// Poll slice for reaping a queued write; cancellation is checked between slices.
    /// </summary>
    private const int ReapPollSliceMs = 100;
}
