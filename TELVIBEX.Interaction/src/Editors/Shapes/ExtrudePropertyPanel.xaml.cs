/*
 * Holds a property panel that keeps the Extrude being edited, plus the 2D geometry for building
 * arc segments, either through three picked points or tangent to a previous arc.
 * ArcCreationGeometry.TryThreePoints or TryTangent validates its inputs, works out the centre,
 * radius, angles and turning direction, and returns an ArcCreationSegment. A tangent arc takes its
 * start point and incoming direction from the previous segment's End and EndTangent.
 * HasFaithfulPathRepresentation then checks that the segment, shifted by an origin into a
 * Boolean2DTool.ArcSegment, yields a curve whose span and endpoints match the segment within a few
 * units in the last place.
 */
using System;

using TELVIBEX.Core.Shapes;
using TELVIBEX.Interaction.Panels;
using TELVIBEX.Occt;

namespace TELVIBEX.Interaction.Editors.Shapes
{
    /// <summary>
    /// ExtrudePropertyPanel.xaml 的交互逻辑
    /// </summary>
    public partial class ExtrudePropertyPanel : PropertyPanel
    {
        /// <summary>
        /// Holds null if the object passed to Initialize was not an Extrude.
        /// </summary>
        public TELVIBEX.Core.Shapes.Extrude Extrude { get; private set; }

        /// <summary>
        /// Stores the instance before InitializeComponent loads the XAML, so the property is
        /// already set when the components are built.
        /// </summary>
        public override void Initialize(TELVIBEX.Common.BaseObject instance)
        {
            Extrude = instance as TELVIBEX.Core.Shapes.Extrude;

            InitializeComponent();
        }

        /// <summary>
        /// Releases the edited object.
        /// </summary>
        public override void Cleanup()
        {
            Extrude = null;
        }
    }

    /// <summary>
    /// Immutable arc description in absolute coordinates, with both angles normalised by
    /// PositiveAngle and IsClockwise giving the direction of travel from StartAngle to EndAngle.
    /// </summary>
    internal readonly struct ArcCreationSegment
    {
        internal Pnt2d Start { get; }
        internal Pnt2d End { get; }
        internal Pnt2d Center { get; }
        internal double Radius { get; }
        internal double StartAngle { get; }
        internal double EndAngle { get; }
        internal bool IsClockwise { get; }

        internal ArcCreationSegment(
            Pnt2d start,
            Pnt2d end,
            Pnt2d center,
            double radius,
            double startAngle,
            double endAngle,
            bool clockwise)
        {
            Start = start;
            End = end;
            Center = center;
            Radius = radius;
            StartAngle = startAngle;
            EndAngle = endAngle;
            IsClockwise = clockwise;
        }

        internal Vec2d EndTangent
        {
            get
            {
                double vx = End.X - Center.X;
                double vy = End.Y - Center.Y;
                // Dividing by the largest component before squaring keeps the squares from
                // overflowing or underflowing. A zero or non-finite radius vector yields a zero
                // tangent.
                double scale = Math.Max(Math.Abs(vx), Math.Abs(vy));
                if (!double.IsFinite(scale) || scale == 0.0)
                {
                    return new Vec2d(0.0, 0.0);
                }
                vx /= scale;
                vy /= scale;
                double length = Math.Sqrt((vx * vx) + (vy * vy));
                // Rotates the unit radius vector a quarter turn toward the direction of travel.
                // With centre (0,0) and end (2,0), a counterclockwise arc gives (0,1) and a
                // clockwise arc gives (0,-1).
                return IsClockwise
                    ? new Vec2d(vy / length, -vx / length)
                    : new Vec2d(-vy / length, vx / length);
            }
        }

        /// <summary>
        /// Translates the centre and endpoints so they are relative to origin, and passes the
        /// inverted IsClockwise flag as the ArcSegment's final argument.
        /// </summary>
        internal Boolean2DTool.ArcSegment ToPathSegment(Pnt2d origin)
        {
            var arc = new Boolean2DTool.ArcSegment(
                new Pnt2d(Center.X - origin.X, Center.Y - origin.Y),
                Radius,
                StartAngle,
                EndAngle,
                !IsClockwise);
            // Sets the exact endpoints after construction, so the path keeps the picked points
            // rather than any values derived from the angles.
            arc.StartPoint = new Pnt2d(Start.X - origin.X, Start.Y - origin.Y);
            arc.EndPoint = new Pnt2d(End.X - origin.X, End.Y - origin.Y);
            return arc;
        }
    }

