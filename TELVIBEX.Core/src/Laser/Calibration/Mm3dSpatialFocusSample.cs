/*
 * Carries one sample's identifier, X and Y millimetres, and FocusS value.
 */
namespace TELVIBEX.Core.Laser.Calibration;

public sealed record Mm3dSpatialFocusSample(int Id, double Xmm, double Ymm, double FocusS);
