using System;
using System.IO;
using System.Linq;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction;
using Xunit;

namespace TELVIBEX.Tests.Interaction;

public class CrashRecoveryStoreTests : IDisposable
{
    private readonly string _Directory = Path.Combine(Path.GetTempPath(), "recovery-" + Guid.NewGuid().ToString("N"));

    public CrashRecoveryStoreTests() => CrashRecoveryStore.Configure(_Directory);

    public void Dispose()
    {
        CrashRecoveryStore.Configure(null);
        if (Directory.Exists(_Directory)) Directory.Delete(_Directory, true);
    }

    internal static Model UnsavedModel(string bodyName)
    {
        var model = new Model();
        var body = new Body { Name = bodyName };
        Assert.True(body.AddShape(new Rectangle()));
        model.Add(body, addHistory: true);
        Assert.True(model.HasUnsavedChanges);
        return model;
    }

    /// <summary>
    /// A snapshot of an unsaved document is found at the next start, restores the document as an
    /// unsaved copy with no file path, and is gone once discarded.
    /// </summary>
    [Fact]
    public void SnapshotIsFoundRestoredAndDiscarded()
    {
        var model = UnsavedModel("Sketch_1");
        Assert.True(CrashRecoveryStore.SaveSnapshot(model, out var error), error);

        var candidate = Assert.Single(CrashRecoveryStore.FindCandidates());
        Assert.Equal(model.Guid.ToString("N"), candidate.DocumentId);

        Assert.True(CrashRecoveryStore.TryRestore(candidate, out var restored, out error), error);
        Assert.Contains(restored.OfType<Body>(), body => body.Name == "Sketch_1");
        Assert.Null(restored.FilePath);
        Assert.True(restored.HasUnsavedChanges);

        CrashRecoveryStore.Discard(candidate);
        Assert.Empty(CrashRecoveryStore.FindCandidates());
    }

    /// <summary>A candidate whose snapshot lies outside the recovery folder is refused.</summary>
    [Fact]
    public void SnapshotOutsideTheStoreIsNotRestored()
    {
        var stray = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xd");
        var candidate = new RecoveryCandidate(Path.GetFileNameWithoutExtension(stray), stray, string.Empty, DateTimeOffset.UtcNow);

        Assert.False(CrashRecoveryStore.TryRestore(candidate, out var model, out var error));
        Assert.Null(model);
        Assert.NotEmpty(error);
    }

    /// <summary>
    /// Once the original file has been saved again after the snapshot, the snapshot is stale: it is
    /// not offered and is deleted.
    /// </summary>
    [Fact]
    public void SnapshotOlderThanTheSavedOriginalIsDropped()
    {
        var original = Path.Combine(_Directory, "original.txt");
        Directory.CreateDirectory(_Directory);
        File.WriteAllText(original, "first");
        var model = UnsavedModel("Sketch_1");
        model.FilePath = original;
        Assert.True(CrashRecoveryStore.SaveSnapshot(model, out var error), error);

        File.WriteAllText(original, "saved again, longer");

        Assert.Empty(CrashRecoveryStore.FindCandidates());
        Assert.False(File.Exists(Path.Combine(_Directory, model.Guid.ToString("N") + ".xd")));
    }
}
