using TELVIBEX.Common.Serialization;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;

namespace TELVIBEX.Interaction;

/// <summary>
/// Filling several texts as one: the fill dialog's whole-object styles are computed over one
/// outline set, which a group of the texts gives.
/// </summary>
public sealed partial class ModelController
{
    /// <summary>
    /// Replaces the bodies by one group body whose children are copies of their shapes at their
    /// places, and gives the group the draft's fill, as one undo step. False, with nothing
    /// changed, unless there are two or more unlocked 2D bodies of the current document, each
    /// lying flat in the XY plane.
    /// </summary>
    public bool TryGroupForWholeTextFill(IReadOnlyList<Body> bodies, EngravingConfig draft)
        => draft != null && TryGroup(bodies, draft);

    /// <summary>
    /// The same grouping for the group command: the group keeps the default engraving unless a
    /// draft's fill is given.
    /// </summary>
    public bool TryGroup(IReadOnlyList<Body> bodies, EngravingConfig? draft = null)
    {
        var document = _Context.Document;
        if (document == null || bodies == null || bodies.Count < 2 ||
            bodies.Any(body => body?.Shape is not Shape2D || !document.Contains(body) || body.Layer?.IsLocked == true))
            return false;

        var children = new List<Group2D.ChildEntry>();
        foreach (var body in bodies)
        {
            var transform = body.GetTransformation();
            var xAxis = new Vec(1, 0, 0).Transformed(transform);
            var yAxis = new Vec(0, 1, 0).Transformed(transform);
            // A child holds an offset, a Z rotation and its mirror flags: a tilted placement has
            // no place in the group.
            if (Math.Abs(xAxis.Z) > 1e-10 || Math.Abs(yAxis.Z) > 1e-10)
                return false;
            var shape = _CloneForGroup((Shape2D)body.Shape);
            if (shape == null)
                return false;
            var origin = new Pnt(0, 0, 0).Transformed(transform);
            children.Add(new Group2D.ChildEntry
            {
                Shape = shape,
                Name = body.Name,
                PenNumber = body.PenNumber,
                OffsetX = origin.X,
                OffsetY = origin.Y,
                Z = body.Position.Z,
                Rotation = Math.Atan2(xAxis.Y, xAxis.X),
                // A mirrored placement keeps x along xAxis and turns y against yAxis.
                MirrorY = xAxis.X * yAxis.Y - xAxis.Y * yAxis.X < 0
            });
        }

        var group = new Group2D { Children = children };
        if (draft != null)
            group.Engraving.CopyFillSettingsFrom(draft);
        var result = Body.Create(group);
        result.Layer = bodies[0].Layer;
        result.PenNumber = bodies[0].PenNumber;

        // Earlier pending edits are sealed first, so the grouping is an undo step of its own.
        var undoHandler = document.UndoHandler;
        if (undoHandler.CreatePendingCheckpoint() != 0)
            undoHandler.Commit();
        var selection = _Context.WorkspaceController?.Selection;
        var sources = bodies.Cast<InteractiveEntity>().ToArray();
        selection?.ChangeEntitySelection(Array.Empty<InteractiveEntity>(), sources);
        document.SafeDelete(sources);
        document.Add(result, true);
        undoHandler.Commit();
        selection?.SelectEntities(new InteractiveEntity[] { result });
        _Context.WorkspaceController?.Invalidate();
        return true;
    }

    /// <summary>
    /// A copy through the serializer, with ids of its own; null when the shape does not copy.
    /// </summary>
    private static Shape2D? _CloneForGroup(Shape2D source)
    {
        try
        {
            string data = Serializer.Serialize(source, new SerializationContext(SerializationScope.Copy));
            return Serializer.Deserialize<Shape2D>(data, new SerializationContext(SerializationScope.Copy));
        }
        catch (Exception)
        {
            return null;
        }
    }
}
