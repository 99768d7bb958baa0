namespace TELVIBEX.Window.SystemParameters;

/// <summary>
/// The field a focus calibration works in: the working field, the scale K, the calibration span
/// and the address span (calibration span / K when no XY table fixes it).
/// </summary>
internal sealed record Mm3dWizardFocusDomain(double WorkingFieldMm, double K, double CalibrationSpanMm, double AddressSpanMm);
