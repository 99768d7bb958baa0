namespace TELVIBEX.Common.Serialization;

/// <summary>
/// Held in the context of a Clone pass (<c>context.SetInstance(options)</c>): the entities the
/// clone copies. A cloned object that names an entity outside this set by id keeps no link to it.
/// </summary>
public sealed class CloneOptions
{
    private readonly HashSet<Guid> _EntitiesToClone;

    public CloneOptions(IEnumerable<Guid> entitiesToClone)
    {
        _EntitiesToClone = new HashSet<Guid>(entitiesToClone);
    }

    public bool IsEntityToClone(Guid id) => _EntitiesToClone.Contains(id);
}
