/*
 * A per-thread scope that is active while one stage of an ordered engraving program is being
 * converted for a root shape. Inside it, the static hooks redirect outline, fill and ordering
 * flags, process snapshots, geometry and auto-text lookups for the shapes under that root.
 * Constructing a scope makes it current, and Dispose restores the scope that was current before,
 * so nested scopes must be disposed in reverse order on the same thread. Geometry requests are
 * answered with a detached serialize/deserialize copy whose engraving configs are rewritten to the
 * stage's parameters. That copy is cached per shape until the shape's display signature changes.
 */
using TELVIBEX.Common;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;

namespace TELVIBEX.Core.Laser;

internal sealed class ObjectEngravingStageConversion : IDisposable
{
    /// <summary>
    /// Top of the per-thread scope stack. Each instance links to the scope below it through
    /// _Previous.
    /// </summary>
    [ThreadStatic] private static ObjectEngravingStageConversion? _Current;
    /// <summary>
    /// When this is nonzero, Current reports null, so hooks reached while a copy is being built see
    /// raw values and do not recurse into GeometrySource.
    /// </summary>
    [ThreadStatic] private static int _Bypass;
    /// <summary>
    /// Keyed by reference identity. Each entry stores the source's DisplaySignature at copy time,
    /// and a cached copy is reused only while that signature still matches.
    /// </summary>
    private readonly Dictionary<Shape, (long Signature, Shape Copy)> _Geometry =
        new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<Shape, CylinderProjection> _ProjectionFrames =
        new(ReferenceEqualityComparer.Instance);

    private readonly ObjectEngravingStageConversion? _Previous;
    private readonly HashSet<Shape> _Shapes;
    private readonly HashSet<EngravingConfig> _Configs;
    private readonly Dictionary<(Text Text, string State), PreparedAutoTextValue> _TextValues;
    internal readonly Shape Root;
    internal readonly ObjectEngravingStage Stage;
    internal readonly ObjectEngravingStageOccurrence Occurrence;
    private bool _Disposed;

    internal static ObjectEngravingStageConversion? Current => _Bypass == 0 ? _Current : null;

    internal static bool HasProgram(Shape? shape) =>
        shape is IEngravable { Engraving.OrderedProgram: { IsLegacy: false } };

    internal static bool ContainsProgram(Shape root) =>
        ObjectProcessSelectionValues.Shapes(root).Any(HasProgram);

    internal static bool HasAutoRotateHatch(Shape root) =>
        ObjectProcessSelectionValues.Shapes(root).Where(HasProgram).Any(shape =>
        {
            ObjectEngravingProgram program = ((IEngravable)shape).Engraving.OrderedProgram;
            for (int index = 0; index < program.ActiveStageCount; index++)
            {
                ObjectEngravingStage stage = program.Stages[index];
                if (!stage.Parameters.Fill) continue;
                // A probe scope is opened for each fill stage so that HasEnabledConfig reads
                // stage-adjusted flags. It is disposed before the next stage is tried or the
                // result is returned.
                using var probe = new ObjectEngravingStageConversion(
                    shape,
                    stage,
                    new(Guid.NewGuid(), shape.Guid, stage.StageId, index, stage.RepeatCount),
                    []);
                if (AutoRotateHatchShapeTraversal.HasEnabledConfig(shape))
                    return true;
            }
            return false;
        });

    internal ObjectEngravingStageConversion(
        Shape root,
        ObjectEngravingStage stage,
        ObjectEngravingStageOccurrence occurrence,
        Dictionary<(Text Text, string State), PreparedAutoTextValue> textValues)
    {
        Root = root;
        Stage = stage;
        Occurrence = occurrence;
        // The outer scope must be captured before _Current is replaced. Dispose restores it from
        // here.
        _Previous = _Current;
        _TextValues = textValues;
        _Shapes = new(ObjectProcessSelectionValues.Shapes(root), ReferenceEqualityComparer.Instance);
        // Null engraving configs are filtered out. Only configs belonging to shapes under the root
        // are redirected by the flag hooks.
        _Configs = new(_Shapes.OfType<IEngravable>()
                .Select(value => value.Engraving).Where(value => value is not null)!, ReferenceEqualityComparer.Instance)!;
        _Current = this;
    }

    public void Dispose()
    {
        // A repeated Dispose is ignored, so _Current cannot be reset to a stale outer scope twice.
        if (_Disposed) return;
        _Disposed = true;
        _Current = _Previous;
    }

    internal static bool Outline(EngravingConfig? config, bool raw) =>
        Current is { } scope && scope._Configs.Contains(config!)
            ? scope.Stage.Parameters.Outline : raw;

    /// <summary>
    /// Inside the scope, stage Fill off always gives false. With stage Fill on and raw false, only
    /// slot 0 of a config that uses an implicit primary fill slot gives true, and slot 1 of that
    /// config gives false. Outside the scope, raw is returned unchanged.
    /// </summary>
    internal static bool Fill(EngravingConfig? config, bool raw, int slot = 0) =>
        Current is { } scope && scope._Configs.Contains(config!)
            ? scope.Stage.Parameters.Fill && (raw || (slot == 0 && config!.UsesImplicitPrimaryFillSlot))
            : raw;

