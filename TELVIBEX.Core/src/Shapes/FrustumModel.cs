/*
 * Builds a truncated-cone solid lying along X, with BottomRadius at one end and TopRadius at the
 * other, and a length taken from the width. Radii that are equal produce a cylinder instead of a
 * cone. The solid is centred on its axis, laid flat, turned about Z by Rotation and placed at the
 * 2D point plus offset at WorkHeight. It is then passed to ApplyZAlignment.
 */
using TELVIBEX.Common;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Shapes
{
    [SerializeType]
    public class FrustumModel : BackingModel
    {
        private double _BottomRadius = 10;
        private double _TopRadius = 5;

        public override ShapeType ShapeType => ShapeType.Solid;

        [SerializeMember]
        public double BottomRadius
        {
            get => _BottomRadius;
            set
            {
                if (_BottomRadius != value)
                {
                    // The bottom radius is kept at 0.001 or more so the base never collapses to a
                    // point.
                    _BottomRadius = value > 0.001 ? value : 0.001;
                    RaisePropertyChanged(nameof(BottomRadius));
                }
            }
        }

        [SerializeMember]
        public double TopRadius
        {
            get => _TopRadius;
            set
            {
                if (_TopRadius != value)
                {
                    // The top radius may be 0, which gives a cone that comes to a full point.
                    _TopRadius = value >= 0 ? value : 0;
                    RaisePropertyChanged(nameof(TopRadius));
                }
            }
        }

        public override BackingModel Clone()
        {
            return CloneCore(false);
        }

        protected override BackingModel CloneCore(bool objectEditDraft)
        {
            var ret = CreateCloneTarget<FrustumModel>(objectEditDraft);
            ret.BottomRadius = BottomRadius;
            ret.TopRadius = TopRadius;
            CopyBasePropertiesTo(ret);
            return ret;
        }

        public override TopoDS_Shape MakeShape(double width, double height, Pnt center2D, Trsf sourceTransform)
        {
            double r1 = System.Math.Max(BottomRadius, 0.001);
            double r2 = System.Math.Max(TopRadius, 0.0);
            // Only the width sets the length: a width of -12 gives a length of 12, and a zero
            // width gives 0.001.
            double length = System.Math.Max(System.Math.Abs(width), 0.001);

            TopoDS_Shape solid;
            // Radii within Precision.Confusion of each other count as equal; for example, 5 and 5
            // build a cylinder of radius 5.
            if (System.Math.Abs(r1 - r2) <= TELVIBEX.Occt.Precision.Confusion())
            {
                // The maker is disposed at the end of the block, after Solid has already returned
                // the shape.
                using var cylinder = new BRepPrimAPI_MakeCylinder(r1, length);
                solid = cylinder.Solid();
            }
            else
            {
                using var cone = new BRepPrimAPI_MakeCone(r1, r2, length);
                solid = cone.Solid();
            }

            var axisToLocal = new Trsf();
            axisToLocal.SetTranslation(new Vec(0, 0, -length / 2));
            var flat = new Trsf();
            // Rotating by -90° about Y maps +Z to -X, so the top end lands on the negative X side.
            flat.SetRotation(gp.OY, -System.Math.PI / 2);
            var userRot = new Trsf();
            if (System.Math.Abs(Rotation) > 0.001)
                userRot.SetRotation(gp.OZ, Rotation.ToRad());
            double x = center2D.X + CenterX;
            double y = center2D.Y + CenterY;
            double z = WorkHeight;
            var positionTo3D = new Trsf();
            positionTo3D.SetTranslation(new Vec(x, y, z));
            var totalTrsf = positionTo3D.Multiplied(userRot).Multiplied(flat).Multiplied(axisToLocal);
            using TopLoc_Location location = new(totalTrsf);
            return ApplyZAlignment(solid.Moved(location));
        }
    }
}
