using System;
using System.Collections.Generic;
using System.Linq;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;
using Xunit;

namespace TELVIBEX.Tests.Core;

public class ShapeStackTests
{
    private static double Width(IReadOnlyList<Pnt2d[]> polylines)
    {
        var xs = polylines.SelectMany(p => p).Select(p => p.X).ToList();
        return xs.Max() - xs.Min();
    }

    /// <summary>
    /// A 3-copy array (15 mm apart) stacked on a 10 mm rectangle, and a second body's array reading
    /// that body: widening the rectangle invalidates both, and the array shows the new width.
    /// </summary>
    [Fact]
    public void ArraysAreRebuiltWhenTheRectangleTheyCopyChanges()
    {
        var body = new Body();
        var rectangle = new Rectangle();
        Assert.True(body.AddShape(rectangle));
        var array = MatrixArrayShape.Create(body, body, 3, 1, 15, 0)!;
        var reader = MatrixArrayShape.Create(new Body(), body, 2, 1, 0, 50)!;
        Assert.Same(array, body.Shape);
        Assert.Same(rectangle, array.Predecessor);
        Assert.Equal(3, array.GetDisplayPolylines().Count);
        Assert.Equal(40, Width(array.GetDisplayPolylines()), 6);
        long arraySignature = array.DisplaySignature, readerSignature = reader.DisplaySignature;

        rectangle.DimensionX = 20;

        Assert.NotEqual(arraySignature, array.DisplaySignature);
        Assert.NotEqual(readerSignature, reader.DisplaySignature);
        Assert.Equal(50, Width(array.GetDisplayPolylines()), 6);
    }

    /// <summary>
    /// A 3-copy array (15 mm apart) in a second body reading a 10 mm rectangle leaves out the copy
    /// over the original: its boolean contours hold the same two copies as its display.
    /// </summary>
    [Fact]
    public void ArrayReadingAnotherBodyCutsTheCopiesItShows()
    {
        var body = new Body();
        Assert.True(body.AddShape(new Rectangle()));
        var reader = MatrixArrayShape.Create(new Body(), body, 3, 1, 15, 0)!;
        var shown = reader.GetDisplayPolylines();

        var contours = reader.GetBooleanContourSets(0.01);

        Assert.Equal(2, shown.Count);
        Assert.Equal(2, contours.Count);
        var xs = contours.SelectMany(set => set).SelectMany(p => p).Select(p => p.X).ToList();
        var shownXs = shown.SelectMany(p => p).Select(p => p.X).ToList();
        Assert.Equal(shownXs.Min(), xs.Min(), 6);
        Assert.Equal(shownXs.Max(), xs.Max(), 6);
    }

    /// <summary>
    /// An array with no source, and one whose source body is not in the document: building fails
    /// with an error on the shape and on its body, and leaves no geometry.
    /// </summary>
    [Fact]
    public void ArrayWithoutItsSourceReportsAnError()
    {
        var empty = new MatrixArrayShape();
        var lost = new MatrixArrayShape();
        lost.AddOperand(new BodyShapeOperand { BodyId = Guid.NewGuid() });

        foreach (var array in new[] { empty, lost })
        {
            var body = new Body();
            Assert.True(body.AddShape(array));
            Assert.Null(body.GetBRep());
            Assert.True(array.HasErrors);
            Assert.True(body.HasErrors);
        }
    }

    /// <summary>A body's stack only takes modifiers once it has a root.</summary>
    [Fact]
    public void SecondRootShapeIsRefused()
    {
        var body = new Body();
        var rectangle = new Rectangle();
        body.AddShape(rectangle);

        Assert.False(body.AddShape(new Rectangle()));
        Assert.Same(rectangle, body.Shape);
    }

    /// <summary>
    /// Widening a rectangle under an array in a document is one undo step: undo brings back the
    /// whole stack as it was, redo the widened one.
    /// </summary>
    [Fact]
    public void ShapeEditInsideAStackIsUndoneAndRedone()
    {
        var model = new Model();
        var body = new Body();
        model.Add(body, addHistory: true);
        body.AddShape(new Rectangle());
        MatrixArrayShape.Create(body, body, 3, 1, 15, 0);
        model.UndoHandler.Commit();

        ((Rectangle)body.Shape.Predecessor).DimensionX = 20;
        model.UndoHandler.Commit();

        Assert.True(model.UndoHandler.Undo());
        var array = Assert.IsType<MatrixArrayShape>(body.Shape);
        Assert.Equal(10, Assert.IsType<Rectangle>(array.Predecessor).DimensionX, 6);
        Assert.Equal(40, Width(array.GetDisplayPolylines()), 6);
        Assert.True(model.UndoHandler.Redo());
        Assert.Equal(20, ((Rectangle)body.Shape.Predecessor).DimensionX, 6);
    }

    /// <summary>A group of plain shapes needs no per-child processing, so its own fill covers them all.</summary>
    [Fact]
    public void GroupOfPlainShapesHasNoChildPostprocessing()
    {
        var group = new Group2D { Children = [new Group2D.ChildEntry { Shape = new Rectangle() }] };
        Assert.False(group.HasNativeChildPostprocessing());
    }
}
