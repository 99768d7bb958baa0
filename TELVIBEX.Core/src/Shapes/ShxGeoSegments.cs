using System.Drawing;

namespace TELVIBEX.Core.Shapes
{
    /// <summary>
    /// Represents a shape geometry segment.
    /// </summary>
    public abstract class ShxGeoSegment
    {
    }

    /// <summary>
    /// Represents a line geometry segment.
    /// </summary>
    public class ShxGeoLine : ShxGeoSegment
    {
        /// <summary>
        /// Gets or sets the first point.
        /// </summary>
        public PointF P1 { get; set; }

        /// <summary>
        /// Gets or sets the second point.
        /// </summary>
        public PointF P2 { get; set; }
    }

    /// <summary>
    /// Represents an arc geometry segment.
    /// </summary>
    public class ShxGeoArc : ShxGeoSegment
    {
        /// <summary>
        /// Gets or sets the center point.
        /// </summary>
        public PointF Center { get; set; }

        /// <summary>
        /// Gets or sets the radius.
        /// </summary>
        public float Radius { get; set; }

        /// <summary>
        /// Gets or sets the start angle.
        /// </summary>
        public float StartAngle { get; set; }

        /// <summary>
        /// Gets or sets the end angle.
        /// </summary>
        public float EndAngle { get; set; }
    }
}