    internal static bool FillFirst(EngravingConfig? config, bool raw) =>
        Current is { } scope && scope._Configs.Contains(config!)
            ? scope.Stage.Parameters.FillFirst : raw;

    internal static ObjectProcessSnapshot Capture(Shape shape, ObjectEngravingValues raw)
    {
        if (Current is not { } scope || !scope._Shapes.Contains(shape))
            return ObjectProcessSnapshot.Capture(shape.Guid, raw);
        // This is true for a non-root shape that shares the root's engraving config instance.
        bool keepInnerCount = scope.Root is IEngravable innerRoot &&
            shape != scope.Root &&
            shape is IEngravable engravable &&
            ReferenceEquals(engravable.Engraving, innerRoot.Engraving);
        // Passes are forced to 1. For a shape that shares the root's config, only the
        // CarvingsPasses override bit survives. For any other shape, every override except
        // CarvingsPasses is kept.
        ObjectEngravingValues inner = raw with
        {
            CarvingsPasses = 1,
            Overrides = keepInnerCount
                ? raw.Overrides & ObjectProcessField.CarvingsPasses
                : raw.Overrides & ~ObjectProcessField.CarvingsPasses
        };
        ObjectProcessSnapshot selected = ObjectProcessSnapshot.Capture(shape.Guid, inner);
        if (shape != scope.Root) return selected;

        // For the root only, the stage parameters, with a single pass and CarvingsPasses marked as
        // overridden, are captured under the stage id and overlaid with the shape's own snapshot.
        ObjectEngravingValues stage = scope.Stage.Parameters with
        {
            CarvingsPasses = 1,
            Overrides = scope.Stage.Parameters.Overrides | ObjectProcessField.CarvingsPasses
        };
        return ObjectProcessSnapshot.Overlay(
            ObjectProcessSnapshot.Capture(scope.Stage.StageId, stage),
            selected);
    }

    /// <summary>
    /// Only for the scope's root is the outer snapshot returned without its carving count. Every
    /// other shape gets outer unchanged.
    /// </summary>
    internal static ObjectProcessSnapshot? ConversionOuter(
        Shape shape,
        ObjectProcessSnapshot? outer) =>
        Current is { } scope && shape == scope.Root
            ? outer?.WithoutCarvingCount() : outer;

    internal static Shape GeometrySource(Shape source)
    {
        if (Current is not { } scope || !scope._Shapes.Contains(source)) return source;
        // On a cache hit with an unchanged signature, the earlier copy is returned. If the
        // signature has changed, a fresh copy replaces the cache entry.
        if (scope._Geometry.TryGetValue(source, out var cached) &&
            cached.Signature == source.DisplaySignature)
            return cached.Copy;
        Shape copy = scope.CopyGeometrySource(source, frameOnly: false);
        scope._Geometry[source] = (source.DisplaySignature, copy);
        return copy;
    }

    internal static bool TryGeometrySource(Shape source, out Shape copy)
    {
        copy = GeometrySource(source);
        // Success means a scope produced a copy. Outside a scope, or for a foreign shape, the
        // source itself comes back and the method returns false.
        return !ReferenceEquals(copy, source);
    }

    internal static bool TryCylinderProjection(
        Shape2D source,
        out CylinderProjection? projection,
        out Occt.TopoDS_Shape? drawing)
    {
        projection = null;
        drawing = null;
        if (TryGeometrySource(source, out Shape candidate) && candidate is Shape2D geometry &&
            geometry.TryGetCylinderProjection(out projection, out drawing))
        {
            // The non-null assertion is safe here only because a true TryGeometrySource implies
            // that a scope was current.
            ObjectEngravingStageConversion scope = Current!;
            // The drawing comes from the full copy, but the projection is replaced by one taken
            // from a frame-only copy (outline on, all fills off). That frame is cached per source
            // for the scope's lifetime without a signature check.
            if (!scope._ProjectionFrames.TryGetValue(source, out projection))
            {
                if (!((Shape2D)scope.CopyGeometrySource(source, frameOnly: true))
                    .TryGetCylinderProjection(out projection, out _))
                    throw new InvalidOperationException(
                        "The ordered stage cylinder frame is unavailable.");
                scope._ProjectionFrames.Add(source, projection);
            }
            return true;
        }
        return false;
    }

    private static string TextState(Text text) => AutoTextGeometryHistory.State(text);

    internal static bool TryFrozenText(
        Text text, out PreparedAutoTextValue value)
    {
        value = default;
        // The key includes the text's current history state, so a text whose state has changed
        // misses the frozen value.
        return Current is { } scope && scope._Shapes.Contains(text) &&
            scope._TextValues.TryGetValue((text, TextState(text)), out value);
    }

    internal static void RememberText(
        Text text, PreparedAutoTextValue value)
    {
        if (Current is { } scope && scope._Shapes.Contains(text))
            scope._TextValues[(text, TextState(text))] = value;
    }

