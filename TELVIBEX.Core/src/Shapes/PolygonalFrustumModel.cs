/*
 * Builds a solid lofted from a regular polygon base to either a smaller regular polygon top or a
 * single apex point. The result is a polygonal frustum or a pyramid lying along X. The side count
 * and side lengths come from setters with their own lower bounds, and the length comes from the
 * width. CreateRegularPolygonWire supplies each cross-section. The lofted solid is then centred,
 * laid flat, rotated and placed like the other shape models.
 */
using TELVIBEX.Common;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Shapes
{
    [SerializeType]
    public class PolygonalFrustumModel : BackingModel
    {
        private int _SideCount = 6;
        private double _BottomSideLength = 10;
        private double _TopSideLength = 5;

        public override ShapeType ShapeType => ShapeType.Solid;

        [SerializeMember]
        public int SideCount
        {
            get => _SideCount;
            set
            {
                if (_SideCount != value)
                {
                    // Fewer than three sides cannot close a polygon, so values such as 2 or -1 are
                    // stored as 3.
                    _SideCount = value >= 3 ? value : 3;
                    RaisePropertyChanged(nameof(SideCount));
                }
            }
        }

        [SerializeMember]
        public double BottomSideLength
        {
            get => _BottomSideLength;
            set
            {
                if (_BottomSideLength != value)
                {
                    _BottomSideLength = value > 0.001 ? value : 0.001;
                    RaisePropertyChanged(nameof(BottomSideLength));
                }
            }
        }

        [SerializeMember]
        public double TopSideLength
        {
            get => _TopSideLength;
            set
            {
                if (_TopSideLength != value)
                {
                    _TopSideLength = value >= 0 ? value : 0;
                    RaisePropertyChanged(nameof(TopSideLength));
                }
            }
        }

        public override BackingModel Clone()
        {
            return CloneCore(false);
        }

        protected override BackingModel CloneCore(bool objectEditDraft)
        {
            var ret = CreateCloneTarget<PolygonalFrustumModel>(objectEditDraft);
            ret.SideCount = SideCount;
            ret.BottomSideLength = BottomSideLength;
            ret.TopSideLength = TopSideLength;
            CopyBasePropertiesTo(ret);
            return ret;
        }

        public override TopoDS_Shape MakeShape(double width, double height, Pnt center2D, Trsf sourceTransform)
        {
            double length = System.Math.Max(System.Math.Abs(width), 0.001);
            // The lower bounds are applied again here, so the geometry gets a count of at least 3
            // and non-negative lengths.
            int sideCount = System.Math.Max(SideCount, 3);
            double bottomSideLength = System.Math.Max(BottomSideLength, 0.001);
            double topSideLength = System.Math.Max(TopSideLength, 0);

            // The arguments request a solid with ruled, flat-faced sides. With compatibility
            // checking off, the sections are joined as given; this lines up because both polygons
            // start their vertices at the same angle.
            var loft = new BRepOffsetAPI_ThruSections(true, true);
            loft.CheckCompatibility(false);
            loft.AddWire(CreateRegularPolygonWire(sideCount, bottomSideLength, 0));

            // A top side of 0.001 or less lofts to a point on the axis instead, which produces a
            // pyramid.
            if (topSideLength <= 0.001)
            {
                var topVertex = new BRepBuilderAPI_MakeVertex(new Pnt(0, 0, length));
                loft.AddVertex(topVertex.Vertex());
            }
            else
            {
                loft.AddWire(CreateRegularPolygonWire(sideCount, topSideLength, length));
            }

            loft.Build();
            var solid = loft.Shape();

            var axisToLocal = new Trsf();
            axisToLocal.SetTranslation(new Vec(0, 0, -length / 2));
            var flat = new Trsf();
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

        private static TopoDS_Wire CreateRegularPolygonWire(int sideCount, double sideLength, double z)
        {
            var polygon = new BRepBuilderAPI_MakePolygon();
            // The circumradius of a regular n-gon with side s is s / (2 sin(π/n)). For 6 sides of
            // length 10, sin(π/6) = 0.5, so the radius is 10.
            double circumradius = sideLength / (2.0 * System.Math.Sin(System.Math.PI / sideCount));
            // Starting at 90° puts the first vertex on +Y, for example (0, 10, z) for the hexagon
            // above. The base and the top share this start, so their vertices line up.
            double angleStart = System.Math.PI / 2.0;
            for (int i = 0; i < sideCount; i++)
            {
                double angle = angleStart + i * 2.0 * System.Math.PI / sideCount;
                polygon.Add(new Pnt(circumradius * System.Math.Cos(angle), circumradius * System.Math.Sin(angle), z));
            }
            // Close joins the last vertex back to the first so the wire forms a closed loop.
            polygon.Close();
            return polygon.Wire();
        }
    }
}
