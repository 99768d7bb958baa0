namespace TELVIBEX.Laser.Protocol.CC3D;

/// <summary>Target-specific ECU host protocol. This is intentionally not an EZCAD opcode compatibility map.</summary>
internal enum CC3DOpcode : byte
{
    ListSetJumpSpeed = 0x00,
    ListSetMarkSpeed = 0x01,
    LaserSetDelays = 0x02,
    LaserSetTimingExtra = 0x04,
    ListHostWait = 0x24,
    GalvoSetScannerDelays = 0x03,
    ListSetFpk = 0x07,
    ListSetStandbyTiming = 0x08,
    ListLongDelay = 0x13,
    ListEnd = 0x18,
    ListSetCoordinateOffset = 0x1E,
    ListJumpAbsolute = 0x26,
    ListMarkAbsolute = 0x28,
    ListIo = 0x2A,
    ListWriteDa = 0x2B,
    /// <summary>The finite motor move-to LIST record (CC3DListProtocol.MotorMoveTo, record 47).</summary>
    DoMove = 0x2F,
    ListMarkSpot = 0x31,
    ListJump3DAbsoluteReal = 0x3C,
    ListMark3DAbsoluteReal = 0x3E,
    ListPreviewLoop = 0x4C,
    ListSelectLayerParameters = 0x4E,
    GalvoScanEnable = 0x61,
    Authenticate = 0x6B,
    NormalizedCorrectionGrid = 0x72,
    FirmwareInfo = 0x7C,
    ControllerVersion = 0x7D,
    ExecuteCurrentList = 0x86,
    ListInputPointer = 0x8B,
    IoAndMarkPhase = 0x8C,
    ListSpace = 0x8D,
    ProductSerialNumber = 0x8E,
    SummaryStatus = 0x90,
    WaitStatus = 0x93,
    GotoXY = 0x96,
    ReadIo = 0x9D,
    /// <summary>XYZ command position read: empty request, 6-byte reply (X, Y, Z as big-endian i16).</summary>
    ReadPositionHighSpeed = 0xA1,
    DetailedStatus = 0x9F,
    ReleaseWait = 0xA0,
    GalvoSetControlMode = 0xA4,
    SetListMode = 0xA7,
    DacWriteOutput = 0xAE,
    GalvoZOut = 0xB0,
    LaserSetStandbyTiming = 0xB1,
    LaserSetFpk = 0xB3,
    LaserSetMode = 0xB4,
    MotorMoveTo = 0xB7,
    MotorParameters = 0xB8,
    MotorSetFlyX = 0xBF,
    MotorSetFlyY = 0xC0,
    MotorStatus = 0xC6,
    ListSize = 0xD7,
    GotoXYZ = 0xD9,
    SetMarkingReady = 0xD1,
    SetMarkingEnd = 0xD2,
    SelectListBuffer = 0xE3,
    Abort = 0xE5,
    GuideLight = 0xEB,
    LaserDisable = 0x84,
    LaserEnable = 0x85,
    WriteIo = 0xAF,

    // The executors name these commands, but no file shows their wire bytes. They get values that
    // no known command uses, only so that the names compile; CC3DFrameCodec.EncodeRequest refuses
    // every one of them, so none ever reaches the board.
    ClearSpecificDoFlag = 0xE6,
    SetSpecificDoFlag = 0xE7,
    StoreZeroDo = 0xE8,
    UploadMp = 0xEA,
    SafetyControl = 0xF0,
    IoStatus = 0xF1,
    ListControl = 0xF2,
    ListQueueClear = 0xF5,
    GetListProcess = 0xF6,
    GalvoCall = 0xF7,
    ClearXyRecord = 0xF8,
    Mm3dCallibGo = 0xF9,
    GalvoHpenSet = 0xFA,
    PositionStreamSet = 0xFB,
    /// <summary>Pulse position of the fourth axis, which the 0xD4 position read does not carry.</summary>
    MotorPosition = 0xEC,
    // The rotary surface audit names these two among the commands a surface trace must not hold.
    VectorStartSpeed = 0xE4,
    VectorEndSpeed = 0xFD,
}

/// <summary>
/// Several bits can be set at once; for example, ProgramReady with MarkReady reads as 0x0003.
/// RtcError is bit 8, so the backing type must stay ushort.
/// </summary>
[Flags]
internal enum CC3DSummaryStatus : ushort
{
    None = 0,
    // The rotary session tolerates an idle motion fault that is only these two, but no file shows
    // their bits: they stay 0, so that tolerance never applies and the readiness check stays whole.
    Defective = 0,
    AccuracyReached = 0,
    ProgramReady = 1 << 0,
    MarkReady = 1 << 1,
    MarkEnd = 1 << 2,
    MarkBusy = 1 << 3,
    BufferFull = 1 << 4,
    ListExecutionError = 1 << 5,
    ListUnsupported = 1 << 5,
    CommandError = 1 << 6,
    CorrectionInvalid = 1 << 7,
    RtcError = 1 << 8,
}