    private Shape CopyGeometrySource(Shape source, bool frameOnly)
    {
        // This map must be built before the bypass counter is raised. TryFrozenText reads Current,
        // which would be null afterwards, and every text would then fall back to its raw prepared
        // string.
        Dictionary<object, PreparedAutoTextValue> texts =
            _Shapes.OfType<Text>().ToDictionary<Text, object, PreparedAutoTextValue>(
                text => text,
                text =>
                {
                    string raw = text.GetPreparedMarkingText();
                    return TryFrozenText(text, out PreparedAutoTextValue value)
                        ? value
                        : new(raw, [], null);
                },
                ReferenceEqualityComparer.Instance);
        // The decrement in finally restores the counter even when the copy fails with an
        // exception.
        _Bypass++;
        try
        {
            using var scope = CoreContext.Current.MessageHandler.BeginDetachedGeometryPreview();
            // The body is serialized when the shape has one. Otherwise the shape itself is
            // serialized.
            string payload = Serializer.Serialize(
                (object?)source.Body ?? source,
                new(SerializationScope.Session));
            var reader = new Reader(ref payload, ReadOptions.AllowMissingShapeParameters);
            Entity root = Serializer.Deserialize<Entity>(
                reader,
                new(SerializationScope.Session)) ??
                throw new InvalidOperationException(
                    "The ordered stage geometry is unavailable.");
            // The returned copy is the instance recreated under the source's Guid, not the
            // deserialized root entity.
            if (!reader.TryGetInstance(source.Guid, out object? copied) || copied is not Shape copy)
                throw new InvalidOperationException(
                    "The ordered stage geometry could not be copied.");
            AutoTextGeometryHistory.MapDetached(source, reader);
            // Every entity the reader recreated is collected once by reference. Ids that resolve
            // to nothing or to a non-entity are dropped.
            Entity[] recreated = [.. reader.RecreatedGuids.Keys.Select(id =>
                    reader.TryGetInstance(id, out object? value) ? value as Entity : null)
                .Where(item => item is not null).Distinct<Entity?>(ReferenceEqualityComparer.Instance)!];
            // A recreated entity still owned by a document would mean the copy is tied to live
            // document data, so the copy is rejected.
            if (recreated.Any(item => item.OwnerDocument is not null))
                throw new InvalidOperationException(
                    "The ordered stage copy retained a live document.");
            // ToDictionary throws if two recreated entities share a Guid.
            Dictionary<Guid, Entity> byId = recreated.ToDictionary(item => item.Guid);
            // Operand resolvers are rebound so that ids resolve among the recreated clones. An id
            // that is not found yields null.
            foreach (ModifierBase2D modifier in recreated.OfType<ModifierBase2D>())
                foreach (BodyShapeOperand operand in modifier.Operands.OfType<BodyShapeOperand>())
                    operand.SetObjectEditCloneResolver(id =>
                        byId.TryGetValue(id, out Entity? value)
                            ? value as Shape
                            : null);
            foreach (PathText text in recreated.OfType<PathText>())
                text.PathOperand?.SetObjectEditCloneResolver(id =>
                    byId.TryGetValue(id, out Entity? value)
                        ? value as Shape
                        : null);
            foreach (Shape shape in _Shapes)
            {
                if (!reader.TryGetInstance(shape.Guid, out object? value)) continue;
                if (value is not Shape clone) continue;
                // Each clone's config is rewritten to plain legacy settings driven by the stage.
                // The clone then renders this stage alone with one pass.
                if (clone is IEngravable engravable && engravable.Engraving is { } config)
                {
                    config.OrderedProgram = ObjectEngravingProgram.Legacy;
                    config.CarvingsPasses = 1;
                    config.ObjectProcessOverrides &= ~ObjectProcessField.CarvingsPasses;
                    // A frame-only copy forces outline on and every fill slot off. Otherwise
                    // outline follows the stage, and each fill slot stays on only when the stage
                    // fills and the slot was already enabled, or implicitly enabled for the
                    // primary fill.
                    config.IsOutlineEnabled = frameOnly || Stage.Parameters.Outline;
                    config.IsFillEnabled = !frameOnly &&
                        (Stage.Parameters.Fill &&
                        (config.IsFillEnabled || config.UsesImplicitPrimaryFillSlot));
                    config.Slot2Enabled = !frameOnly && Stage.Parameters.Fill && config.Slot2Enabled;
                    config.Slot3Enabled = !frameOnly && Stage.Parameters.Fill && config.Slot3Enabled;
                    config.FillBeforeOutline = Stage.Parameters.FillFirst;
                    // The source shape's own config provides the ordered-stage runtime data copied
                    // into the clone.
                    config.CopyOrderedStageRuntimeFrom(((IEngravable)shape).Engraving!);
                }
                if (shape is Text sourceText && clone is Text cloneText)
                    AutoTextGeometryHistory.PrepareOrderedDetached(
                        cloneText, sourceText, texts[sourceText]);
            }
            return copy;
        }
        finally { _Bypass--; }
    }
}
