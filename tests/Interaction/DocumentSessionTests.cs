using System;
using System.IO;
using System.Linq;
using TELVIBEX.Core;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction;
using Xunit;

namespace TELVIBEX.Tests.Interaction;

[Collection(InteractiveContextCollection.Name)]
public class DocumentSessionTests
{
    /// <summary>
    /// A shown document's tab brought forward makes its document and controller current; closing
    /// the current one makes the next open one current, or none; closing another changes nothing.
    /// </summary>
    [Fact]
    public void CurrentDocumentFollowsActivationAndClose()
    {
        var context = new InteractiveContext();
        var documents = context.DocumentController!;
        var first = new WorkspaceController(new Model().Workspaces[0]);
        var second = new WorkspaceController(new Model().Workspaces[0]);

        documents.ActivateController(first);
        documents.ActivateController(second);
        Assert.Same(second, context.WorkspaceController);
        Assert.Same(second.Workspace.Model, context.Document);

        documents.ForgetController(first, second);
        Assert.Same(second, context.WorkspaceController);
        documents.ForgetController(second, first);
        Assert.Same(first, context.WorkspaceController);
        Assert.Same(first.Workspace.Model, context.Document);
        Assert.Same(first.Workspace, context.Workspace);
        documents.ForgetController(first, null);
        Assert.Null(context.WorkspaceController);
        Assert.Null(context.Document);
    }

    /// <summary>
    /// The recent files are kept in the local settings: a later controller on the same settings
    /// lists them newest first. A missing one is refused and leaves the list when the user agrees.
    /// </summary>
    [Fact]
    public void RecentFilesOutliveTheControllerAndAMissingOneIsRefused()
    {
        var context = new InteractiveContext();
        string existing = Path.GetTempFileName();
        string missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xd");
        try
        {
            context.DocumentController!.AddToMruList(missing);
            context.DocumentController.AddToMruList(existing);

            var later = new ModelController(context);
            Assert.Equal([existing, missing], later.MruList);

            string? opened = null;
            Assert.True(later.OpenRecentFile(existing, path => (opened = path) != null, _ => true));
            Assert.Equal(existing, opened);
            opened = null;
            Assert.False(later.OpenRecentFile(missing, path => (opened = path) != null, _ => false));
            Assert.Null(opened);
            Assert.Contains(missing, later.MruList);
            Assert.False(later.OpenRecentFile(missing, path => true, _ => true));
            Assert.Equal([existing], new ModelController(context).MruList);
        }
        finally
        {
            File.Delete(existing);
        }
    }

    /// <summary>
    /// Close All and a closed document window close clean documents without a question; an
    /// unsaved one brings up the program's close question (the dialog, which needs WPF that this
    /// test host lacks). Once the program's close is approved, the windows that close after it
    /// ask no more, though each hands on to the next document.
    /// </summary>
    [Fact]
    public void ClosingAnUnsavedDocumentAsks()
    {
        var documents = new InteractiveContext().DocumentController!;
        var clean = new Model();
        Assert.True(documents.PrepareModelsForClose([clean]));
        var question = Record.Exception(() => documents.PrepareModelsForClose([clean, CrashRecoveryStoreTests.UnsavedModel("Sketch_1")]));
        Assert.IsType<FileNotFoundException>(question);
        Assert.Contains("PresentationFramework", question.Message);

        var first = new WorkspaceController(clean.Workspaces[0]);
        var next = new WorkspaceController(CrashRecoveryStoreTests.UnsavedModel("Sketch_1").Workspaces[0]);
        documents.ActivateController(first);
        Assert.True(documents.PrepareAllModelsForClose());
        documents.ForgetController(first, next);
        Assert.True(documents.PrepareModelsForClose([next.Workspace.Model]));
    }

    /// <summary>
    /// With the timer on, an unsaved document is snapshotted once its interval has passed; the
    /// snapshot goes once the document is saved, and as soon as its window closes or another
    /// document replaces it.
    /// </summary>
    [Fact]
    public void AutoBackupSnapshotsAfterItsIntervalAndDiscardsOnSaveAndClose()
    {
        string directory = Path.Combine(Path.GetTempPath(), "autosave-" + Guid.NewGuid().ToString("N"));
        string file = Path.Combine(directory, "saved.xd");
        CrashRecoveryStore.Configure(directory);
        try
        {
            var model = CrashRecoveryStoreTests.UnsavedModel("Sketch_1");
            var documents = new InteractiveContext().DocumentController!;
            var window = new WorkspaceController(model.Workspaces[0]);
            documents.ActivateController(window);
            var preferences = new DocumentStoragePreferences { TimerEnabled = true, IntervalMinutes = 5 };
            var session = new AutoSaveDocumentSession(() => preferences, documents.GetOpenModels);
            documents.ControllerClosed += _ => session.DocumentClosed();
            var start = new DateTime(2026, 1, 1, 8, 0, 0, DateTimeKind.Utc);

            session.Tick(start);
            session.Tick(start.AddMinutes(4));
            Assert.Empty(CrashRecoveryStore.FindCandidates());
            session.Tick(start.AddMinutes(5));
            Assert.Equal(model.Guid.ToString("N"), Assert.Single(CrashRecoveryStore.FindCandidates()).DocumentId);

            Assert.True(model.SaveToFile(file));
            session.Tick(start.AddMinutes(6));
            Assert.Empty(CrashRecoveryStore.FindCandidates());

            model.MarkAsUnsaved();
            session.Tick(start.AddMinutes(11));
            Assert.Single(CrashRecoveryStore.FindCandidates());
            documents.ForgetController(window, null);
            Assert.Empty(CrashRecoveryStore.FindCandidates());

            // Replaced in its window (File › New, Open), it is no longer open either.
            documents.ActivatePreloadedModel(model);
            session.Tick(start.AddMinutes(12));
            session.Tick(start.AddMinutes(17));
            Assert.Single(CrashRecoveryStore.FindCandidates());
            documents.NewModel();
            Assert.Empty(CrashRecoveryStore.FindCandidates());
        }
        finally
        {
            CrashRecoveryStore.Configure(null);
            if (Directory.Exists(directory)) Directory.Delete(directory, true);
        }
    }
}
