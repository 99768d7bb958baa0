/*
 * Builds a solid whose bottom and top are regular N-gons with independently chosen side lengths,
 * lofted together with OCCT ThruSections. Each setter records undo, stores a clamped value,
 * invalidates and notifies, and MakeInternal reads those values to rebuild BRep. The bottom is
 * built at z = 0 and the top at the height's magnitude. A negative height then shifts the solid
 * down by that amount, and the result is translated to (CenterX, CenterY).
 */
using System;
using TELVIBEX.Occt;
using TELVIBEX.Common.Serialization;

namespace TELVIBEX.Core.Shapes
{
    /// <summary>
    /// Polygonal Frustum (截角锥体) — N-sided polygon extruded from bottom to top face,
    /// with the top cross-section scaled independently from the bottom cross-section.
    /// Uses BRepOffsetAPI_ThruSections.
    /// </summary>
    [SerializeType]
    public sealed class PolygonalFrustum : Shape
    {
        private double _CenterX;
        private double _CenterY;
        private double _Height;
        private int _SideCount;
        private double _TopSideLength;
        private double _BottomSideLength;

        [SerializeMember]
        public double CenterX
        {
            get => _CenterX;
            set
            {
                if (_CenterX != value) { SaveUndo(); _CenterX = value; Invalidate(); RaisePropertyChanged(); }
            }
        }

        [SerializeMember]
        public double CenterY
        {
            get => _CenterY;
            set
            {
                if (_CenterY != value) { SaveUndo(); _CenterY = value; Invalidate(); RaisePropertyChanged(); }
            }
        }

        [SerializeMember]
        public double Height
        {
            get => _Height;
            set
            {
                // Magnitudes below 0.001 become +0.001, so -0.0005 is stored as 0.001 and changes
                // sign. Negative heights of 0.001 or more are kept as given.
                if (_Height != value) { SaveUndo(); _Height = Math.Abs(value) >= 0.001 ? value : 0.001; Invalidate(); RaisePropertyChanged(); }
            }
        }

        [SerializeMember]
        public int SideCount
        {
            get => _SideCount;
            set
            {
                // Fewer than three sides is raised to 3.
                if (_SideCount != value) { SaveUndo(); _SideCount = value >= 3 ? value : 3; Invalidate(); RaisePropertyChanged(); }
            }
        }

        [SerializeMember]
        public double TopSideLength
        {
            get => _TopSideLength;
            set
            {
                // A top side of zero is allowed and makes the top a single apex; negatives become
                // 0.
                if (_TopSideLength != value) { SaveUndo(); _TopSideLength = value >= 0 ? value : 0; Invalidate(); RaisePropertyChanged(); }
            }
        }

        [SerializeMember]
        public double BottomSideLength
        {
            get => _BottomSideLength;
            set
            {
                // The bottom side is floored at 0.001 so the base never collapses.
                if (_BottomSideLength != value) { SaveUndo(); _BottomSideLength = value >= 0.001 ? value : 0.001; Invalidate(); RaisePropertyChanged(); }
            }
        }

        public override ShapeType ShapeType => ShapeType.Solid;

        /// <summary>
        /// Assigns the backing fields directly, so none of the setter clamping, undo or
        /// notifications apply. MakeInternal still clamps side count and height when building.
        /// </summary>
        public static PolygonalFrustum Create(double bottomSideLength, double topSideLength, double height, int sideCount)
            => new() { _BottomSideLength = bottomSideLength, _TopSideLength = topSideLength, _Height = height, _SideCount = sideCount };

        public PolygonalFrustum()
        {
            // The default is a hexagon with bottom side 2, top side 1 and height 2, centered at
            // the origin.
            _CenterX = 0; _CenterY = 0; _Height = 2; _SideCount = 6; _TopSideLength = 1; _BottomSideLength = 2;
        }

        protected override bool MakeInternal(MakeFlags flags)
        {
            // Height and side count are clamped again at build time, using the height's magnitude
            // for the loft.
            double absHeight = Math.Abs(Height) >= 0.001 ? Math.Abs(Height) : 0.001;
            int n = SideCount >= 3 ? SideCount : 3;
            double angleStep = 2.0 * Math.PI / n;

            // For a regular N-gon with side length s, the radius (vertex-to-center) is:
            // radius = s / (2 * sin(PI/n))
            double sinHalf = Math.Sin(Math.PI / n);
            // Example: for n = 6, sin(π/6) = 0.5, so a side of 2 gives radius 2; for n = 4, a side
            // of 2 gives radius of about 1.414.
            double rBottom = _BottomSideLength / (2.0 * sinHalf);
            double rTop = _TopSideLength / (2.0 * sinHalf);

            try
            {
                var thruSections = new BRepOffsetAPI_ThruSections(true, true, 1e-6);

                // Bottom polygon wire (z = 0)
                var bottomP = new BRepBuilderAPI_MakePolygon();
                for (int i = 0; i < n; i++)
                {
                    // The first vertex lies on +X, and the vertices follow at equal angle steps of
                    // increasing angle.
                    double angle = i * angleStep;
                    double x = rBottom * Math.Cos(angle);
                    double y = rBottom * Math.Sin(angle);
                    bottomP.Add(new Pnt(x, y, 0));
                }
                bottomP.Close();
                thruSections.AddWire(bottomP.Wire());

                // Top polygon wire (z = absHeight)
                if (rTop < 1e-6)
                {
                    // A top radius below 1e-6 collapses the top to one vertex on the axis, giving
                    // a pyramid instead of a zero-size polygon.
                    var topV = new BRepBuilderAPI_MakeVertex(new Pnt(0, 0, absHeight));
                    thruSections.AddVertex(topV.Vertex());
                }
                else
                {
                    var topP = new BRepBuilderAPI_MakePolygon();
                    for (int i = 0; i < n; i++)
                    {
                        double angle = i * angleStep;
                        double x = rTop * Math.Cos(angle);
                        double y = rTop * Math.Sin(angle);
                        topP.Add(new Pnt(x, y, absHeight));
                    }
                    topP.Close();
                    thruSections.AddWire(topP.Wire());
                }

                thruSections.Build();
                // A failed loft reports false without touching BRep.
                if (!thruSections.IsDone()) return false;

                TopoDS_Shape shape = thruSections.Shape();

                // Apply negative height offset
                if (Height < 0)
                    shape = shape.Moved(new TopLoc_Location(new Trsf(Pnt.Origin, new Pnt(0, 0, Height))));

                // Center transformation
                var posTrsf = new Trsf();
                // Applied after the height shift. Example: height -3 builds the solid from z 0 to
                // 3, shifts it to -3 to 0, and then moves its axis to (CenterX, CenterY).
                posTrsf.SetTranslation(new Vec(CenterX, CenterY, 0));
                shape = shape.Moved(new TopLoc_Location(posTrsf));

                BRep = shape;
                return base.MakeInternal(flags);
            }
            catch
            {
                // Any exception reports false and leaves BRep as it was.
                return false;
            }
        }
    }
}
