/*
 * Holds the scale and screen positions worked out for one render and maps artwork points into
 * them, either onto the drawn cylinder through a rotation angle or into the flat strip with Y
 * flipped.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using TELVIBEX.Core.ExtensionAxis;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window;

public sealed partial class RotaryFollowPreview
{
    internal readonly record struct PreviewLayout(double Scale, double Center, double Radius,
        double Depth, double Top, double Bottom, double ArtworkBottom, Rect FlatBounds)
    {
        /// <summary>
        /// Horizontal place comes from the angle, not p.X; cos(angle) lowers front-facing points by
        /// up to Depth to suggest perspective.
        /// </summary>
        internal global::System.Windows.Point SurfacePoint(global::System.Windows.Point p, double angle) => new(
            Center + Radius * Math.Sin(angle),
            ArtworkBottom - p.Y * Scale + Depth * Math.Cos(angle));

        internal global::System.Windows.Point FlatPoint(global::System.Windows.Point p) => new(
            FlatBounds.Left + p.X * Scale,
            FlatBounds.Bottom - p.Y * Scale);
    }
}
