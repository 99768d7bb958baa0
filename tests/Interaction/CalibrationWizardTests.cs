using TELVIBEX.Interaction.Tools.Laser;
using Xunit;

namespace TELVIBEX.Tests.Interaction;

/// <summary>
/// The legacy galvo calibration wizard: two focus stages on the Z focus page, then the XY frame
/// and edge stages on the XY page.
/// </summary>
public class CalibrationWizardTests
{
    [Fact]
    public void NextAdvancesThroughTheStagesAndBackReturnsNoFurtherThanTheFirst()
    {
        var wizard = new CalibrationWizardViewModel(300);
        Assert.Equal(1, wizard.CurrentStage);
        Assert.False(wizard.CanGoBack);
        Assert.Same(wizard.Step1VM, wizard.CurrentPage);

        wizard.NextCommand.Execute(null);
        Assert.Equal(2, wizard.CurrentStage);
        Assert.True(wizard.Step1VM.IsSampleStageActive);
        wizard.NextCommand.Execute(null);
        Assert.Equal(3, wizard.CurrentStage);
        Assert.Same(wizard.Step2VM, wizard.CurrentPage);
        Assert.True(wizard.Step2VM.IsFrameStageActive);

        wizard.BackCommand.Execute(null);
        Assert.Equal(2, wizard.CurrentStage);
        Assert.Same(wizard.Step1VM, wizard.CurrentPage);
        wizard.BackCommand.Execute(null);
        wizard.BackCommand.Execute(null);
        Assert.Equal(1, wizard.CurrentStage);
        Assert.True(wizard.Step1VM.IsReferenceStageActive);
    }

    /// <summary>
    /// A measurement edited and changed back is no longer applied, so Apply with the same values
    /// applies it again instead of refusing it as already applied.
    /// </summary>
    [Fact]
    public void ApplyAfterTheMeasurementWasEditedAndRevertedAppliesAgain()
    {
        var calibration = new CalibrationWizardViewModel(300).Step2VM;
        calibration.MeasuredWidthMm = 239.0;
        calibration.ApplyFrameMeasurementCommand.Execute(null);
        Assert.True(calibration.HasAppliedMeasurement);

        calibration.MeasuredWidthMm = 238.0;
        calibration.MeasuredWidthMm = 239.0;
        Assert.False(calibration.HasAppliedMeasurement);
        calibration.ApplyFrameMeasurementCommand.Execute(null);
        Assert.True(calibration.HasAppliedMeasurement);
    }
}
