using System.Collections.Generic;
using System.Linq;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction;
using TELVIBEX.Interaction.Utilities;
using TELVIBEX.Occt;
using Xunit;
using static TELVIBEX.Core.Shapes.Boolean2DTool;

namespace TELVIBEX.Tests.Interaction;

/// <summary>
/// The commands of the page property toolbar and the vector toolbox, run as their buttons run
/// them: on the selection of the current workspace, each one undo step.
/// </summary>
[Collection(InteractiveContextCollection.Name)]
public class SelectionCommandTests
{
    private static (InteractiveContext Context, Model Model) NewDocument()
    {
        var context = new InteractiveContext();
        return (context, context.DocumentController!.NewModel());
    }

    private static Body Add(Model model, Shape shape, double x, double y)
    {
        var body = new Body { Name = "Body_" + model.EntityCount };
        Assert.True(body.AddShape(shape));
        body.Position = new Pnt(x, y, 0);
        model.Add(body, true);
        model.UndoHandler.Commit();
        return body;
    }

    private static PathCurve Square(double size)
    {
        var corners = new[] { new Pnt2d(0, 0), new Pnt2d(size, 0), new Pnt2d(size, size), new Pnt2d(0, size) };
        var path = new CurvePath { IsClosed = true };
        for (int i = 0; i < 4; i++)
            path.Segments.Add(new LineSegment(corners[i], corners[(i + 1) % 4]));
        var curve = new PathCurve();
        curve.SetCurvePaths(new List<CurvePath> { path });
        return curve;
    }

    /// <summary>
    /// Group puts two bodies into one group body of two children, one undo step; Ungroup gives
    /// back two bodies of the same shapes.
    /// </summary>
    [Fact]
    public void GroupMakesOneGroupAndUngroupRestoresTheBodies()
    {
        var (context, model) = NewDocument();
        var first = Add(model, new Rectangle { DimensionX = 10 }, 0, 0);
        var second = Add(model, new Rectangle { DimensionX = 20 }, 30, 5);
        uint steps = model.UndoHandler.UndoStack.Count;
        Assert.True(SelectionCommandState.Create([first, second], model).CanGroup);

        Assert.True(context.DocumentController!.TryGroup([first, second]));

        var groupBody = Assert.IsType<Body>(Assert.Single(model.ToArray()));
        var group = Assert.IsType<Group2D>(groupBody.Shape);
        Assert.Equal(2, group.Children.Count);
        Assert.Equal(steps + 1, model.UndoHandler.UndoStack.Count);
        Assert.True(SelectionCommandState.Create([groupBody], model).CanUngroup);

        WorkspaceCommands._Ungroup(model, [groupBody]);

        var bodies = model.ToArray().OfType<Body>().ToList();
        Assert.Equal(2, bodies.Count);
        Assert.Equal(new[] { 10d, 20d }, bodies.Select(body => Assert.IsType<Rectangle>(body.Shape).DimensionX).OrderBy(x => x));
    }

    /// <summary>
    /// Combine and Vector Combine of two curves put the one outline set the operation gives in
    /// their place: one curve body, as one undo step. (The kernel stand-in computes no outlines,
    /// so the operation here hands back the first curve's paths as Core's would its result.)
    /// </summary>
    [Fact]
    public void CombiningTwoPathsGivesOneBody()
    {
        var (_, model) = NewDocument();
        var first = Add(model, Square(10), 0, 0);
        var second = Add(model, Square(10), 5, 5);
        uint steps = model.UndoHandler.UndoStack.Count;
        var state = SelectionCommandState.Create([first, second], model);
        Assert.True(state.CanCombine && state.CanCombineVectors);

        var made = WorkspaceCommands.ReplaceByPaths(model, [first, second],
            (IList<IShapeOperand> operands, System.Func<int, TELVIBEX.Occt.TopoDS_Shape> _, out List<List<CurvePath>> results) =>
            {
                Assert.Equal(2, operands.Count);
                results = [((PathCurve)first.Shape).GetCurvePaths()];
                return true;
            }, curve => curve.IsCombinedObject = true);

        var body = Assert.IsType<Body>(Assert.Single(model.ToArray()));
        Assert.Same(body, Assert.Single(made));
        Assert.True(Assert.IsType<PathCurve>(body.Shape).IsCombinedObject);
        Assert.Equal(steps + 1, model.UndoHandler.UndoStack.Count);
        Assert.True(SelectionCommandState.Create([body], model).CanUncombine);
    }

    /// <summary>
    /// An operation that gives one outline set for each operand (keep main, jump points) leaves
    /// each result with its own operand's name and pen, not the first one's.
    /// </summary>
    [Fact]
    public void ResultsByOperandKeepTheirOwnSource()
    {
        var (_, model) = NewDocument();
        var first = Add(model, Square(10), 0, 0);
        var second = Add(model, Square(10), 20, 0);
        second.PenNumber = first.PenNumber + 1;

        var made = WorkspaceCommands.ReplaceByPaths(model, [first, second],
            (IList<IShapeOperand> _, System.Func<int, TELVIBEX.Occt.TopoDS_Shape> _, out List<List<CurvePath>> results) =>
            {
                results = [((PathCurve)first.Shape).GetCurvePaths(), ((PathCurve)second.Shape).GetCurvePaths()];
                return true;
            });

        Assert.Equal(new[] { first.Name, second.Name }, made.Select(body => body.Name));
        Assert.Equal(new[] { first.PenNumber, second.PenNumber }, made.Select(body => body.PenNumber));
    }