    internal static class ArcCreationGeometry
    {
        private const double TwoPi = 2.0 * Math.PI;

        /// <summary>
        /// Exact coordinate equality with no tolerance; a NaN coordinate never matches.
        /// </summary>
        internal static bool Exact(Pnt2d a, Pnt2d b)
        {
            return a.X == b.X && a.Y == b.Y;
        }

        private static bool Finite(Pnt2d p)
        {
            return double.IsFinite(p.X) && double.IsFinite(p.Y);
        }

        /// <summary>
        /// The C# remainder keeps the dividend's sign, so negative results are shifted up by 2π.
        /// For example, -π/2 becomes 3π/2.
        /// </summary>
        private static double PositiveAngle(double angle)
        {
            double result = angle % TwoPi;
            if (result < 0.0)
            {
                result += TwoPi;
            }
            return result;
        }

        /// <summary>
        /// Fails on non-finite or coincident points, when the circle builder does not finish, or
        /// when the arc would have zero or full span.
        /// </summary>
        internal static bool TryThreePoints(
            Pnt2d start,
            Pnt2d middle,
            Pnt2d end,
            out ArcCreationSegment segment)
        {
            segment = default;
            if (!Finite(start) || !Finite(middle) || !Finite(end) ||
                Exact(start, middle) || Exact(middle, end) || Exact(start, end))
            {
                return false;
            }

            using var circle = new gce_MakeCirc2d(start, middle, end);
            if (!circle.IsDone())
            {
                return false;
            }

            var definition = circle.Value();
            var center = definition.Location();
            double radius = definition.Radius();
            if (!Finite(center) || !double.IsFinite(radius) || radius <= 0.0)
            {
                return false;
            }

            double startAngle = PositiveAngle(Math.Atan2(start.Y - center.Y, start.X - center.X));
            double middleAngle = PositiveAngle(Math.Atan2(middle.Y - center.Y, middle.X - center.X));
            double endAngle = PositiveAngle(Math.Atan2(end.Y - center.Y, end.X - center.X));
            if (startAngle == endAngle)
            {
                return false;
            }
            // Measured counterclockwise from the start, a middle point that lies beyond the end
            // can only be reached by going clockwise. With start 0 and end π/2, a middle at π/4
            // gives counterclockwise and a middle at π gives clockwise.
            bool clockwise =
                PositiveAngle(middleAngle - startAngle) >
                PositiveAngle(endAngle - startAngle);

            if (!HasDirectedSpan(startAngle, endAngle, clockwise))
            {
                return false;
            }
            segment = new ArcCreationSegment(
                start, end, center, radius, startAngle, endAngle, clockwise);
            return true;
        }

        /// <summary>
        /// Continues from previous.End using previous.EndTangent as the incoming direction. It
        /// fails if that tangent is zero, because the denominator then becomes zero.
        /// </summary>
        internal static bool TryTangent(
            ArcCreationSegment previous,
            Pnt2d end,
            out ArcCreationSegment segment)
        {
            segment = default;
            var start = previous.End;
            if (!Finite(end) || Exact(start, end))
            {
                return false;
            }

            // Place the center on the normal of the incoming direction at the start
            // point, at the distance that makes the arc pass through the end point.
            var previousT = previous.EndTangent;
            double chordX = end.X - start.X;
            double chordY = end.Y - start.Y;
            double chordScale = Math.Max(Math.Abs(chordX), Math.Abs(chordY));
            if (!double.IsFinite(chordScale) || chordScale == 0.0)
            {
                return false;
            }
            double unitX = chordX / chordScale;
            double unitY = chordY / chordScale;
            // Left normal of the incoming direction.
            double nx = -previousT.Y;
            double ny = previousT.X;
            // Zero when the chord runs along the incoming direction, where only a straight line
            // would be tangent and no finite circle exists.
            double denominator = unitX * nx + unitY * ny;
            if (denominator == 0.0 || !double.IsFinite(denominator))
            {
                return false;
            }
            // Solves |chord|² = 2·d·(n·chord), with the chord scale factored out. For start (0,0),
            // tangent (1,0) and end (1,1), d = 1·2/2 = 1, so the centre is (0,1) with radius 1.
            double distance =
                chordScale * (unitX * unitX + unitY * unitY) / (2.0 * denominator);
            var center = new Pnt2d(start.X + nx * distance, start.Y + ny * distance);
            double radius = Math.Abs(distance);
            if (!Finite(center) || !double.IsFinite(radius) || radius <= 0.0)
            {
                return false;
            }
            double startAngle = PositiveAngle(Math.Atan2(start.Y - center.Y, start.X - center.X));
            double endAngle = PositiveAngle(Math.Atan2(end.Y - center.Y, end.X - center.X));
            if (startAngle == endAngle)
            {
                return false;
            }
            // A negative distance puts the centre on the right of the incoming direction, so the
            // arc turns clockwise.
            bool clockwise = distance < 0.0;
            if (!HasDirectedSpan(startAngle, endAngle, clockwise))
            {
                return false;
            }

            segment = new ArcCreationSegment(
                start, end, center, radius, startAngle, endAngle, clockwise);
            return true;
        }

