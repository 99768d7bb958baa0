using TELVIBEX.Core.Topology;

namespace TELVIBEX.Interaction;

/// <summary>
/// The application's one path-sort state: the shared <see cref="Settings"/>, the selection order that
/// the "selection order" mode sorts by (kept by <see cref="SelectionOrderTracker"/>), and the
/// document-order overlay, which numbers the artwork in the order it will be marked.
/// </summary>
public static class SelectionSortService
{
    private static Func<WorkspaceController, IReadOnlyList<Body>>? _DocumentOrderArtwork;

    public static PathSortSettings Settings { get; } = new();

    /// <summary>True while the document-order overlay is shown.</summary>
    public static bool IsDocumentOrderVisible => _DocumentOrderArtwork != null;

    /// <summary>The artwork in marking order, as last numbered by the overlay; empty while it is hidden.</summary>
    public static IReadOnlyList<Body> DocumentOrder { get; private set; } = Array.Empty<Body>();

    /// <summary>Raised after <see cref="DocumentOrder"/> has been rebuilt or cleared.</summary>
    public static event EventHandler? DocumentOrderChanged;

    /// <summary>
    /// Clicking the active mode again turns sorting off; any other mode becomes the active one.
    /// The overlay, while shown, renumbers in the new order.
    /// </summary>
    public static void ToggleMode(PathSortMode mode)
    {
        Settings.PathSortMode = Settings.PathSortMode == mode ? PathSortMode.None : mode;
        if (IsDocumentOrderVisible)
            RebuildOverlayFromDocumentOrder();
    }

    /// <summary>
    /// The artwork in the order the active mode names: as given with no mode; by when each body
    /// joined the selection (never selected last); horizontal first in rows, top row first (Y
    /// points up) and left to right in each; vertical first in columns, left column first and top
    /// to bottom in each. A body's place is the centre of its box, or its position without one.
    /// </summary>
    public static List<Body> Order(IEnumerable<Body> artwork)
    {
        var bodies = artwork.ToList();
        switch (Settings.PathSortMode)
        {
            case PathSortMode.SelectionOrder:
                SelectionOrderTracker.EnsureCurrentSelectionRecorded();
                return bodies.OrderBy(SelectionOrderTracker.GetOrder).ToList();
            case PathSortMode.HorizontalFirst:
            case PathSortMode.VerticalFirst:
                var places = bodies.ToDictionary(body => body, body =>
                {
                    var place = Utilities.LightweightBoundsHelper.TryGetWorldCenter(body, out var center) ? center : body.Position;
                    // Rounded to a thousandth of a millimetre, so bodies on one line share a row or column.
                    return (X: Math.Round(place.X, 3), Y: Math.Round(place.Y, 3));
                });
                return Settings.PathSortMode == PathSortMode.HorizontalFirst
                    ? bodies.OrderByDescending(body => places[body].Y).ThenBy(body => places[body].X).ToList()
                    : bodies.OrderBy(body => places[body].X).ThenByDescending(body => places[body].Y).ToList();
            default:
                return bodies;
        }
    }

    /// <summary>Records the newly selected bodies' order, and renumbers the overlay while it is shown.</summary>
    public static void HandleSelectionChanged(IReadOnlyList<InteractiveEntity>? selectedEntities)
    {
        SelectionOrderTracker.HandleSelectionChanged(selectedEntities);
        if (IsDocumentOrderVisible)
            RebuildOverlayFromDocumentOrder();
    }

    /// <summary>
    /// Shows the overlay with the artwork that <paramref name="artwork"/> picks from a workspace each
    /// time it is rebuilt; null hides it.
    /// </summary>
    public static void SetDocumentOrderOverlay(Func<WorkspaceController, IReadOnlyList<Body>>? artwork)
    {
        _DocumentOrderArtwork = artwork;
        RebuildOverlayFromDocumentOrder();
    }

    public static void RebuildOverlayFromDocumentOrder()
    {
        var workspace = InteractiveContext.Current?.WorkspaceController;
        DocumentOrder = _DocumentOrderArtwork != null && workspace != null
            ? _DocumentOrderArtwork(workspace) ?? Array.Empty<Body>()
            : Array.Empty<Body>();
        DocumentOrderChanged?.Invoke(null, EventArgs.Empty);
        workspace?.Invalidate();
    }
}
