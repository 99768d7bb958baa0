using System.Windows;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction.Visual;
using TELVIBEX.Occt;

namespace TELVIBEX.Interaction;

/// <summary>
/// The visual half of the workspace controller: the visuals of the document's entities, the
/// guides tools show (markers), the HUD, and what lies under the pointer.
/// </summary>
public partial class WorkspaceController
{
    VisualObjectManager _VisualObjects;
    readonly List<Marker> _Markers = new();

    /// <summary>
    /// The visuals of the document's entities, made on first use.
    /// </summary>
    public VisualObjectManager VisualObjects => _VisualObjects ??= new VisualObjectManager(this);

    /// <summary>
    /// The overlay of the active viewport that shows HUD elements, cursors and hints; set by the
    /// viewport's view, null while none is shown.
    /// </summary>
    public IHudManager HudManager { get; set; }

    // Kept without the WPF rectangle type, so that the controller loads where WPF does not run.
    (double X, double Y, double Width, double Height)? _DisplayWorkAreaOverride;

    /// <summary>
    /// The work area shown in place of the workspace's limit rectangle (e.g. the travel of a
    /// tiled job's device), or null for the limit rectangle.
    /// </summary>
    public Rect? DisplayWorkAreaOverride =>
        _DisplayWorkAreaOverride is { } area ? new Rect(area.X, area.Y, area.Width, area.Height) : null;

    public void SetDisplayWorkAreaOverride(Rect? workArea)
    {
        var area = workArea is { } rect ? (rect.X, rect.Y, rect.Width, rect.Height) : ((double, double, double, double)?)null;
        if (_DisplayWorkAreaOverride == area)
            return;
        _DisplayWorkAreaOverride = area;
        _Raise(nameof(DisplayWorkAreaOverride));
        Invalidate();
    }

    /// <summary>
    /// True while a text editor is being started right on a click; the 3D text selection frame
    /// stays hidden meanwhile.
    /// </summary>
    public bool IsStartingImmediateTextEditor { get; internal set; }

    internal void RegisterMarker(Marker marker)
    {
        if (!_Markers.Contains(marker))
            _Markers.Add(marker);
    }

    internal void UnregisterMarker(Marker marker)
    {
        _Markers.Remove(marker);
    }

    /// <summary>
    /// Finds what the pointer is over: the nearest selectable marker within the pick tolerance,
    /// else the smallest shown body whose screen box holds the pointer.
    /// </summary>
    partial void Detect(MouseEventData data)
    {
        var viewport = data.ViewportController;
        if (viewport == null || !viewport.HasRenderWindow)
            return;
        double tolerance = InteractiveContext.Current?.Parameters?.Get<ViewportParameterSet>()?.SelectionPixelTolerance ?? 4;
        var pointer = data.ScreenPoint;

        Marker nearestMarker = null;
        double nearestDistance = double.MaxValue;
        // The newest marker lies on top, so it wins a tie.
        for (int i = _Markers.Count - 1; i >= 0; i--)
        {
            var marker = _Markers[i];
            if (!marker.IsSelectable || marker.AisObject == null || !marker.TryGetWorldPosition(out var position))
                continue;
            if (!viewport.PointToScreen(position, out int x, out int y))
                continue;
            double distance = Math.Sqrt((x - pointer.X) * (x - pointer.X) + (y - pointer.Y) * (y - pointer.Y));
            if (distance <= tolerance + marker.ImageSize / 2.0 && distance < nearestDistance)
            {
                nearestMarker = marker;
                nearestDistance = distance;
            }
        }
        if (nearestMarker != null)
        {
            data.SetDetectedElement(nearestMarker.AisObject, null, null);
            return;
        }

        VisualShape best = null;
        double bestArea = double.MaxValue;
        foreach (var visual in VisualObjects.GetAll().OfType<VisualShape>())
        {
            if (!visual.IsSelectable || visual.IsHidden || visual.AisObject == null)
                continue;
            if (!visual.TryGetRenderedWorldBounds(out var bounds))
            {
                bounds.Dispose();
                continue;
            }
            double area;
            using (bounds)
            {
                if (!TryGetScreenBox(viewport, bounds, tolerance, out var left, out var top, out var right, out var bottom)
                    || pointer.X < left || pointer.X > right || pointer.Y < top || pointer.Y > bottom)
                    continue;
                area = (right - left) * (bottom - top);
            }
            if (area < bestArea)
            {
                best = visual;
                bestArea = area;
            }
        }
        if (best != null)
            data.SetDetectedElement(best.AisObject, best.Entity, (best.Entity as Body)?.GetTransformedBRep());
    }

    /// <summary>
    /// The screen rectangle of a world box (its eight corners projected), grown by the tolerance.
    /// </summary>
    internal static bool TryGetScreenBox(ViewportController viewport, Bnd_Box bounds, double tolerance,
        out double left, out double top, out double right, out double bottom)
    {
        left = top = double.MaxValue;
        right = bottom = double.MinValue;
        var min = bounds.CornerMin();
        var max = bounds.CornerMax();
        for (int i = 0; i < 8; i++)
        {
            var corner = new Pnt((i & 1) == 0 ? min.X : max.X, (i & 2) == 0 ? min.Y : max.Y, (i & 4) == 0 ? min.Z : max.Z);
            if (!viewport.PointToScreen(corner, out int x, out int y))
                return false;
            left = Math.Min(left, x);
            right = Math.Max(right, x);
            top = Math.Min(top, y);
            bottom = Math.Max(bottom, y);
        }
        left -= tolerance;
        top -= tolerance;
        right += tolerance;
        bottom += tolerance;
        return true;
    }
}
