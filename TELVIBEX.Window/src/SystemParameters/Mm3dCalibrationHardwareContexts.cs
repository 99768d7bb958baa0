/*
 * Immutable records describe a Z calibration connection and two records that each carry one:
 * optional switch states and the pulse-per-revolution coordinate settings.
 */
namespace TELVIBEX.Window.SystemParameters;

internal sealed record Mm3dCalibrationZConnection(
    object Owner,
    string DevicePath,
    long Generation,
    bool Connected);

/// <summary>
/// Each flag defaults to null, so an unset reading stays distinct from false.
/// </summary>
internal sealed record Mm3dCalibrationZHardwareContext(
    Mm3dCalibrationZConnection Connection,
    bool? PositiveLimit = null,
    bool? Home = null,
    bool? NegativeLimit = null,
    bool? InPosition = null);

internal sealed record Mm3dCalibrationZCoordinateFrame(
    Mm3dCalibrationZConnection Connection,
    uint PulsesPerRevolution,
    float LengthPerRevolution,
    double Compensation,
    bool Reverse);
