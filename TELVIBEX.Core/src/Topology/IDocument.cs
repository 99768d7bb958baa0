/*
 * Tracks entities by instance Guid: register, unregister, look up, and report changes.
 */
using System;

namespace TELVIBEX.Core.Topology;

public interface IDocument
{
    void RegisterInstance(Entity entity);

    void UnregisterInstance(Entity entity);

    Entity FindInstance(Guid instanceGuid);

    void InstanceChanged(Entity entity);
}
