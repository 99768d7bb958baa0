/*
 * Builds the body list the red-light contour pass plans from, turning filled shapes into
 * outline-only geometry without touching the live document. PrepareBodies finds bodies whose shape
 * tree contains fill, serializes just those into a snapshot, deserializes private copies, and
 * rewrites their engraving settings so fill is off and filled subtrees draw outlines. Untouched
 * bodies stay as the original instances, and copied ones replace them at the same index. The
 * result exposes the mixed list, tells whether a copied shape was a fill source, and on Dispose
 * removes the Text copies the deserialization created.
 */
using System.Collections;
using System.Runtime.CompilerServices;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;

namespace TELVIBEX.Core.Laser;

// The red-light path must observe exactly the body the normal planner consumes; deriving fill
// sources from the raw Shape again could disagree with a constructed Group2D whose
// ToActual output is temporarily disabled.
public sealed class RedLightContourGeometry
    : IReadOnlyList<Body>, IDisposable
{
    private readonly IReadOnlyList<Body> _Bodies;
    /// <summary>
    /// Text instances created by deserialization; empty when nothing was copied.
    /// </summary>
    private readonly Text[] _TextCopies;
    /// <summary>
    /// Copied shapes that had fill before ConfigureContours cleared it, compared by reference; null
    /// when no body needed copying, so IsFillSource is then false for every shape.
    /// </summary>
    private readonly HashSet<Shape>? _FillSources;

    private RedLightContourGeometry(
        IReadOnlyList<Body> bodies,
        Text[]? textCopies = null,
        HashSet<Shape>? fillSources = null)
    {
        _Bodies = bodies;
        _TextCopies = textCopies ?? [];
        _FillSources = fillSources;
    }

    // Fill sources intentionally remain referenced by copied modifier operands, so their
    // document-owned profile handle cannot be disposed here. The red-light pass only
    // observes profiles and never mutates or releases them.
    public bool IsFillSource(Shape? shape) =>
        shape is not null && (_FillSources?.Contains(shape) ?? false);

    public int Count => _Bodies.Count;

    public Body this[int index] => _Bodies[index];

    public IEnumerator<Body> GetEnumerator() =>
        _Bodies.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() =>
        GetEnumerator();

    public void Dispose()
    {
        foreach (var text in _TextCopies)
            text.Remove();
    }

    public static RedLightContourGeometry PrepareBodies(
        IReadOnlyList<Body>? bodies,
        Action<ulong> checkAllocation)
    {
        ArgumentNullException.ThrowIfNull(checkAllocation);
        // A null list is treated as empty and comes back wrapped unchanged.
        bodies ??= [];
        var sources = Enumerable.Range(0, bodies.Count)
            .Where(index => Geometry(bodies[index]?.Shape).Any(HasFill))
            .ToArray();
        if (sources.Length == 0)
            return new(bodies);

        // Copy only shapes with effective fill, every descendant reachable through Group2D
        // children and ModifierBase2D operands, and the existing Text caches whose ViewTransform
        // interprets engraving fill semantics. Fill children are deliberately omitted; otherwise
        // an overlapping fill-free outline parent would still be filled. In independent private
        // serialization copies, replace only actual copied output with outline-only fields.
        // Type.Id, instance-pool dependency order, Text null-cache markers, and public-pool
        // exclusion all match the existing Text.CreateReadonlySerializationProxy() contract, but
        // are preserved here without mutating the live document graph or accepting any UID
        // regeneration.
        var snapshot = RedLightGeometrySnapshot.Capture(
            sources.Select(index => bodies[index]).ToArray(),
            checkAllocation,
            value => value is Text text
                ? text.CreateReadonlySerializationProxy()
                : value is ImageGeneratedShape image
                    ? image.CreateReadonlySerializationProxy()
                    : value);
        var context = snapshot.CreateReadContext();
        try
        {
            // The callback gets twice the snapshot's resident estimate before deserialization
            // starts, so an exception from it stops the copy before any objects are read.
            checkAllocation(snapshot.ResidentManagedEstimate * 2);
            var copied = Serializer.Deserialize<Body[]>(
                new Reader(
                    snapshot.Text,
                    maxObjects: int.MaxValue,
                    maxCollectionItems: int.MaxValue),
                context);
            // Copies must match the selected bodies one to one and the context must report no
            // errors; otherwise the copy is rejected and the catch below removes any Text
            // instances it created.
            if (copied is null || copied.Length != sources.Length || context.HasErrors)
                throw new InvalidOperationException(
                    "Red-light contour geometry could not be copied.");
            // Starts from the original list so unselected bodies keep their positions and
            // identities.
            var result = bodies.ToArray();
            var fills = new HashSet<Shape>(ReferenceEqualityComparer.Instance);
            for (var i = 0; i < copied.Length; i++)
            {
                // ConfigureContours reports fill sources in the copied graph, which IsFillSource
                // later matches by reference.
                fills.UnionWith(ConfigureContours(copied[i]));
                CopyPreviewSelection(bodies[sources[i]].Shape, copied[i].Shape);
                result[sources[i]] = copied[i];
            }
            return new(
                result,
                context.GetInstanceList<Shape>().OfType<Text>().ToArray(),
                fills);
        }
        catch
        {
            // Removes Text copies left by a partial or rejected deserialization before rethrowing
            // the original exception.
            foreach (var text in context.GetInstanceList<Shape>().OfType<Text>())
                text.Remove();
            throw;
        }
    }

    private static HashSet<Shape> ConfigureContours(Body body)
    {
        // The set is built eagerly here, before the loop below clears fill flags, so it reflects
        // the fill state as copied.
        var fills = new HashSet<Shape>(
            Geometry(body.Shape).Where(HasFill),
            ReferenceEqualityComparer.Instance);
        var emitted = new Dictionary<Shape, bool>(ReferenceEqualityComparer.Instance);
        var pending = new Stack<(Shape Shape, bool UnderFill)>();
        if (body.Shape is not null)
            pending.Push((body.Shape, false));

        while (pending.Count > 0)
        {
            var current = pending.Pop();
            var underFill = current.UnderFill || fills.Contains(current.Shape);
            // A shape is revisited only if it is now reached under a fill and was not before.
            // Example: a shared operand first reached through an unfilled group is stored as
            // false; reached again through a filled modifier, it is processed once more and gets
            // outlines enabled. A shape first reached under fill is never downgraded.
            if (emitted.TryGetValue(current.Shape, out var emittedUnderFill)
                && (emittedUnderFill || !underFill))
                continue;
            emitted[current.Shape] = underFill;

            if (current.Shape is IEngravable engravable
                && engravable.Engraving is { } engraving)
            {
                // Fill and both extra slots are always disabled; outlines are forced on only under
                // a fill, otherwise the copy keeps its own outline setting.
                engraving.IsFillEnabled = false;
                engraving.Slot2Enabled = false;
                engraving.Slot3Enabled = false;
                if (underFill)
                {
                    engraving.IsOutlineEnabled = true;
                }

                if (engraving.OrderedProgram is { IsLegacy: false } program)
                {
                    var stages = program.Stages.ToArray();
                    // Only the first ActiveStageCount stages are rewritten; later stages pass into
                    // the new program unchanged.
                    for (var index = 0; index < program.ActiveStageCount; index++)
                    {
                        var stage = stages[index];
                        // Example: an active stage with Outline false and Fill true becomes
                        // Outline true, Fill false under a fill, or Outline false, Fill false
                        // elsewhere.
                        var parameters = stage.Parameters with
                        {
                            Outline = underFill || stage.Parameters.Outline,
                            Fill = false,
                        };
                        stages[index] = new ObjectEngravingStage(
                            stage.StageId,
                            parameters,
                            stage.RepeatCount);
                    }
                    engraving.OrderedProgram = ObjectEngravingProgram.Create(
                        program.ActiveStageCount,
                        stages);
                }
            }

            foreach (var child in Children(current.Shape))
                pending.Push((child, underFill));
        }
        return fills;
    }

    /// <summary>
    /// Copies SelectedChildIndex from each original group to its copy, pairing children by index
    /// down the tree and stopping at the shorter child list.
    /// </summary>
    private static void CopyPreviewSelection(Shape? source, Shape? copy)
    {
        if (source is not Group2D sourceGroup || copy is not Group2D copyGroup)
            return;
        copyGroup.SelectedChildIndex = sourceGroup.SelectedChildIndex;
        for (var i = 0; i < int.Min(sourceGroup.Children.Count, copyGroup.Children.Count); i++)
            CopyPreviewSelection(
                sourceGroup.Children[i]?.Shape,
                copyGroup.Children[i]?.Shape);
    }

    private static bool HasFill(Shape? shape)
    {
        // Shapes that are not engravable or have no engraving settings never count as filled.
        if (shape is not IEngravable { Engraving: { } engraving })
            return false;
        var hasFill = engraving.Style != HatchStyle.None;
        var hasSlotFill = (engraving.Slot2Enabled && engraving.Slot2Style != HatchStyle.None)
            || (engraving.Slot3Enabled && engraving.Slot3Style != HatchStyle.None);
        // Reads as (IsFillEnabled && hasFill) || hasSlotFill, so an enabled slot with a style
        // counts even when the main fill is off.
        if (engraving.IsFillEnabled && hasFill || hasSlotFill)
            return true;
        // Otherwise a main hatch style still counts when a non-legacy program has an active stage
        // with Fill set and a positive repeat count; e.g. IsFillEnabled false, Style set, stage 0
        // Fill true with RepeatCount 1 gives true, while RepeatCount 0 gives false.
        if (!hasFill || engraving.OrderedProgram is not { IsLegacy: false } program)
            return false;
        return program.Stages.Take(program.ActiveStageCount)
            .Any(stage => stage.Parameters.Fill && stage.RepeatCount > 0);
    }

    private static IEnumerable<Shape> Geometry(Shape? root)
    {
        if (root is null)
            yield break;

        // Depth-first over Children with a reference-identity seen set, so shared or cyclic
        // references yield each shape once; enumeration is lazy.
        var pending = new Stack<Shape>();
        var seen = new HashSet<Shape>(ReferenceEqualityComparer.Instance);
        pending.Push(root);
        while (pending.Count > 0)
        {
            var shape = pending.Pop();
            if (!seen.Add(shape))
                continue;
            yield return shape;
            foreach (var child in Children(shape))
                pending.Push(child);
        }
    }

    private static IEnumerable<Shape> Children(Shape? shape)
    {
        // Group children with a null entry or a null Shape are skipped.
        if (shape is Group2D group)
            foreach (var child in group.Children)
            {
                if (child?.Shape is not null)
                    yield return child.Shape;
            }
        if (shape is ModifierBase2D modifier)
            foreach (var operand in modifier.Operands)
            {
                // Modifier operands contribute either a Shape directly or the Shape held by a
                // BodyShapeOperand; other operands are ignored.
                if (operand is Shape operandShape)
                    yield return operandShape;
                else if (operand is BodyShapeOperand { Shape: { } bodyShape })
                    yield return bodyShape;
            }
    }
}
