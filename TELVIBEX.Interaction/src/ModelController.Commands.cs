using TELVIBEX.Core;
using TELVIBEX.Core.Topology;

namespace TELVIBEX.Interaction;

/// <summary>
/// Removing objects from the current document, as the delete and cut commands do.
/// </summary>
public sealed partial class ModelController
{
    /// <summary>
    /// Removes the entities of the current document from it, each as an undoable change; the
    /// caller commits the step. Entities of other documents are left alone.
    /// </summary>
    public void Delete(IEnumerable<InteractiveEntity> entities)
    {
        var document = _Context.Document;
        if (document == null || entities == null)
            return;
        foreach (var entity in entities.Where(e => e != null && document.Contains(e)).ToList())
            document.Remove(entity, true);
    }
}
