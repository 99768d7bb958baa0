/*
 * Copies an entity through a serializer round trip. It writes the entity with a clone-scoped
 * context, seals the shared budget and coat storage, then reads the text back. The same
 * GroupBudget and CloneStorage instances go into both contexts, so what was recorded while writing
 * is available while reading. Either side failing raises InvalidDataException listing that
 * context's errors. The reader used for restoring is returned to the caller, while the coat
 * storage is disposed when Create returns.
 */
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core.Auxiliary;
using TELVIBEX.Core.Topology;

namespace TELVIBEX.Core.Shapes;

/// <summary>
/// Creates a temporary, decoupled clone of source geometry by
/// serializing it with the existing serializer and restoring it.
/// </summary>
internal static class ExistingGeometryClone
{
    internal static Entity Create(Entity source, out Reader reader)
    {
        ArgumentNullException.ThrowIfNull(source);

        var budget = new GroupBudget();
        using var coatStorage = new SurfaceCoatMesh.CloneStorage();
        var writeContext = new SerializationContext(SerializationScope.Clone);
        writeContext.SetInstance(budget);
        writeContext.SetInstance(coatStorage);
        ProjectionWorkProgress.Report(ProjectionWorkProgress.Phase.Copying, 0, 0);

        var writer = new Writer();
        if (!Serializer.Serialize(writer, source, writeContext) || writeContext.HasErrors)
            throw new InvalidDataException("The geometry preview could not be serialized: " + string.Join("; ", writeContext.Errors));
        // Sealing here makes any Capture call during reading throw, so only the write pass sets
        // the budget.
        budget.Seal();
        coatStorage.Seal();

        var readContext = new SerializationContext(SerializationScope.Clone);
        readContext.SetInstance(budget);
        readContext.SetInstance(coatStorage);
        reader = new Reader(writer.ToSerializedText(), ReadOptions.AllowJsonTypeFallback, int.MaxValue, int.MaxValue);
        ProjectionWorkProgress.Report(ProjectionWorkProgress.Phase.Restoring, 0, 0);
        // Deserialization runs inside a Text prepared-construction scope that ends when Create
        // returns.
        using var analysisScope = Text.BeginPreparedConstruction();
        var restored = Serializer.Deserialize<Entity>(reader, readContext);
        // A restored object is still rejected if the read context logged errors.
        if (restored is null || readContext.HasErrors)
            throw new InvalidDataException("The geometry preview could not be restored: " + string.Join("; ", readContext.Errors));
        return restored;
    }

    // Records the largest object-graph count seen while writing; sealed before reading.
    internal sealed class GroupBudget
    {
        internal int Entries { get; private set; }
        internal bool Reading { get; private set; }

        internal void Capture(Group2D group)
        {
            if (Reading)
                throw new InvalidOperationException("The geometry clone budget is sealed.");
            // Keeps the maximum, not a sum: groups of 12 and 30 entries leave Entries at 30.
            Entries = Math.Max(Entries, group.ValidateObjectGraph(int.MaxValue));
        }

        internal void Seal()
        {
            Reading = true;
        }
    }
}
