using TELVIBEX.Core.ExtensionAxis;

namespace TELVIBEX.Interaction.Panels.ExtensionAxis
{
    /// <summary>
    /// How the rotary preview cylinder is turned for the viewer, who looks down the laser (-Z)
    /// like the workspace does.
    /// </summary>
    internal static class RotaryPreviewViewSettings
    {
        /// <summary>
        /// The spin about the cylinder's own axis, applied before the axis placement, that brings
        /// the content centre (local +X, angle 0) under the laser (world +Z). The X placement turns
        /// local +X to -Z, so it takes half a turn; the Y placement leaves +X in place and turns
        /// local -Y to +Z, so it takes -90°. A vertical cylinder shows its end to the laser and is
        /// not spun.
        /// </summary>
        public static double GetFacingSpinDegrees(RotaryAxisOrientation orientation) => orientation switch
        {
            RotaryAxisOrientation.X => 180.0,
            RotaryAxisOrientation.Y => -90.0,
            _ => 0.0,
        };
    }
}
