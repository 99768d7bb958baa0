/*
 * Snapshots a layer collection's layer Guids in their current order and hands that order back to
 * the collection on restore.
 */
using System;
using System.Linq;
using TELVIBEX.Core.Auxiliary;
using TELVIBEX.Core.Topology;

namespace TELVIBEX.Core
{
    internal sealed class LayerOrderUndoAction : UndoAction
    {
        private readonly Guid[] _Order;

        internal LayerOrderUndoAction(LayerCollection layers)
        {
            InstanceGuid = layers.Guid;
            _Order = layers.Select(layer => layer.Guid).ToArray();
        }

        public override void Restore(Entity instance, UndoHandler undoHandler)
        {
            // Any other instance type is ignored rather than throwing.
            if (instance is LayerCollection layers)
                layers.RestoreOrder(_Order);
        }
    }
}
