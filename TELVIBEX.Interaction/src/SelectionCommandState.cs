/*
 * Summarizes a selection of interactive entities into a fixed set of counts and flags, and from
 * those decides which selection commands are enabled. Create walks the list once. Each "All" flag
 * starts true and is cleared by the first entity that fails it, while the counts and "Has" flags
 * only grow. A private mutable builder collects these values, and ToState copies them into the
 * init-only result. The Can properties read only the stored values, so a state shows the selection
 * as it was when Create ran and has to be rebuilt when the selection changes.
 */
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;

namespace TELVIBEX.Interaction;

internal sealed class SelectionCommandState
{

    public int SelectedCount { get; private init; }
    public int BodyCount { get; private init; }
    public bool AllInCurrentDocument { get; private init; }
    public bool AllBodies { get; private init; }
    public bool AllBodyShapesAre2D { get; private init; }
    public bool AllTransformable { get; private init; }
    public bool AllSolidBodies { get; private init; }
    public bool AllSketchBodies { get; private init; }
    public bool AllSolidOrMeshBodies { get; private init; }
    public bool AllSortableBodies { get; private init; }
    public int SolidBodyCount { get; private init; }
    public int SurfaceProjectionTargetCount { get; private init; }
    public bool HasGroup2D { get; private init; }
    public bool HasSelectedGroupChild { get; private init; }
    public bool HasUncombineTarget { get; private init; }
    public bool HasFillTarget { get; private init; }
    public bool HasNonSolidEngravableBody { get; private init; }
    /// <summary>
    /// This is the shared gate for whole-selection commands: every entity must be a body contained
    /// in the given model, and no selected 2D group may report a selected child.
    /// </summary>
    private bool CanOperateOnWholeSelection => !HasSelectedGroupChild && AllInCurrentDocument && AllBodies;
    public bool CanCombine => SelectedCount > 1 && CanOperateOnWholeSelection && AllBodyShapesAre2D;
    public bool CanUncombine => !HasSelectedGroupChild && AllInCurrentDocument && HasUncombineTarget;
    public bool CanGroup => SelectedCount >= 2 && CanOperateOnWholeSelection && AllBodyShapesAre2D;
    public bool CanUngroup => !HasSelectedGroupChild && AllInCurrentDocument && HasGroup2D;
    public bool CanCombineVectors => SelectedCount >= 2 && CanOperateOnWholeSelection && AllBodyShapesAre2D;
    public bool CanMirror => SelectedCount > 0 && CanOperateOnWholeSelection;
    public bool CanAlign => SelectedCount > 0 && CanOperateOnWholeSelection;
    public bool CanDistribute => SelectedCount >= 2 && CanOperateOnWholeSelection;
    public bool CanSort => SelectedCount >= 2 && CanOperateOnWholeSelection && AllSortableBodies;
    public bool CanCenter => SelectedCount > 0 && CanOperateOnWholeSelection;
    public bool CanFill => HasFillTarget;
    /// <summary>
    /// Projection needs exactly one solid or mesh body as the target, at least one sketch body with
    /// an engraving, and no 2D group. One solid plus one engraved sketch gives a count of 1 and
    /// enables it, while two solids plus a sketch give a count of 2 and disable it.
    /// </summary>
    public bool CanProjectTo3D => SelectedCount >= 2
        && CanOperateOnWholeSelection
        && !HasGroup2D
        && SurfaceProjectionTargetCount == 1
        && HasNonSolidEngravableBody;

    /// <summary>
    /// If the document is null, AllInCurrentDocument starts false. For a null or empty list the
    /// result has SelectedCount 0, and every Can property is false, because each one needs either a
    /// nonzero count or a "Has" flag that stays false.
    /// </summary>
    public static SelectionCommandState Create(IReadOnlyList<InteractiveEntity>? entities,
        Model? document)
    {
        var builder = new SelectionCommandStateBuilder
        {
            SelectedCount = entities?.Count ?? 0,
            AllInCurrentDocument = document is not null,
            AllBodies = true,
            AllBodyShapesAre2D = true,
            AllTransformable = true,
            AllSolidBodies = true,
            AllSketchBodies = true,
            AllSolidOrMeshBodies = true,
            AllSortableBodies = true
        };
        if (entities is null || entities.Count == 0)
            return builder.ToState();

        foreach (var entity in entities)
        {
            // A null entry still counts toward SelectedCount. It clears this flag here and,
            // because it is not a Body, every body flag below.
            if (document is null || entity is null || !document.ContainsEntity(entity))
                builder.AllInCurrentDocument = false;

            if (entity is not ITransformable)
                builder.AllTransformable = false;

            // A non-body entity clears all body-specific "All" flags at once and is skipped for
            // the body checks that follow.
            if (entity is not Body body)
            {
                builder.AllBodies = false;
                builder.AllBodyShapesAre2D = false;
                builder.AllSolidBodies = false;
                builder.AllSketchBodies = false;
                builder.AllSolidOrMeshBodies = false;
                builder.AllSortableBodies = false;
                continue;
            }

            builder.BodyCount++;
            var shape = body.Shape;
            // A body with a null shape fails this check too. Its ShapeType is then null, so it
            // also clears the solid, sketch and solid-or-mesh flags.
            if (shape is not Shape2D)
                builder.AllBodyShapesAre2D = false;

            var shapeType = shape?.ShapeType;
            if (shapeType != ShapeType.Solid)
                builder.AllSolidBodies = false;
            else
                builder.SolidBodyCount++;
            if (shapeType != ShapeType.Sketch)
                builder.AllSketchBodies = false;
            if (shapeType is ShapeType.Solid or ShapeType.Mesh)
                builder.SurfaceProjectionTargetCount++;
            else
                builder.AllSolidOrMeshBodies = false;

            // A body is sortable only if it is visible and its shape is engravable.
            if (!body.IsVisible || shape is not IEngravable)
                builder.AllSortableBodies = false;

            // This is set only for sketch-typed shapes that carry a non-null engraving.
            if (shape is IEngravable { Engraving: not null } && shapeType == ShapeType.Sketch)
                builder.HasNonSolidEngravableBody = true;

            if (shape is Group2D group)
            {
                builder.HasGroup2D = true;
                if (group.TryGetSelectedChild(out _, out _))
                    builder.HasSelectedGroupChild = true;
            }

            // Once a target is found, the recursive helpers are no longer called for later bodies.
            if (!builder.HasUncombineTarget && ContainsUncombineTarget(body))
                builder.HasUncombineTarget = true;

            if (!builder.HasFillTarget && ContainsFillTarget(shape))
                builder.HasFillTarget = true;
        }

        return builder.ToState();
    }

