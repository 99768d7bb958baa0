/*
 * Checks shared rules of TELVIBEX.Common: a stream-backed FileSystem, grid rounding, which
 * parameters survive serialization, the error flag of operation feedback, and default and applied
 * user permissions. The user-access test changes program-wide state and restores it in a finally
 * block.
 */
using System.IO;
using TELVIBEX.Common;
using TELVIBEX.Common.Serialization;
using Xunit;

namespace TELVIBEX.Tests.Common;

/// <summary>
/// xUnit runs the tests of one collection one after another, so the permission change below is not
/// seen by a parallel test in the same collection.
/// </summary>
[Collection("UserAccess")]
public class CommonRulesTests
{
    [Fact]
    public void FileSystemReadsBackWhatWasWritten()
    {
        var stream = new MemoryStream();
        using (var fs = new FileSystem(stream))
        {
            fs.Write("a.json", new byte[] { 1, 2, 3 });
            // A second write to the same name is expected to replace the first, giving length 2
            // and first byte 4.
            fs.Write("a.json", new byte[] { 4, 5 });
        }
        // Rewinds the shared stream before a second FileSystem opens it.
        stream.Position = 0;
        using var reopened = new FileSystem(stream);
        using var entry = reopened.OpenRead("a.json", out long length);
        Assert.Equal(2, length);
        Assert.Equal(4, entry!.ReadByte());
        Assert.Null(reopened.OpenRead("missing.brep", out long none));
        Assert.Equal(0, none);
    }

    [Fact]
    public void RoundToNearestSnapsToTheGridAndIgnoresNoGrid()
    {
        // 1.26 / 0.5 = 2.52, which rounds to 3 steps, giving 1.5.
        Assert.Equal(1.5, Maths.RoundToNearest(1.26, 0.5));
        // -0.25 lies halfway between 0 and -0.5 on the 0.5 grid; the expected -0.5 means ties go
        // away from zero.
        Assert.Equal(-0.5, (-0.25).RoundToNearest(0.5));
        Assert.Equal(1.26, Maths.RoundToNearest(1.26, 0));
    }

    public enum Mode { Light, Dark }

    [ParameterSet]
    public sealed class TestSet : ParameterSet
    {
        public readonly Parameter<Mode> Theme = new()
        {
            Name = "Theme", DefaultValue = Mode.Light, Flags = Parameter.ParameterFlags.Storable
        };
        /// <summary>
        /// Not flagged Storable, so it is expected to come back at its default after a round trip.
        /// </summary>
        public readonly Parameter<uint> Scale = new() { Name = "Scale", DefaultValue = 100 };

        public TestSet()
        {
            AddParameter(Theme);
            AddParameter(Scale);
        }
    }

    [Fact]
    public void ParameterSetsStoreOnlyStorableValuesAndApplyThemOnFirstUse()
    {
        var saved = new ParameterSets();
        saved.Get<TestSet>().Theme.Value = Mode.Dark;
        saved.Get<TestSet>().Scale.Value = 150;

        var loaded = Serializer.Deserialize<ParameterSets>(Serializer.Serialize(saved))!;
        var set = loaded.Get<TestSet>();
        Assert.Equal(Mode.Dark, set.Theme.Value);
        Assert.Equal(100u, set.Scale.Value);
    }

    [Fact]
    public void FeedbackFailureFlagsMarkAnErrorUnlessSuccess()
    {
        MarkingOperationFeedback.Publish("stopped", failure: true);
        Assert.True(MarkingOperationFeedback.Current!.IsError);
        // success: true overrides failed: true.
        MarkingOperationFeedback.Publish("done", failed: true, success: true);
        Assert.False(MarkingOperationFeedback.Current!.IsError);
        MarkingOperationFeedback.Clear();
        Assert.Null(MarkingOperationFeedback.Current);
    }

    [Fact]
    public void UserAccessGrantsEverythingUntilPermissionsAreApplied()
    {
        // Before any Apply, every permission is granted.
        Assert.True(UserAccessRuntime.HasPermission(UserPermission.MarkingCalibration));
        UserAccessRuntime.Apply("operator", new[] { UserPermission.Mark });
        try
        {
            Assert.True(UserAccessRuntime.HasPermission(UserPermission.Mark));
            Assert.False(UserAccessRuntime.HasPermission(UserPermission.MarkingCalibration));
            Assert.Equal("operator", UserAccessRuntime.CurrentUserName);
        }
        finally
        {
            // Apply(null, null) returns to the grant-everything state for later tests.
            UserAccessRuntime.Apply(null, null);
        }
    }
}
