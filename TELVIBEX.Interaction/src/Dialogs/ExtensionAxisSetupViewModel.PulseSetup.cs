using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Dialogs;

public partial class ExtensionAxisSetupViewModel
{
    /// <summary>
    /// Makes the effective pulses per load revolution equal the setup value (per degree × 360) by
    /// setting the scale compensation: 10000 pulses with ratio 3 and a setup of 30600 give 1.02. The
    /// step correction then builds on the applied scale.
    /// </summary>
    private void ApplyPulseSetup()
    {
        var scale = PulseSetupScale(PulseSetupValue, PulseSetupUnitIndex, PulsesPerRevolution, ReductionRatio, IsRotaryAxis);
        if (double.IsNaN(scale))
        {
            ServoStatus = Tr.T("RotCal_Status_NoValidScale");
            return;
        }

        ScaleCompensation = scale;
        _correctionBaselineScale = scale;
        CorrectionCalculatedScale = scale;
        ServoStatus = Tr.T("Servo_Applied");
    }

    /// <summary>
    /// The scale that makes pulses × ratio × scale equal the setup value; the ratio counts only
    /// for a rotary axis. NaN when the value or the pulses give no positive scale.
    /// </summary>
    internal static double PulseSetupScale(double value, int unitIndex, uint pulsesPerRevolution,
        double reductionRatio, bool rotary)
    {
        var target = unitIndex == 1 ? value * 360.0 : value;
        var ratio = rotary && reductionRatio > 1e-9 ? reductionRatio : 1.0;
        var basePulses = pulsesPerRevolution * ratio;
        if (!double.IsFinite(target) || target <= 0 || !(basePulses > 0))
            return double.NaN;
        return target / basePulses;
    }
}
