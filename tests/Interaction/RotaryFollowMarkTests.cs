using TELVIBEX.Core.ExtensionAxis;
using TELVIBEX.Interaction.Panels.ExtensionAxis;
using Xunit;

namespace TELVIBEX.Tests.Interaction;

public class RotaryFollowMarkTests
{
    /// <summary>
    /// With artwork that fits the disc the form gives a plan; a replay run to its end confirms the
    /// preview, and editing the form afterwards drops that confirmation.
    /// </summary>
    [Fact]
    public void ReplayConfirmsAtItsEndAndAnEditDiscardsIt()
    {
        var model = new RotaryFollowMarkViewModel();
        Assert.Equal(RotaryFollowStatus.NeedsArtwork, model.Status);

        model.SetArtwork(new object(), "sig", 1, 30, 10);
        Assert.Equal(RotaryFollowStatus.ReadyToPreview, model.Status);
        Assert.NotNull(model.Plan);

        model.StartPreview();
        model.AdvancePreview(model.Plan.DurationSeconds / 2);
        Assert.True(model.IsOfflinePreviewPlaying);
        Assert.False(model.PreviewConfirmed);

        model.AdvancePreview(model.Plan.DurationSeconds);
        Assert.Equal(RotaryFollowStatus.PreviewCompleted, model.Status);
        Assert.True(model.PreviewConfirmed);
        Assert.Equal(1.0, model.PreviewProgress);

        model.DiameterText = "41";
        Assert.False(model.PreviewConfirmed);
        Assert.Equal(RotaryFollowStatus.ReadyToPreview, model.Status);
    }

    /// <summary>
    /// Unreadable form text and artwork wider than the disc's circumference leave no plan, and the
    /// reason reaches the view.
    /// </summary>
    [Fact]
    public void InvalidFormOrOversizedArtworkGivesNoPlan()
    {
        var model = new RotaryFollowMarkViewModel();
        model.SetArtwork(new object(), "sig", 1, 30, 10);

        model.DiameterText = "abc";
        Assert.Equal(RotaryFollowStatus.InvalidInput, model.Status);
        Assert.Equal(RotaryFollowValidation.InvalidDiameter, model.ValidationField);
        Assert.Null(model.Plan);

        model.DiameterText = "5";
        Assert.Equal(RotaryFollowValidation.ArtworkExceedsCircumference, model.ValidationField);
        Assert.Null(model.Plan);
        model.StartPreview();
        Assert.False(model.IsOfflinePreviewPlaying);
    }
}
