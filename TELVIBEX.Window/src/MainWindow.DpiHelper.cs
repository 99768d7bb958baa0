namespace TELVIBEX.Window;

using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

/// <summary>
/// DPI helper extensions for coordinate conversion between physical and
/// logical (WPF DIP) coordinate systems, using
/// <see cref="PresentationSource.CompositionTarget"/> for the DPI ratio.
/// </summary>
internal static class DpiHelper
{
    /// <summary>
    /// Converts a <paramref name="localPoint"/> that is relative
    /// to <paramref name="visual"/> into **DIP** screen coordinates.
    /// Equivalent of <see cref="UIElement.PointToScreen(Point)"/> but also
    /// applying the DPI downscale.
    /// </summary>
    public static Point PointToScreenDip(this Visual visual, Point localPoint)
    {
        // PointToScreen yields device pixels. TransformFromDevice scales them to DIPs, e.g. at
        // 150% scaling a physical (300,150) becomes (200,100).
        var physicalScreenPoint = visual.PointToScreen(localPoint);
        var presentationSource = PresentationSource.FromVisual(visual);
        // A visual without a composition target gets its point back unscaled.
        if (presentationSource?.CompositionTarget is not null)
        {
            return presentationSource.CompositionTarget.TransformFromDevice.Transform(physicalScreenPoint);
        }

        // Fallback: physical == logical
        return physicalScreenPoint;
    }

    /// <summary>
    /// Converts a physical screen coordinate to **logical** screen coordinates.
    /// </summary>
    public static Point PhysicalToLogicalScreen(this Visual visual, Point physicalScreenPoint)
    {
        var presentationSource = PresentationSource.FromVisual(visual);
        if (presentationSource?.CompositionTarget is not null)
        {
            // Same device-to-DIP scaling as PointToScreenDip, applied to a point that is already
            // in screen space.
            return presentationSource.CompositionTarget.TransformFromDevice.Transform(physicalScreenPoint);
        }

        return physicalScreenPoint;
    }

    /// <summary>
    /// Converts a logical screen coordinate to physical screen coordinates.
    /// </summary>
    public static Point LogicalToPhysicalScreen(this Visual visual, Point logicalScreenPoint)
    {
        var presentationSource = PresentationSource.FromVisual(visual);
        if (presentationSource?.CompositionTarget is not null)
        {
            // Inverse of PhysicalToLogicalScreen: at 150% scaling, logical (200,100) becomes
            // physical (300,150).
            return presentationSource.CompositionTarget.TransformToDevice.Transform(logicalScreenPoint);
        }

        return logicalScreenPoint;
    }
}
