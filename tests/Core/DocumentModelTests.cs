/*
 * Exercises the document model's undo history, layers, page edits and file format. A test entity
 * records undo before each change, and the tests cover undo and redo of an add and an edit,
 * deleting a layer with its entities as one step, and rolling pending changes back to a
 * checkpoint. They also cover page-edit validation, a save and reload round trip, and refusal of a
 * file stamped with a newer format version.
 */
using System;
using System.IO;
using System.Linq;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core;
using TELVIBEX.Core.Topology;
using Xunit;

namespace TELVIBEX.Tests.Core;

/// <summary>
/// A document entity with one parameter, written the way the document's entities write their
/// setters: record undo, assign, notify.
/// </summary>
[SerializeType]
public sealed class TestPart : InteractiveEntity
{
    /// <summary>
    /// The default of 1 is the value the undo test expects to return to after undoing the edit.
    /// </summary>
    private double _Width = 1;

    /// <summary>
    /// Marked for serialization, so the saved Width of 7.5 comes back on load.
    /// </summary>
    [SerializeMember]
    public double Width
    {
        get => _Width;
        set
        {
            // Assigning the same value records no undo and raises no notification, so it adds
            // nothing to the history.
            if (_Width != value)
            {
                // SaveUndo runs while _Width still holds the old value, before the assignment
                // below.
                SaveUndo();
                _Width = value;
                RaisePropertyChanged();
            }
        }
    }
}

/// <summary>
/// xUnit creates an instance per test, so each test gets its own folder, and Dispose deletes it.
/// </summary>
public class DocumentModelTests : IDisposable
{
    private readonly string _Folder = Directory.CreateTempSubdirectory("core-model-").FullName;

    public void Dispose() => Directory.Delete(_Folder, true);

    private static (Model Model, Layer Layer, TestPart Part) CreateDocument()
    {
        var model = new Model();
        var layer = new Layer { Name = "Cut" };
        model.Layers.Add(layer);
        var part = new TestPart { Name = "Part_1", Layer = layer };
        // Adding with history and committing makes the creation its own undo step, apart from any
        // edit a test makes afterwards.
        model.Add(part, addHistory: true);
        model.UndoHandler.Commit();
        return (model, layer, part);
    }

    [Fact]
    public void ParameterChangeAndAddAreUndoneAndRedone()
    {
        var (model, _, part) = CreateDocument();
        part.Width = 5;
        // The edit is a second committed step, so undo reverses the edit first and the add second.
        model.UndoHandler.Commit();

        Assert.True(model.UndoHandler.Undo());
        Assert.Equal(1, part.Width);
        Assert.True(model.UndoHandler.Undo());
        Assert.False(model.Contains(part));
        // Once the add is undone, the Guid lookup no longer finds the part.
        Assert.Null(model.FindInstance(part.Guid));

        Assert.True(model.UndoHandler.Redo());
        Assert.Same(part, model.FindInstance(part.Guid));
        Assert.True(model.UndoHandler.Redo());
        Assert.Equal(5, part.Width);
        // Both steps are redone, so nothing is left to redo and Redo returns false.
        Assert.False(model.UndoHandler.Redo());
    }

    /// <summary>
    /// Deleting a layer that holds objects takes the layer and its objects out as one undo step,
    /// and undo brings both back; the objects of other layers stay, and so does the last layer.
    /// </summary>
    [Fact]
    public void DeletingALayerTakesItsObjectsInOneUndoStep()
    {
        var (model, layer, part) = CreateDocument();
        var kept = new TestPart { Name = "Part_2", Layer = model.Layers.First() };
        model.Add(kept, addHistory: true);
        model.UndoHandler.Commit();
        // Captured so that the check below proves the layer and its entity were removed in exactly
        // one step.
        uint steps = model.UndoHandler.UndoStack.Count;

        Assert.True(model.Layers.RemoveWithEntities(layer));
        model.UndoHandler.Commit();

        Assert.Equal(steps + 1, model.UndoHandler.UndoStack.Count);
        Assert.False(model.Layers.Contains(layer));
        Assert.Equal(new InteractiveEntity[] { kept }, model.ToArray());
        // Removing the only remaining layer is refused.
        Assert.False(model.Layers.RemoveWithEntities(model.Layers.Single()));

        Assert.True(model.UndoHandler.Undo());
        Assert.True(model.Layers.Contains(layer));
        Assert.True(model.Contains(part));
        Assert.Same(layer, part.Layer);
    }

