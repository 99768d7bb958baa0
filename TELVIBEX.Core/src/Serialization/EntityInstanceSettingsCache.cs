using System;
using System.Collections.Generic;
using TELVIBEX.Core.Topology;

namespace TELVIBEX.Core.Serialization;

/// <summary>
/// Settings kept per entity instance (by its Guid) for the editors: the most recently used
/// <c>capacity</c> instances keep theirs, older ones are dropped and start from defaults again.
/// </summary>
public sealed class EntityInstanceSettingsCache<T> where T : class, new()
{
    private readonly int _Capacity;
    private readonly LinkedList<(Guid Id, T Settings)> _Entries = new();
    private readonly object _Lock = new();

    public EntityInstanceSettingsCache(string name, int capacity)
    {
        Name = name;
        _Capacity = Math.Max(1, capacity);
    }

    /// <summary>
    /// The name the settings go by (a settings path such as "Tools\EntityEditorSettings").
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// The entity's settings, created with defaults on first use; null for no entity.
    /// </summary>
    public T GetOrCreate(Entity entity)
    {
        if (entity == null)
            return null;
        lock (_Lock)
        {
            for (var node = _Entries.First; node != null; node = node.Next)
            {
                if (node.Value.Id != entity.Guid)
                    continue;
                // Most recently used first.
                _Entries.Remove(node);
                _Entries.AddFirst(node);
                return node.Value.Settings;
            }
            var settings = new T();
            _Entries.AddFirst((entity.Guid, settings));
            while (_Entries.Count > _Capacity)
                _Entries.RemoveLast();
            return settings;
        }
    }
}
