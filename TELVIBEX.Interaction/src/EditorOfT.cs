using TELVIBEX.Core;
using TELVIBEX.Core.Topology;

namespace TELVIBEX.Interaction;

/// <summary>
/// The editor of one entity of type T.
/// </summary>
public abstract partial class Editor<T> : Editor where T : Entity
{
    public T Entity { get; private set; } = null!;

    internal override Type EntityType => typeof(T);

    public override object? GetEntity() => Entity;

    internal override void SetEntity(Entity entity)
    {
        Entity = (T)entity;
    }
}
