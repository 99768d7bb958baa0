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
        var target = PulseSetupUnitIndex == 1 ? PulseSetupValue * 360.0 : PulseSetupValue;
        var ratio = IsRotaryAxis && ReductionRatio > 1e-9 ? ReductionRatio : 1.0;
        var basePulses = PulsesPerRevolution * ratio;
        if (!double.IsFinite(target) || target <= 0 || !(basePulses > 0))
        {
            ServoStatus = Tr.T("RotCal_Status_NoValidScale");
            return;
        }

        var scale = target / basePulses;
        ScaleCompensation = scale;
        _correctionBaselineScale = scale;
        CorrectionCalculatedScale = scale;
        ServoStatus = Tr.T("Servo_Applied");
    }
}
