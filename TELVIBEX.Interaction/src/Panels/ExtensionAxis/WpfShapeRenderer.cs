/*
 * Flattens drawing primitives into polylines of WPF points and negates Y, so upward-positive
 * drawing coordinates appear correctly in WPF's downward-positive space. BeginPathSegment opens a
 * new polyline, and primitives drawn outside an open segment are dropped. Curves are sampled into
 * straight runs: circles and ellipses at 65 points, Béziers at 21 and B-splines at 41.
 * BuildGeometry then turns each polyline into an open figure of line segments. Text, styles,
 * groups, elements and BRep shapes draw nothing.
 */
using System;
using System.Collections.Generic;
using System.Windows;

using TELVIBEX.Core.Drawing;
using TELVIBEX.Occt;

namespace TELVIBEX.Interaction.Panels.ExtensionAxis
{
    internal sealed class WpfShapeRenderer : IDrawingRenderer, IRendererCapabilities
    {
        /// <summary>
        /// Each inner list holds one segment's points in call order. Line adds both ends, so lines
        /// joined end to end repeat their shared point.
        /// </summary>
        private readonly List<List<Point>> _polylines = new();
        /// <summary>
        /// Null outside BeginPathSegment and EndPathSegment, which is how stray primitives get
        /// discarded.
        /// </summary>
        private List<Point> _current;

        public IRendererCapabilities Capabilities => this;

        /// <summary>
        /// Reports cubic Béziers as the highest degree, and asks for circles and elliptical arcs as
        /// direct calls rather than as general curves.
        /// </summary>
        int IRendererCapabilities.BezierCurveMaxDegree => 3;
        bool IRendererCapabilities.CircleAsCurve => false;
        bool IRendererCapabilities.EllipticalArcAsCurve => false;

        public IReadOnlyList<List<Point>> Polylines => _polylines;

        public void Line(Pnt2d start, Pnt2d end)
        {
            if (_current == null)
                return;

            _current.Add(ToWpfPoint(start));
            _current.Add(ToWpfPoint(end));
        }

        public void Circle(Pnt2d center, double radius, double startAngle, double endAngle)
        {
            if (_current == null)
                return;

            const int segments = 64;
            // Angles are in radians. The arc always runs from the smaller angle to the larger, so
            // arguments given in reverse produce the same points traced the other way. For 0 to
            // π/2, the step is π/128, about 0.0245.
            double min = Math.Min(startAngle, endAngle);
            double max = Math.Max(startAngle, endAngle);
            double step = (max - min) / segments;

            // 64 steps give 65 points, including both ends.
            for (int i = 0; i <= segments; i++)
            {
                double a = min + i * step;
                _current.Add(new Point(
                    center.X + radius * Math.Cos(a),
                    -(center.Y + radius * Math.Sin(a))));
            }
        }

        public void Ellipse(Pnt2d center, double majorRadius, double minorRadius, double rotation, double startAngle, double endAngle)
        {
            if (_current == null)
                return;

            const int segments = 64;
            // Each sample is taken on the unrotated ellipse, turned by the rotation angle, and
            // then has its Y negated.
            double c = Math.Cos(rotation);
            double s = Math.Sin(rotation);
            double min = Math.Min(startAngle, endAngle);
            double max = Math.Max(startAngle, endAngle);
            double step = (max - min) / segments;

            for (int i = 0; i <= segments; i++)
            {
                double a = min + i * step;
                double x = majorRadius * Math.Cos(a);
                double y = minorRadius * Math.Sin(a);

                _current.Add(new Point(
                    center.X + x * c - y * s,
                    -(center.Y + x * s + y * c)));
            }
        }

        public void BezierCurve(Pnt2d[] knots)
        {
            if (_current == null || knots == null || knots.Length < 2)
                return;

            const int segments = 20;
            // All points belong to one Bézier curve, so n points give degree n − 1. Sampling t
            // from 0 to 1 in 20 steps gives 21 points, starting exactly at the first point and
            // ending exactly at the last.
            int degree = knots.Length - 1;

            for (int s = 0; s <= segments; s++)
            {
                double t = s / (double)segments;
                double x = 0.0;
                double y = 0.0;

                for (int i = 0; i <= degree; i++)
                {
                    double basis = Bernstein(degree, i, t);
                    x += basis * knots[i].X;
                    y += basis * knots[i].Y;
                }

                _current.Add(new Point(x, -y));
            }
        }

