/*
 * Saves the body operand that feeds a 2D array modifier and later puts it back as that modifier's
 * predecessor, keyed to the owning body's Guid.
 */
using System;
using TELVIBEX.Core.Auxiliary;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;

namespace TELVIBEX.Core
{
    internal sealed class CleanedArrayUnitUndoAction : UndoAction
    {
        readonly Guid _ArrayId;
        readonly BodyShapeOperand _Unit;

        internal CleanedArrayUnitUndoAction(ModifierBase2D array)
        {
            InstanceGuid = array.Body.Guid;
            _ArrayId = array.Guid;
            // The cast throws at construction if the predecessor is not a body operand.
            _Unit = (BodyShapeOperand)array.Predecessor;
        }

        public override void Restore(Entity instance, UndoHandler handler)
        {
            // Restore throws unless the body still holds the same array, matched by Guid, with an
            // operand predecessor, so a replaced shape is never altered.
            if (instance is not Body body || body.Shape is not ModifierBase2D array ||
                array.Guid != _ArrayId || array.Predecessor is not BodyShapeOperand)
                throw new InvalidOperationException("The array to restore is no longer present.");

            // The handler receives the array while its current unit is still attached, before the
            // saved unit replaces it.
            handler.RecordCleanedArrayUnit(array);
            array.Predecessor = _Unit;
        }
    }
}
