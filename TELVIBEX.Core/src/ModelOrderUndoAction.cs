using System;
using System.Linq;
using TELVIBEX.Core.Auxiliary;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;

namespace TELVIBEX.Core
{
    /// <summary>
    /// Restores exactly one Model's current member collection in its saved order.
    /// No Body is added, removed, selected, named, or given a new Guid.
    /// </summary>
    internal sealed class ModelOrderUndoAction : UndoAction
    {
        private readonly Guid[] _Order;

        internal ModelOrderUndoAction(Model model)
        {
            InstanceGuid = model.Guid;
            _Order = model.Select(entity => entity.Guid).ToArray();
        }

        public override void Restore(Entity instance, UndoHandler undoHandler)
        {
            if (instance is not Model model)
                return;

            // ToDictionary throws if two current members share a Guid.
            var members = model.ToDictionary(entity => entity.Guid);
            // The saved order must match the current members: same count and every Guid present.
            // For example, saved [A,B,C] against current {A,C} throws.
            if (_Order.Length != members.Count || _Order.Any(id => !members.ContainsKey(id)))
                throw new InvalidOperationException("Object order no longer matches its owning document.");

            model.Reorder(_Order.Select(id => members[id]).ToArray());
        }
    }
}