    /// <summary>
    /// Searches depth-first through nested Group2D children and stops at the first engravable shape
    /// with a non-null engraving. Any other non-group shape ends its branch with false.
    /// </summary>
    private static bool ContainsFillTarget(Shape? shape)
    {
        if (shape is null)
            return false;
        if (shape is IEngravable { Engraving: not null })
            return true;
        if (shape is not Group2D group)
            return false;

        foreach (var child in group.Children)
        {
            if (ContainsFillTarget(child.Shape))
                return true;
        }
        return false;
    }
    /// <summary>
    /// Walks back along a chain of 2D modifiers until it reaches a PathCurve and decides on that
    /// curve. A predecessor is either a shape itself or a BodyShapeOperand. For an operand, the
    /// shape is looked up by id in the source body's model, falling back to that body's current
    /// shape. Any other shape type, a null predecessor, or an exception during the lookup gives
    /// false.
    /// </summary>
    private static bool ContainsUncombineTarget(Body? body)
    {
        Shape? shape = body?.Shape;
        while (shape is not null)
        {
            if (shape is PathCurve curve)
                return curve.IsCombinedObject || curve.HasVectorUnionArchive || body?.Name?.EndsWith("_XOR", StringComparison.OrdinalIgnoreCase) == true;

            if (shape is not ModifierBase2D modifier)
                return false;

            var predecessor = modifier.Predecessor;
            if (predecessor is null)
                return false;
            if (predecessor is Shape preceding)
            {
                shape = preceding;
                continue;
            }
            if (predecessor is BodyShapeOperand preserved)
            {
                try
                {
                    var sourceBody = preserved.Body;
                    if (sourceBody is null)
                        return false;
                    shape = sourceBody.Model?.FindInstance(preserved.ShapeId) as Shape ?? sourceBody.Shape;
                }
                catch
                {
                    return false;
                }
                continue;
            }

            return false;
        }

        return false;
    }

    /// <summary>
    /// Holds mutable fields because the result's properties can only be set at initialization.
    /// ToState copies each field once into a new state.
    /// </summary>
    private sealed class SelectionCommandStateBuilder
    {
        public int SelectedCount;
        public int BodyCount;
        public bool AllInCurrentDocument;
        public bool AllBodies;
        public bool AllBodyShapesAre2D;
        public bool AllTransformable;
        public bool AllSolidBodies;
        public bool AllSketchBodies;
        public bool AllSolidOrMeshBodies;
        public bool AllSortableBodies;
        public int SolidBodyCount;
        public int SurfaceProjectionTargetCount;
        public bool HasGroup2D;
        public bool HasSelectedGroupChild;
        public bool HasUncombineTarget;
        public bool HasFillTarget;
        public bool HasNonSolidEngravableBody;

        public SelectionCommandState ToState() => new()
        {
            SelectedCount = SelectedCount,
            BodyCount = BodyCount,
            AllInCurrentDocument = AllInCurrentDocument,
            AllBodies = AllBodies,
            AllBodyShapesAre2D = AllBodyShapesAre2D,
            AllTransformable = AllTransformable,
            AllSolidBodies = AllSolidBodies,
            AllSketchBodies = AllSketchBodies,
            AllSolidOrMeshBodies = AllSolidOrMeshBodies,
            AllSortableBodies = AllSortableBodies,
            SolidBodyCount = SolidBodyCount,
            SurfaceProjectionTargetCount = SurfaceProjectionTargetCount,
            HasGroup2D = HasGroup2D,
            HasSelectedGroupChild = HasSelectedGroupChild,
            HasUncombineTarget = HasUncombineTarget,
            HasFillTarget = HasFillTarget,
            HasNonSolidEngravableBody = HasNonSolidEngravableBody
        };
    }
}
