using System;
using System.Collections.Generic;
using System.Linq;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Shapes
{
    /// <summary>
    /// A planar shape made from other shapes (its operands): arrays, path curves. The first
    /// operand is the predecessor, the shape below it in the body's stack. The modifier is a
    /// dependent of every operand, so a change below rebuilds it.
    /// </summary>
    [SerializeType]
    public abstract class ModifierBase2D : Shape2D
    {
        private List<IShapeOperand> _Operands = new();

        [SerializeMember(SortKey = 500)]
        public List<IShapeOperand> Operands
        {
            get => _Operands;
            set => _Operands = value ?? new List<IShapeOperand>();
        }

        /// <summary>
        /// The first operand. Setting it replaces the first operand, or adds it to an empty list.
        /// </summary>
        public override IShapeOperand Predecessor
        {
            get => _Operands.Count > 0 ? _Operands[0] : null;
            set
            {
                if (_Operands.Count == 0)
                    AddOperand(value);
                else
                    ReplaceOperand(0, value);
            }
        }

        public int ChildCount => _Operands.Count;

        public void AddOperand(IShapeOperand operand)
        {
            _Operands.Add(operand);
            operand?.AddDependent(this);
            Invalidate();
            RaiseGeometryPropertyChanged(nameof(Operands));
        }

        /// <summary>
        /// Puts another input in place of the operand at the index; the modifier stops depending
        /// on the old one and depends on the new one.
        /// </summary>
        public void ReplaceOperand(int index, IShapeOperand operand)
        {
            var old = _Operands[index];
            if (!ReferenceEquals(old, operand))
            {
                old?.RemoveDependent(this);
                _Operands[index] = operand;
                operand?.AddDependent(this);
            }
            Invalidate();
            RaiseGeometryPropertyChanged(nameof(Operands));
        }

        /// <summary>
        /// The operand's geometry in this modifier's coordinate system; null for a missing operand.
        /// </summary>
        public TopoDS_Shape GetOperandBRep(int index)
        {
            if (index < 0 || index >= _Operands.Count)
                return null;
            return _Operands[index]?.GetBRep(GetCoordinateSystem());
        }

        public override void GetLinkedBodies(List<Body> bodies)
        {
            foreach (var operand in _Operands)
                operand?.GetLinkedBodies(bodies);
        }

        public override void GetReferencedBodies(List<Body> bodies)
        {
            foreach (var operand in _Operands)
                operand?.GetReferencedBodies(bodies);
        }

        public override void OnDeserialized(SerializationContext context)
        {
            base.OnDeserialized(context);
            foreach (var operand in _Operands)
                operand?.AddDependent(this);
        }

        /// <summary>
        /// Removes the modifier and the shapes below it that belong to the same body.
        /// </summary>
        public override void Remove()
        {
            foreach (var operand in _Operands.ToArray())
            {
                operand?.RemoveDependent(this);
                if (operand is Shape shape && ReferenceEquals(shape.Body, Body))
                    shape.Remove();
            }
            base.Remove();
        }
    }
}
