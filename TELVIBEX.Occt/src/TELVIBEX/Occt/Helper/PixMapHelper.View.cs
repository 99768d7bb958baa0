using System.Drawing;

namespace TELVIBEX.Occt.Helper
{
    public partial class PixMapHelper
    {
        /// <summary>
        /// Renders the view off screen at width x height pixels into a new bitmap; null when the
        /// kernel gives no image. The dump options are the kernel's defaults (colour, no tiles,
        /// aspect kept, background below the on-screen layers).
        /// </summary>
        public static unsafe Bitmap RenderView(V3d_View view, int width, int height)
        {
            if (view == null || view.IsDisposed() || width < 1 || height < 1)
                return null;
            using var pixMap = new Image_PixMap(global::Module1.Image_PixMap_Ctor());
            // The options block is 36 bytes (see NativeImageDumpBase); every field is written, so
            // nothing depends on what the allocator leaves in it.
            using var options = new V3d_ImageDumpOptions((global::V3d_ImageDumpOptions*)NativeMethods.OperatorNew(36u), true)
            {
                Width = width,
                Height = height,
                BufferType = Graphic3d_BufferType.RGB,
                StereoOptions = 0,
                TileSize = 0,
                ToAdjustAspect = true,
                TargetZLayerId = (int)Graphic3d_ZLayerId.Graphic3d_ZLayerId_BotOSD,
                IsSingleLayer = false
            };
            return view.ToPixMap(pixMap, options) ? ConvertToBitmap(pixMap) : null;
        }
    }
}