/// <summary>
/// None is 0, so default(CC3DErrorReason) means no error.
/// </summary>
internal enum CC3DErrorReason : byte
{
    None = 0, Unsupported = 1, InvalidParameter = 2, Busy = 3, Storage = 4, Hardware = 5, ClockInvalid = 6, Authorization = 7,
}

internal enum CC3DExecutionMode
{
    RedLightPreview = 0,
    Mark = 1,
    RotaryConcurrentDarkRun = 2,
    /// <summary>An offline compilation that is checked and never sent to a board.</summary>
    Simulation = 3,
    /// <summary>Dark optical positioning (focus setup): the safety checks of a run, no emission.</summary>
    OpticalSetup = 4,
}

internal enum CC3DXYDiagnosticKind
{
    PreviousScannerDelayErrorObserved,
    PreviousScannerDelayErrorCleared,
    PositionRead,
    MoveCompleted,
    StoppedPositionRead,
    StoppedPositionUnavailable,
    CommunicationLogCreated,
    HomeCommandCompleted,
}

internal enum CC3DListMode : ushort
{
    Single = 0,
    Loop = 1,
    Automatic = 2,
}

internal enum CC3DSdUpdateMode : byte
{
    AbUpdate = 0,
    Provision = 1,
    Ufw1Migration = 2,
}

/// <summary>
/// The numbering skips 6 and 7, so map codes by explicit value, never by position.
/// </summary>
internal enum CC3DBootStatus : byte
{
    Ok = 0,
    State = 1,
    Range = 2,
    Sequence = 3,
    Crc = 4,
    Length = 5,
    Ddr = 8,
    DdrData = 9,
    FirmwareFormat = 10,
    FirmwarePolicy = 11,
    FirmwareSignature = 12,
    FirmwareKey = 13,
    Authentication = 14,
    SdIo = 15,
    SdLayout = 16,
    SdNoFallback = 17,
    SdSequence = 18,
}

internal enum CC3DFactoryOperation
{
    Status = 0,
    SdProbe = 1,
    SdRecord = 2,
    BlankCheck = 3,
    SdClear = 4,
    SdResume = 5,
    SdInitialize = 6,
}

internal enum CC3DFirmwareRuntimeKind { Unknown, MainFirmware, Bootloader }

/// <summary>
/// A and B are 0 and 1. None uses 0xFF so it cannot collide with a slot index.
/// </summary>
internal enum CC3DFirmwareSlot : byte { A = 0, B = 1, None = 0xFF }

internal enum CC3DFirmwareAuthenticationExpectation { Pass, MismatchBypass, AnyAllowed }

internal enum CC3DFirmwareUpdateStage
{
    ValidatingPackage,
    AcquiringChannel,
    IdentifyingRuntime,
    EnteringBootloader,
    PreparingSd,
    BeginningTransfer,
    TransferringData,
    Committing,
    VerifyingRuntime,
    RestartingFpga,
    WaitingForReenumeration,
    WritingAudit,
    Completed,
    Failed,
}

/// <summary>
/// Values start at 1, so default(CC3DSdPrepareStage) is not a named stage.
/// </summary>
internal enum CC3DSdPrepareStage : byte
{
    Accepted = 1,
    Initialize = 2,
    Superblock = 3,
    SlotAHeader = 4,
    SlotBHeader = 5,
    SlotAVerify = 6,
    SlotBVerify = 7,
    Select = 8,
    SlotPackageHeader = 9,
    SlotRead = 10,
    SlotDdrWrite = 11,
    SlotDdrCheck = 12,
    SlotFormat = 13,
    SlotSha256 = 14,
    SlotP256 = 15,
    SlotResult = 16,
    SdIoError = 17,
}

/// <summary>
/// Unchecked is 0xFF, outside the 0 to 3 verdict range.
/// </summary>
internal enum CC3DAuthVerdict : byte
{
    Pass = 0,
    NoChip = 1,
    Mismatch = 2,
    Internal = 3,
    Unchecked = 0xFF,
}

/// <summary>
/// Rounding away from zero turns 2.5 into 3 and -2.5 into -3, while truncation gives 2 and -2. The
/// default is RoundAwayFromZero.
/// </summary>
public enum CC3DFocusSignalQuantization
{
    RoundAwayFromZero = 0,
    TruncateTowardZero = 1,
}

internal enum CC3DOfflineAction : byte
{
    Disarm = 0,
    Arm = 1,
    Status = 2,
    SetWorkLimit = 3,
    SelectSlot = 4,
    Selection = 5,
    ProgramFile = 6,
}

internal enum CC3DOfflineState : byte
{
    Idle = 0,
    WaitTrigger = 1,
    Feeding = 2,
    Draining = 3,
    Error = 4,
    WaitRelease = 5,
}

public enum CC3DUvTimingMode
{
    LegacyPowerDuty = 0,
    IndependentPulse = 1,
    IndependentCw = 2,
}

/// <summary>
/// Backed by ushort; Ok = 0 is the only success value.
/// </summary>
public enum Mm3dGridDownloadStatus : ushort
{
    Ok = 0,
    State = 1,
    Parameter = 2,
    Offset = 3,
    Parse = 4,
    Crc = 5,
    Hardware = 6,
}
