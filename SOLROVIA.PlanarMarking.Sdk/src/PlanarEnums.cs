namespace SOLROVIA.PlanarMarking.Sdk;

/// <summary>
/// Error codes of the in-memory workspace; PlanarWorkspaceState.Error gives each its message.
/// </summary>
public enum PlanarWorkspaceErrorCode
{
    None,
    NotInitialized,
    Disposed,
    InvalidState,
    EntityNotFound,
    NameConflict,
    QuotaExceeded,
    InvalidIndex,
    NotAGroup,
    FillSnapshotMissing,
    ProfileNameNotFound,
    TextSequenceNotConfigured,
    NumericOverflow,
    InvalidDocument,
    UnsupportedFormat,
}

public enum PlanarDeviceState
{
    Disconnected,
    Ready,
    Previewing,
    Marking,
    Faulted,
}

public enum MarkOperationState
{
    Accepted,
    Executing,
    Completed,
    Cancelled,
    Stopped,
    Faulted,
}

public enum PlanarZAxisOperationState
{
    Unknown,
    Homing,
    Moving,
    Completed,
    Stopped,
    Faulted,
}

/// <summary>Axes the diagnostic reads address: the two galvo axes and the onboard Z axis.</summary>
public enum AxisId
{
    X,
    Y,
    Z,
}

public enum ImagePixelFormat
{
    Gray8,
    Rgb24,
    Rgba32,
}

public enum ImageDitherMode
{
    None,
    Ordered2x2,
    Ordered4x4,
}

/// <summary>Mask8 holds one coverage byte per pixel; Rgba32 four bytes in red, green, blue, alpha order.</summary>
public enum PreviewPixelFormat
{
    Mask8,
    Rgba32,
}

public enum TextHorizontalAlignment
{
    Start,
}

public enum TextVerticalAlignment
{
    Baseline,
}

public enum TextFlowDirection
{
    Default,
    LeftToRight,
    RightToLeft,
    TopToBottom,
}

public enum EntityKind
{
    Text,
    Circle,
    Curve,
    PointSet,
    TimedPause,
    EmbeddedImage,
    EncodedGraphic,
    ArcText,
    Group,
}

public enum ArcTextDirection
{
    Clockwise,
    CounterClockwise,
}

/// <summary>
/// The order follows the encoders' own switch. ProductBarcodeEncoder tests the ranges
/// Codabar..Itf and Code128A..Ean128C, so those members stay together in this order.
/// </summary>
public enum EncodedGraphicFormat
{
    QrCodeModel2,
    MicroQrCode,
    Aztec,
    DataMatrixEcc000140,
    DataMatrixEcc200,
    DataMatrixGs1,
    Pdf417,
    Pdf417Truncated,
    MicroPdf417,
    MaxiCode,
    Code128,
    Ean128,
    Ucc128,
    Code39,
    Code39Ascii,
    Code39FullAscii,
    Code93,
    Codabar,
    Msi,
    Plessey,
    Code25,
    Itf,
    Fim,
    Ean13,
    Ean8,
    UpcA,
    UpcE,
    Ean13Plus2,
    Ean13Plus5,
    Ean8Plus2,
    Ean8Plus5,
    UpcAPlus2,
    UpcAPlus5,
    UpcEPlus2,
    UpcEPlus5,
    UserDefined,
    Code128A,
    Code128B,
    Code128C,
    Ean128A,
    Ean128B,
    Ean128C,
}

public enum EncodedChecksumMode
{
    Include,
    Omit,
}

public enum ValidationSeverity
{
    Error,
    Warning,
}

/// <summary>Horizontal mirrors across a vertical line x = coordinate; Vertical across y = coordinate.</summary>
public enum MirrorDirection
{
    Horizontal,
    Vertical,
}

internal enum PlanarObservationSource
{
    Calculated,
}

internal enum PlanarWorkspaceExecutionMode
{
    InMemory,
}
