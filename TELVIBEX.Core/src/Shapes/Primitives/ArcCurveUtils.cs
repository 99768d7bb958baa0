/*
 * Maps a list of 2D circular or elliptical arcs through a general 2D affine transform and rebuilds
 * each one as an arc record in the new frame. Each segment becomes a full OCCT circle or ellipse,
 * which is transformed as an edge and read back to get the new center, radii and axis rotation.
 * The segment's start, end and middle points are transformed separately and projected onto the new
 * curve to recover its angular range. Segments whose transformed edge is neither a circle nor an
 * ellipse are dropped, so the result can be shorter than the input.
 */
using TELVIBEX.Common;
using TELVIBEX.Occt;
using System;
using System.Collections.Generic;

namespace TELVIBEX.Core.Shapes.Primitives
{
    public static class ArcCurveUtils
    {
        /// <summary>
        /// The output keeps the input order, minus any dropped segments. Input angles and rotation
        /// are in degrees, and the output's RadiusX is the major radius, so RadiusX &gt;= RadiusY.
        /// </summary>
        public static List<ArcCurve> TransformSegments(List<ArcCurve> segments, gp_GTrsf2d trsf2d)
        {
            List<ArcCurve> newSegments = new List<ArcCurve>();
            // Lifts the 2D transform into 3D: the 2x2 linear part goes into rows 1–2, the
            // translation into column 4, and Z keeps unit scale so the curves stay in the XY
            // plane.
            gp_GTrsf trsf = new gp_GTrsf();
            trsf.SetValue(1, 1, trsf2d.Value(1, 1));
            trsf.SetValue(1, 2, trsf2d.Value(1, 2));
            trsf.SetValue(1, 4, trsf2d.TranslationPart().X);
            trsf.SetValue(2, 1, trsf2d.Value(2, 1));
            trsf.SetValue(2, 2, trsf2d.Value(2, 2));
            trsf.SetValue(2, 4, trsf2d.TranslationPart().Y);
            trsf.SetValue(3, 3, 1.0);

            foreach (var seg in segments)
            {
                double rx = seg.RadiusX;
                double ry = seg.RadiusY;
                double rotRad = seg.Rotation.ToRad();

                Pnt locGp = new Pnt(seg.Center.X, seg.Center.Y, 0.0);
                Dir dirZ = Dir.DZ;
                // The local X axis is global X turned about Z by the segment rotation; only its
                // direction matters here.
                Dir dirX = Dir.DX.Rotated(new Ax1(Pnt.Origin, Dir.DZ), rotRad);

                Ax2 ax2 = new Ax2(locGp, dirZ, dirX);

                Geom_Curve originalCurve;
                if (Math.Abs(rx - ry) < 1e-9)
                {
                    originalCurve = new Geom_Circle(ax2, rx);
                }
                else
                {
                    // Geom_Ellipse takes the major radius first, so when the Y radius is larger
                    // the axis turns 90 degrees and the radii swap. The point set is unchanged: rx
                    // 1, ry 3 at rotation 0 becomes rx 3, ry 1 with the X axis along global Y.
                    if (rx < ry)
                    {
                        Trsf t = new Trsf();
                        t.SetRotation(new Ax1(locGp, dirZ), Math.PI / 2.0);
                        dirX.Transform(t);
                        ax2 = new Ax2(locGp, dirZ, dirX);

                        double temp = ry;
                        ry = rx;
                        rx = temp;
                    }
                    originalCurve = new Geom_Ellipse(ax2, rx, ry);
                }

                // These points come from the segment's own radii and rotation, not the swapped
                // ones, and they lie on the same curve either way.
                Pnt2d startLocal = _GetLocalPoint(seg, seg.StartAngle);
                Pnt2d endLocal = _GetLocalPoint(seg, seg.EndAngle);

                Pnt startPnt = new Pnt(startLocal.X, startLocal.Y, 0.0);
                Pnt endPnt = new Pnt(endLocal.X, endLocal.Y, 0.0);

                transformer_Point(ref startPnt, trsf);
                transformer_Point(ref endPnt, trsf);

                BRepBuilderAPI_MakeEdge edgeMaker = new BRepBuilderAPI_MakeEdge(originalCurve);
                // The full curve is transformed, not the trimmed arc; the trimming is rebuilt
                // below from the projected points.
                BRepBuilderAPI_GTransform transformShape = new BRepBuilderAPI_GTransform(edgeMaker.Edge(), trsf, true);
                TopoDS_Shape shapeT = transformShape.Shape();
                // A result of any other shape type drops the segment without notice.
                if (shapeT.ShapeType() == TopAbs_ShapeEnum.TopAbs_EDGE)
                {
                    BRepAdaptor_Curve adaptor = new BRepAdaptor_Curve(shapeT.ToEdge());
                    GeomAbs_CurveType curveType = adaptor.GetCurveType();
                    double finalRx = 0.0;
                    double finalRy = 0.0;
                    Pnt finalLoc = new Pnt();
                    Ax2 finalAx2 = new Ax2();

                    if (curveType == GeomAbs_CurveType.GeomAbs_Circle)
                    {
                        gp_Circ c = adaptor.Circle();
                        finalRx = finalRy = c.Radius();
                        finalLoc = c.Location();
                        finalAx2 = c.Position();
                    }
                    else if (curveType == GeomAbs_CurveType.GeomAbs_Ellipse)
                    {
                        gp_Elips e = adaptor.Ellipse();
                        finalRx = e.MajorRadius();
                        finalRy = e.MinorRadius();
                        finalLoc = e.Location();
                        finalAx2 = e.Position();
                    }
                    else
                    {
                        continue;
                    }

                    // Signed angle from global X to the new X axis, negative when the turn is
                    // clockwise seen from +Z.
                    Dir x0 = Dir.DX;
                    Dir x1 = finalAx2.XDirection;
                    double angle = x0.Angle(x1).ToDeg();
                    if (x0.Crossed(x1).Dot(Dir.DZ) < 0.0)
                    {
                        angle = -angle;
                    }

                    // The curve is rebuilt as a Geom curve because the adaptor yields gp values,
                    // and projection needs a Geom_Curve.
                    Geom_Curve finalCurve;
                    if (curveType == GeomAbs_CurveType.GeomAbs_Circle)
                    {
                        finalCurve = new Geom_Circle(finalAx2, finalRx);
                    }
                    else
                    {
                        finalCurve = new Geom_Ellipse(finalAx2, finalRx, finalRy);
                    }

                    // Parameters come back in radians within one period, so after conversion they
                    // lie in [0, 360).
                    double u1 = GeomAPI_ProjectPointOnCurve_Parameter(finalCurve, startPnt);
                    double u2 = GeomAPI_ProjectPointOnCurve_Parameter(finalCurve, endPnt);

                    double mappedStart = u1.ToDeg();
                    double mappedEnd = u2.ToDeg();

                    // Keeps the range increasing; for example, start 300 and end 30 becomes 300 to
                    // 390.
                    if (mappedEnd <= mappedStart)
                    {
                        mappedEnd += 360.0;
                    }

                    // The middle of the original sweep decides which of the two arcs between the
                    // mapped endpoints is the right one.
                    Pnt2d midLocal = _GetLocalPoint(seg, seg.StartAngle + (seg.EndAngle - seg.StartAngle) * 0.5);
                    Pnt midPnt = new Pnt(midLocal.X, midLocal.Y, 0.0);
                    transformer_Point(ref midPnt, trsf);

                    double uMid = GeomAPI_ProjectPointOnCurve_Parameter(finalCurve, midPnt).ToDeg();

                    while (uMid < mappedStart) uMid += 360.0;
                    while (uMid >= mappedStart + 360.0) uMid -= 360.0;

                    // After normalisation, uMid lies below mappedStart + 360. A midpoint past the end
                    // means the arc runs the other way, so it goes from the mapped end to the mapped start.
                    if (uMid > mappedEnd)
                    {
                        // Example: start 30, end 90 and middle 200 give start 90 and end 390, a
                        // range that contains 200.
                        double reversedStart = mappedEnd;
                        mappedEnd = mappedStart + 360.0;
                        mappedStart = reversedStart;
                    }

                    ArcCurve finalSeg = new ArcCurve
                    {
                        Center = new Pnt2d(finalLoc.X, finalLoc.Y),
                        RadiusX = finalRx,
                        RadiusY = finalRy,
                        Rotation = angle,
                        StartAngle = mappedStart,
                        EndAngle = mappedEnd
                    };

                    newSegments.Add(finalSeg);
                }
            }

            return newSegments;
        }

