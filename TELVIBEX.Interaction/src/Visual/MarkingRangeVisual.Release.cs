using System.Runtime.InteropServices;
using TELVIBEX.Occt;

namespace TELVIBEX.Interaction.Visual;

internal sealed partial class MarkingRangeVisual
{
    /// <summary>
    /// Takes a graphic out of the context that displayed it (when that context is still alive)
    /// and disposes it; a native failure of either step is swallowed like ReleaseNative's.
    /// </summary>
    private static void ReleaseGraphic(AIS_InteractiveObject graphic, AIS_InteractiveContext context)
    {
        if (graphic is null || graphic.IsDisposed())
            return;
        try
        {
            if (context is not null && !context.IsDisposed())
                context.Remove(graphic, false);
        }
        catch (SEHException) { }
        catch (ObjectDisposedException) { }
        finally { ReleaseNative(graphic.Dispose); }
    }
}
