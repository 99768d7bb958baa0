using System;
using System.IO;
using System.Linq;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction;
using Xunit;

namespace TELVIBEX.Tests.Interaction;

public class CommandTests
{
    private static Body AddBody(Model model, Shape shape, string name)
    {
        var body = new Body { Name = name };
        Assert.True(body.AddShape(shape));
        model.Add(body, addHistory: true);
        return body;
    }

    /// <summary>
    /// The commands on 2D shapes, on one object and on movable objects are enabled by what is
    /// selected: only 2D bodies of the document, exactly one object passing the test, objects of
    /// the document only.
    /// </summary>
    [Fact]
    public void CanExecuteFollowsTheSelection()
    {
        var model = new Model();
        var sketch = AddBody(model, new Rectangle(), "Sketch_1");
        var other = AddBody(model, new Rectangle(), "Sketch_2");
        var solid = AddBody(model, new Box(), "Box_1");
        var elsewhere = AddBody(new Model(), new Rectangle(), "Sketch_3");
        model.UndoHandler.Commit();

        Assert.False(CommandHelper.IsMulti2DShapeSelection([], model));
        Assert.True(CommandHelper.IsMulti2DShapeSelection([sketch, other], model));
        Assert.False(CommandHelper.IsMulti2DShapeSelection([sketch, solid], model));
        Assert.False(CommandHelper.IsMulti2DShapeSelection([sketch, elsewhere], model));

        Assert.True(CommandHelper.IsSingleSelection([solid], entity => entity is Body { Shape: Box }));
        Assert.False(CommandHelper.IsSingleSelection([sketch], entity => entity is Body { Shape: Box }));
        Assert.False(CommandHelper.IsSingleSelection([solid, sketch], _ => true));

        Assert.True(CommandHelper.IsMovableSelection([sketch, solid], model));
        Assert.False(CommandHelper.IsMovableSelection([sketch, elsewhere], model));
        Assert.False(CommandHelper.IsMovableSelection([], model));
    }

    /// <summary>
    /// Copies for the clipboard and for duplicating are new objects: their own ids, the shape and
    /// placement of the original, and the original untouched.
    /// </summary>
    [Fact]
    public void CopiedObjectsAreNewObjectsOfTheSameShape()
    {
        var model = new Model();
        var body = AddBody(model, new Rectangle { DimensionX = 12 }, "Body_1");
        body.Position = new TELVIBEX.Occt.Pnt(5, 6, 0);
        model.UndoHandler.Commit();

        var copies = WorkspaceCommands._CopyEntities([body], TELVIBEX.Common.Serialization.SerializationScope.Clipboard);

        var copy = Assert.IsType<Body>(Assert.Single(copies));
        Assert.NotEqual(body.Guid, copy.Guid);
        Assert.NotEqual(body.Shape.Guid, copy.Shape.Guid);
        Assert.Equal(12, Assert.IsType<Rectangle>(copy.Shape).DimensionX, 6);
        Assert.Equal((5.0, 6.0), (copy.Position.X, copy.Position.Y));
        Assert.Same(body, model.FindInstance(body.Guid));
        Assert.False(model.Contains(copy));
    }

    /// <summary>
    /// A document saved by the save command's path is read back by the open command's path, with
    /// the change made after the last undo step in the file and kept as an undo step of its own.
    /// </summary>
    [Fact]
    public void SavedDocumentOpensBack()
    {
        var folder = Directory.CreateTempSubdirectory("interaction-doc-").FullName;
        try
        {
            var model = new Model();
            var rectangle = new Rectangle { DimensionX = 42 };
            var body = AddBody(model, rectangle, "Body_1");
            model.UndoHandler.Commit();
            body.Name = "Renamed";
            var path = Path.Combine(folder, "doc." + Model.FileExtension);

            Assert.True(DocumentCommands.SaveModelTo(model, path), model.LastSaveException?.ToString());
            Assert.False(model.HasUnsavedChanges);
            Assert.Equal(path, model.FilePath);
            var loaded = DocumentCommands.LoadModel(path);

            Assert.NotNull(loaded);
            var loadedBody = Assert.IsType<Body>(loaded.FindInstance(body.Guid));
            Assert.Equal("Renamed", loadedBody.Name);
            Assert.Equal(42, Assert.IsType<Rectangle>(loadedBody.Shape).DimensionX, 6);
            Assert.True(model.UndoHandler.Undo());
            Assert.Equal("Body_1", body.Name);
            Assert.True(model.Contains(body));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