    /// <summary>
    /// Mirror H turns a body's box over about its own centre: the box stays where it was and the
    /// body is flipped. Grouped with another body, the mirrored one keeps its box in the group,
    /// and Ungroup gives it back mirrored, where it was, in one undo step. Mirror H on the group keeps its box.
    /// </summary>
    [Fact]
    public void MirrorHorizontalFlipsTheBoxAboutItsCentreAndGroupingKeepsIt()
    {
        var (context, model) = NewDocument();
        var body = Add(model, new Rectangle { DimensionX = 20, DimensionY = 10 }, 5, 0);
        Assert.True(LightweightBoundsHelper.TryGetWorldBox(body, out var before));
        var (low, high) = (before.CornerMin(), before.CornerMax());
        Assert.True(SelectionCommandState.Create([body], model).CanMirror);

        WorkspaceCommands.MirrorBodies([body], true, false);

        Assert.True(LightweightBoundsHelper.TryGetWorldBox(body, out var after));
        Assert.True(after.CornerMin().IsEqual(low, 1e-9));
        Assert.True(after.CornerMax().IsEqual(high, 1e-9));
        Assert.True(new Vec(1, 0, 0).Transformed(body.GetTransformation()).IsEqual(new Vec(-1, 0, 0), 1e-9, 1e-9));

        var other = Add(model, new Rectangle { DimensionX = 5, DimensionY = 5 }, 0, 20);
        Assert.True(context.DocumentController!.TryGroup([body, other]));

        Assert.True(LightweightBoundsHelper.TryGetWorldBox(Assert.Single(model.ToArray().OfType<Body>()), out var grouped));
        Assert.True(grouped.CornerMin().IsEqual(new Pnt(0, 0, 0), 1e-9));
        Assert.True(grouped.CornerMax().IsEqual(new Pnt(25, 25, 0), 1e-9));

        var groupBody = Assert.Single(model.ToArray().OfType<Body>());
        Assert.True(WorkspaceCommands._IsRigidGroup((Group2D)groupBody.Shape));
        uint steps = model.UndoHandler.UndoStack.Count;
        var members = WorkspaceCommands._Ungroup(model, [groupBody]);
        model.UndoHandler.Commit();
        Assert.Equal(steps + 1, model.UndoHandler.UndoStack.Count);
        var mirrored = (Body)members.Single(member => member.Name == body.Name);
        Assert.True(LightweightBoundsHelper.TryGetWorldBox(mirrored, out var ungrouped));
        Assert.True(ungrouped.CornerMin().IsEqual(low, 1e-9) && ungrouped.CornerMax().IsEqual(high, 1e-9));
        var trsf = mirrored.GetTransformation();
        Assert.True(new Vec(1, 0, 0).Transformed(trsf).IsEqual(new Vec(-1, 0, 0), 1e-9, 1e-9));
        Assert.True(new Vec(0, 1, 0).Transformed(trsf).IsEqual(new Vec(0, 1, 0), 1e-9, 1e-9));

        // Grouped again and mirrored as a group, the group keeps its box; the rectangle comes back plain, the other mirrored.
        Assert.True(context.DocumentController!.TryGroup(members.Cast<Body>().ToList()));
        WorkspaceCommands.MirrorBodies([Assert.Single(model.ToArray().OfType<Body>())], true, false);
        Assert.True(LightweightBoundsHelper.TryGetWorldBox(Assert.Single(model.ToArray().OfType<Body>()), out var flipped));
        Assert.True(flipped.CornerMin().IsEqual(grouped.CornerMin(), 1e-9) && flipped.CornerMax().IsEqual(grouped.CornerMax(), 1e-9));
        var again = WorkspaceCommands._Ungroup(model, [Assert.Single(model.ToArray().OfType<Body>())])
            .Cast<Body>().OrderBy(member => member.Name != body.Name).Select(member => member.GetTransformation()).ToList();
        Assert.Equal(new[] { 1d, -1d }, again.Select(t => System.Math.Round(new Vec(1, 0, 0).Transformed(t).X, 9)));
        Assert.All(again, t => Assert.True(new Vec(0, 1, 0).Transformed(t).IsEqual(new Vec(0, 1, 0), 1e-9, 1e-9)));
    }

    /// <summary>
    /// A selection the rules refuse leaves the commands disabled, and an operation that gives
    /// no path leaves the document and its undo steps as they were.
    /// </summary>
    [Fact]
    public void RefusedSelectionLeavesTheDocumentUnchanged()
    {
        var (_, model) = NewDocument();
        var only = Add(model, Square(10), 0, 0);
        var box = Add(model, new Box(), 0, 0);
        uint steps = model.UndoHandler.UndoStack.Count;

        var single = SelectionCommandState.Create([only], model);
        Assert.False(single.CanGroup || single.CanCombine || single.CanCombineVectors);
        var mixed = SelectionCommandState.Create([only, box], model);
        Assert.False(mixed.CanGroup || mixed.CanCombine || mixed.CanCombineVectors);

        Assert.Null(WorkspaceCommands.ReplaceByPaths(model, [only, box],
            (IList<IShapeOperand> _, System.Func<int, TELVIBEX.Occt.TopoDS_Shape> _, out List<List<CurvePath>> results) =>
            {
                results = [[]];
                return true;
            }));
        Assert.Equal(new InteractiveEntity[] { only, box }, model.ToArray());
        Assert.Equal(steps, model.UndoHandler.UndoStack.Count);
    }
}