        /// <summary>
        /// Applies the general transform, translation included, to the point's coordinates and
        /// replaces the point.
        /// </summary>
        private static void transformer_Point(ref Pnt p, gp_GTrsf trsf)
        {
            var xyz = p.Coord;
            trsf.Transforms(ref xyz);
            p = new Pnt(xyz);
        } 
        
        /// <summary>
        /// Returns the parameter of the nearest point on the curve. When the projection finds no
        /// point it returns 0.0, which puts that point at the curve's parameter origin.
        /// </summary>
        private static double GeomAPI_ProjectPointOnCurve_Parameter(Geom_Curve curve, Pnt p)
        {
            GeomAPI_ProjectPointOnCurve proj = new GeomAPI_ProjectPointOnCurve(p, curve);
            if (proj.NbPoints() > 0)
            {
                return proj.LowerDistanceParameter();
            }
            return 0.0;
        }

        /// <summary>
        /// Evaluates the ellipse parametrically: the radii run along the local axes, are rotated by
        /// the segment rotation, then shifted to the center. For example, center (0,0), radii 2 and
        /// 1, rotation 90 and angle 0 give (0, 2).
        /// </summary>
        private static Pnt2d _GetLocalPoint(ArcCurve seg, double angleDeg)
        {
            double theta = angleDeg.ToRad();
            double lx = seg.RadiusX * Math.Cos(theta);
            double ly = seg.RadiusY * Math.Sin(theta);
            double rot = seg.Rotation.ToRad();
            double x = lx * Math.Cos(rot) - ly * Math.Sin(rot);
            double y = lx * Math.Sin(rot) + ly * Math.Cos(rot);
            return new Pnt2d(seg.Center.X + x, seg.Center.Y + y);
        }
    }
}
