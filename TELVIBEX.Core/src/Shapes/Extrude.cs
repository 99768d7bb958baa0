using System;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Shapes
{
    /// <summary>
    /// A solid made by sweeping the body's 2D profile (its first operand) along Z by Depth; a
    /// negative depth sweeps down. It stacks on the body's shapes like the other modifiers, so the
    /// profile stays editable below it.
    /// </summary>
    [SerializeType]
    public sealed class Extrude : ModifierBase2D
    {
        private double _Depth = 1.0;

        public override ShapeType ShapeType => ShapeType.Solid;

        [SerializeMember]
        public double Depth
        {
            get => _Depth;
            set
            {
                if (_Depth == value)
                    return;
                SaveGeometryUndo();
                _Depth = value;
                Invalidate();
                RaiseGeometryPropertyChanged();
            }
        }

        /// <summary>
        /// Puts an extrusion on top of the body's shape stack, with the current shape as its
        /// profile. Null when the body has no 2D shape to extrude.
        /// </summary>
        public static Extrude Create(Body targetBody)
        {
            if (targetBody?.Shape is not Shape2D || targetBody.Shape is Extrude)
                return null;
            var extrude = new Extrude();
            return targetBody.AddShape(extrude, true) ? extrude : null;
        }

        protected override bool MakeInternal(MakeFlags flags)
        {
            BRep = null;
            ClearSubshapeLists();
            var profile = GetOperandBRep(0);
            if (profile == null || profile.IsNull())
            {
                Messages.Error(TELVIBEX.Resources.Localization.Tr.T("Extrude_SelectClosed2D"));
                return false;
            }
            var prism = new TELVIBEX.Occt.BRepPrimAPI_MakePrism(profile, new Vec(0, 0, _Depth));
            if (!prism.IsDone())
                return false;
            BRep = prism.Shape();
            return base.MakeInternal(flags);
        }
    }
}