    [Fact]
    public void PendingChangesRollBackToTheCheckpoint()
    {
        var (model, _, part) = CreateDocument();
        part.Width = 2;
        // The checkpoint is taken after Width = 2, so rolling back undoes only the later Width = 3
        // and the rename.
        int checkpoint = model.UndoHandler.CreatePendingCheckpoint();
        part.Width = 3;
        part.Name = "Renamed";

        model.UndoHandler.RollbackPendingTo(checkpoint);

        Assert.Equal(2, part.Width);
        Assert.Equal("Part_1", part.Name);
    }

    [Fact]
    public void InvalidPageEditChangesNothingAndValidOneIsUndoable()
    {
        var model = new Model();
        var workspace = model.Workspaces.Single();

        // A negative height throws, and the width of 300 in the same edit is not applied either.
        Assert.Throws<ArgumentOutOfRangeException>(() =>
            workspace.ApplyPageEdit(new WorkspacePageEdit { Width = 300, Height = -1 }));
        Assert.Equal(100, workspace.LimitRectWidth);

        // A valid edit reports true, and once committed it can be undone back to 100.
        Assert.True(workspace.ApplyPageEdit(new WorkspacePageEdit { Width = 300 }));
        model.UndoHandler.Commit();
        model.UndoHandler.Undo();
        Assert.Equal(100, workspace.LimitRectWidth);
    }

    [Fact]
    public void SavedDocumentLoadsBackEqual()
    {
        var (model, layer, part) = CreateDocument();
        part.Width = 7.5;
        var path = Path.Combine(_Folder, "doc.xd");

        Assert.True(model.SaveToFile(path), model.LastSaveException?.ToString());
        // A successful save clears the unsaved-changes flag.
        Assert.False(model.HasUnsavedChanges);
        var context = new SerializationContext(SerializationScope.Document);
        var loaded = Model.CreateFromFile(path, context);

        Assert.NotNull(loaded);
        Assert.False(context.HasErrors, string.Join("; ", context.Errors));
        Assert.Equal(model.Guid, loaded.Guid);
        var loadedPart = Assert.IsType<TestPart>(Assert.Single(loaded));
        Assert.Equal((part.Guid, part.Name, part.Width), (loadedPart.Guid, loadedPart.Name, loadedPart.Width));
        Assert.Same(loadedPart, loaded.FindInstance(part.Guid));
        Assert.Equal(layer.Guid, loadedPart.Layer?.Guid);
        Assert.Equal(model.Layers.Select(l => l.Name), loaded.Layers.Select(l => l.Name));
        Assert.Equal(path, loaded.FilePath);
    }

    [Fact]
    public void DocumentOfANewerVersionIsRefused()
    {
        var (model, _, _) = CreateDocument();
        var path = Path.Combine(_Folder, "newer.xd");
        Assert.True(model.SaveToFile(path), model.LastSaveException?.ToString());
        var text = File.ReadAllText(path);
        // The saved text holds "FileVersion:<current>", which is rewritten to one past the current
        // version.
        var version = $"{nameof(Model.FileVersion)}:{Model.CurrentFileVersion}";
        Assert.Contains(version, text);
        File.WriteAllText(path, text.Replace(version, $"{nameof(Model.FileVersion)}:{Model.CurrentFileVersion + 1}"));

        var context = new SerializationContext(SerializationScope.Document);

        // A newer file yields null rather than an exception, with the reason in the context's
        // Result.
        Assert.Null(Model.CreateFromFile(path, context));
        Assert.Equal(SerializationResult.NewerFormat, context.Result);
    }
}
