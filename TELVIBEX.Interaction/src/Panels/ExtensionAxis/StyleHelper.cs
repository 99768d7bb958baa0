using System;

namespace TELVIBEX.Interaction.Panels.ExtensionAxis
{
    /// <summary>
    /// Screen widths of the document's line styles for the panel previews.
    /// </summary>
    internal static class StyleHelper
    {
        /// <summary>
        /// A layer's line thickness in pixels, never thinner than one pixel so the finest lines
        /// stay visible; an unusable thickness draws at one pixel.
        /// </summary>
        public static double LineWidth(double thickness)
            => double.IsFinite(thickness) ? Math.Max(1.0, thickness) : 1.0;
    }
}