        public void BSplineCurve(int degree, double[] knots, Pnt2d[] controlPoints, double[] weights, bool isRational)
        {
            if (_current == null || controlPoints == null || controlPoints.Length < 2)
                return;

            // u runs over the valid knot range in 40 steps, which is 41 points. The basis comes
            // straight from the knot vector.
            const int samples = 40;
            // The curve is drawn over knots[degree] to knots[n], where n is the number of control
            // points. For degree 3, four control points and the knots [0,0,0,0,1,1,1,1], that
            // range is knots[3] = 0 to knots[4] = 1.
            double uMin = knots[degree];
            double uMax = knots[controlPoints.Length];
            // Weights are used only when the curve is rational and weights were supplied.
            bool rational = isRational && weights != null;

            for (int s = 0; s <= samples; s++)
            {
                double u = uMin + (uMax - uMin) * (s / (double)samples);
                double x = 0.0;
                double y = 0.0;
                double wsum = 0.0;

                for (int i = 0; i < controlPoints.Length; i++)
                {
                    double basis = BasisFunction(degree, knots, i, u) * (rational ? weights[i] : 1.0);
                    x += basis * controlPoints[i].X;
                    y += basis * controlPoints[i].Y;
                    wsum += basis;
                }

                // Dividing by the weighted basis sum turns the rational sum back into a point. A
                // sum near zero skips the division. Non-rational bases already add up to 1 inside
                // the range.
                if (rational && Math.Abs(wsum) > 1e-12)
                {
                    x /= wsum;
                    y /= wsum;
                }

                _current.Add(new Point(x, -y));
            }
        }

        /// <summary>
        /// Negating Y here matches the flip used by every sampled curve.
        /// </summary>
        private static Point ToWpfPoint(Pnt2d p) => new(p.X, -p.Y);

        public void Text(string text, Pnt2d position, double rotation) { }
        public void BeginPath() { }
        public void EndPath() { }

        public void BeginPathSegment()
        {
            // The list is registered at once, so a segment that receives no points still stays in
            // _polylines. BuildGeometry skips it.
            _current = new List<Point>();
            _polylines.Add(_current);
        }

        public void EndPathSegment()
        {
            _current = null;
        }

        public void BeginGroup(string name) { }
        public void EndGroup() { }
        public void SetStyle(StrokeStyle stroke, FillStyle fill, TELVIBEX.Core.Drawing.FontStyle font) { }

        public bool RenderElement(DrawingElement element)
        {
            return false;
        }

        public bool RenderBrepShape(TopoDS_Shape shape)
        {
            return false;
        }

        public System.Windows.Media.Geometry BuildGeometry()
        {
            if (_polylines.Count == 0)
                return System.Windows.Media.Geometry.Empty;

            // Polylines are kept as separate child geometries under the Nonzero fill rule.
            var group = new System.Windows.Media.GeometryGroup
            {
                FillRule = System.Windows.Media.FillRule.Nonzero
            };

            foreach (var polyline in _polylines)
            {
                // A single point cannot form a line segment.
                if (polyline.Count < 2)
                    continue;

                var figure = new System.Windows.Media.PathFigure
                {
                    StartPoint = polyline[0],
                    IsClosed = false
                };

                for (int i = 1; i < polyline.Count; i++)
                {
                    // The second argument marks each segment as stroked.
                    figure.Segments.Add(new System.Windows.Media.LineSegment(polyline[i], true));
                }

                var path = new System.Windows.Media.PathGeometry(new[] { figure });

                group.Children.Add(path);
            }

            // Returns Empty when every polyline was too short.
            return group.Children.Count > 0 ? group : System.Windows.Media.Geometry.Empty;
        }

        private static double Bernstein(int n, int i, double t)
        {
            // For t = 0 or t = 1, Math.Pow(0, 0) is 1, so the first or last basis is exactly 1 and
            // the curve passes through its end points.
            return Binomial(n, i) * Math.Pow(t, i) * Math.Pow(1.0 - t, n - i);
        }

        private static double Binomial(int n, int k)
        {
            if (k > n)
                return 0.0;

            if (k == 0 || k == n)
                return 1.0;

            // Builds the coefficient step by step so no large factorial is formed. For n = 3 and k
            // = 2, the steps are 1·3/1 = 3 and then 3·2/2 = 3.
            double result = 1.0;

            for (int i = 0; i < k; i++)
            {
                result = result * (n - i) / (i + 1);
            }

            return result;
        }

        private static double BasisFunction(int degree, double[] knots, int index, double t)
        {
            // At degree 0, a basis is 1 on its half-open knot span [knots[i], knots[i+1]).
            if (degree == 0)
            {
                bool inside = index < knots.Length - 1
                              && t >= knots[index]
                              && t < knots[index + 1];

                // The half-open rule would leave the last knot outside every span. This check puts
                // it in the last non-empty span, so the final sample lands on the curve's end.
                if (!inside && index < knots.Length - 1 && Math.Abs(t - knots[^1]) < 1e-9
                    && knots[index] < knots[index + 1] && Math.Abs(knots[index + 1] - knots[^1]) < 1e-9)
                    inside = true;

                return inside ? 1.0 : 0.0;
            }

            double den1 = knots[index + degree] - knots[index];
            double den2 = knots[index + degree + 1] - knots[index + 1];

            // A zero-width knot span has no share in the basis, so its term is 0 rather than a
            // division by zero.
            double left = den1 > 1e-12
                ? (t - knots[index]) / den1
                : 0.0;

            double right = den2 > 1e-12
                ? (knots[index + degree + 1] - t) / den2
                : 0.0;

            // The recursion calls itself twice per level, so one basis value costs on the order of
            // 2^degree calls.
            return left * BasisFunction(degree - 1, knots, index, t)
                 + right * BasisFunction(degree - 1, knots, index + 1, t);
        }
    }
}
