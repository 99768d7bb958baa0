using System.Collections.Generic;
using System.Linq;
using TELVIBEX.Core.Components;
using TELVIBEX.Core.Shapes;

namespace TELVIBEX.Core.Topology
{
    /// <summary>
    /// The records of body topology: component lists and array units.
    /// </summary>
    public partial class UndoHandler
    {
        public void AddComponentMembershipChange(Body body, List<Component> components)
        {
            if (MergeScope.OfType<ComponentMembershipUndoAction>().Any(a => a.InstanceGuid == body.Guid))
                return;
            Target.Add(new ComponentMembershipUndoAction(body, components));
        }

        internal void RecordCleanedArrayUnit(ModifierBase2D array) => Target.Add(new CleanedArrayUnitUndoAction(array));

        /// <summary>
        /// Shapes hear before and after their state is put back, so they can drop and rebuild
        /// what they derive from it.
        /// </summary>
        partial void OnBeforeRestore(List<UndoAction> step)
        {
            foreach (var shape in RestoredShapes(step))
                shape.OnBeforeUndo();
        }

        partial void OnAfterRestore(List<UndoAction> step)
        {
            foreach (var shape in RestoredShapes(step))
                shape.OnAfterUndo();
        }

        private Shape[] RestoredShapes(List<UndoAction> step) => step
            .Select(action => action.InstanceGuid).Distinct()
            .Select(id => _Document.FindInstance(id) as Shape)
            .Where(shape => shape != null).ToArray();

        /// <summary>
        /// The component list a body held.
        /// </summary>
        private sealed class ComponentMembershipUndoAction : UndoAction
        {
            private readonly List<Component> _Components;

            public ComponentMembershipUndoAction(Body body, List<Component> components)
            {
                InstanceGuid = body.Guid;
                _Components = components;
            }

            public override void Restore(Entity instance, UndoHandler undoHandler)
            {
                // The setter records the current list as the inverse.
                if (instance is Body body)
                    body.Components = new List<Component>(_Components);
            }
        }
    }
}