        /// <summary>
        /// Accepts only a span strictly between 0 and 2π. This also rejects a tiny negative
        /// difference that PositiveAngle rounds up to exactly 2π.
        /// </summary>
        private static bool HasDirectedSpan(double start, double end, bool clockwise)
        {
            double span = PositiveAngle(clockwise ? start - end : end - start);
            return double.IsFinite(span) && span > 0.0 && span < TwoPi;
        }

        /// <summary>
        /// Builds the actual curve and rejects the segment if its parameter span or evaluated
        /// endpoints drift from the declared values.
        /// </summary>
        internal static bool HasFaithfulPathRepresentation(
            ArcCreationSegment segment,
            Pnt2d origin)
        {
            double declaredSpan = PositiveAngle(
                segment.IsClockwise ?
                segment.StartAngle - segment.EndAngle :
                segment.EndAngle - segment.StartAngle);
            if (!HasDirectedSpan(segment.StartAngle, segment.EndAngle, segment.IsClockwise))
            {
                return false;
            }

            var path = segment.ToPathSegment(origin);
            using var curve = path.MakeCurve();
            if (curve is null)
            {
                return false;
            }
            double first = curve.FirstParameter();
            double last = curve.LastParameter();
            double actualSpan = last - first;
            if (!double.IsFinite(first) || !double.IsFinite(last) ||
                !double.IsFinite(actualSpan) || actualSpan <= 0.0 || actualSpan >= TwoPi)
            {
                return false;
            }
            // Allows eight units in the last place of the largest of the two parameters and the
            // declared span.
            double spanTolerance = 8.0 * Math.Max(
                Ulp(first), Math.Max(Ulp(last), Ulp(declaredSpan)));
            if (Math.Abs(actualSpan - declaredSpan) > spanTolerance)
            {
                return false;
            }

            Pnt2d evaluatedStart = curve.Value(first);
            Pnt2d evaluatedEnd = curve.Value(last);
            if (!Finite(evaluatedStart) || !Finite(evaluatedEnd))
            {
                return false;
            }
            // Ulps are taken on the translated coordinates, so the choice of origin changes how
            // much endpoint error is tolerated.
            double endpointScale = Math.Max(Math.Max(Ulp(path.StartPoint.X), Ulp(path.StartPoint.Y)),
                Math.Max(Ulp(path.EndPoint.X), Ulp(path.EndPoint.Y)));
            // Compare the evaluated endpoints with a confusion floor and a small
            // allowance proportional to the endpoint magnitude.
            double confusion = System.Math.Max(
                TELVIBEX.Occt.Precision.Confusion(),
                8.0 * endpointScale);
            return evaluatedStart.Distance(path.StartPoint) <= confusion &&
                   evaluatedEnd.Distance(path.EndPoint) <= confusion;
        }

        /// <summary>
        /// Returns the smaller neighbouring gap, which differs at powers of two. For 1.0, the gap
        /// to the next value is 2^-52 and to the previous is 2^-53, so this returns 2^-53.
        /// </summary>
        private static double Ulp(double value)
        {
            return Math.Min(
                Math.Abs(Math.BitIncrement(value) - value),
                Math.Abs(value - Math.BitDecrement(value)));
        }
    }
}
