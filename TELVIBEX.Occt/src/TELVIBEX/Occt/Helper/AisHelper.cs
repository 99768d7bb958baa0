namespace TELVIBEX.Occt.Helper
{
    /// <summary>
    /// Picking through the interactive context.
    /// </summary>
    public static class AisHelper
    {
        /// <summary>
        /// Detects what lies under the pixel (x, y) of the view: the interactive object, and the
        /// shape when the object owns one. False when nothing is detected; the detected state of
        /// the context stays as the pick left it.
        /// </summary>
        public static bool PickFromContext(AIS_InteractiveContext context, int x, int y, V3d_View view,
            out AIS_InteractiveObject detected, out TopoDS_Shape shape)
        {
            detected = null;
            shape = null;
            if (context == null || view == null)
                return false;
            context.MoveTo(x, y, view, false);
            if (!context.HasDetected())
                return false;
            detected = context.DetectedInteractive();
            if (context.HasDetectedShape())
                shape = context.DetectedShape();
            return detected != null;
        }
    }
}
