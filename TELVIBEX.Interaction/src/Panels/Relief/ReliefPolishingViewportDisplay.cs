/*
 * Keeps one line cloud for each polishing curve of each body in the workspace model, and keeps
 * those clouds in step with the model's collection, each body's properties, its relief settings
 * component and its layer. The constructor subscribes to the model and runs Reconcile. AttachOwner
 * subscribes to a body and calls RefreshOwner, which drops stale clouds, builds missing ones,
 * recolours them for the current selection and shows or erases them by visibility. Geometry is
 * built in curve-local coordinates and placed by the body transformation, so a move only updates
 * that transformation. Each owner entry holds its own subscriptions and clouds, which RemoveOwner
 * releases; Dispose detaches all of them, after which Ready() is false.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.Specialized;
using System.Linq;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;
using TELVIBEX.Occt.Extensions;
using TELVIBEX.Core;
using TELVIBEX.Core.Auxiliary;
using TELVIBEX.Core.Relief;

namespace TELVIBEX.Interaction.Panels.Relief;

// Live viewport preview of the selected body's polishing-outlook curve. The
// preview places the saved 2-D geometry through the owner body transform and
// removes every retained handle when its owner or the display goes away.
internal sealed class ReliefPolishingViewportDisplay : IDisposable
{
    /// <summary>
    /// Per-body record of the handlers attached to the settings component and layer, kept so the
    /// same instances can be unsubscribed later, plus that body's clouds keyed by curve Id.
    /// </summary>
    private sealed class OwnerEntry
    {
        public Body Body = null!;
        public ReliefSettingsComponent? Settings;
        public Layer? Layer;
        public PropertyChangedEventHandler? LayerHandler;
        public readonly Dictionary<Guid, CurveEntry> Curves = [];
    }

    /// <summary>
    /// Shown records whether the cloud was passed to Display and not erased since; LocalMin and
    /// LocalMax bound its coordinates before the body transformation and feed TryGetBounds.
    /// </summary>
    private sealed class CurveEntry
    {
        public ReliefPolishingCurve Curve = null!;
        public AISX_BatchCloud? Cloud;
        public bool Shown, Selected;
        public Pnt LocalMin, LocalMax;
    }

    /// <summary>
    /// A body has BodyChanged subscribed for exactly as long as it is a key here.
    /// </summary>
    private readonly Dictionary<Body, OwnerEntry> _owners = [];
    private Model? _document;
    private WorkspaceController? _workspace;
    private AIS_InteractiveContext? _ais;
    private ReliefBrowserSelectionToken? _selection;
    private bool _disposed;

    /// <summary>
    /// These counters are only ever incremented, so they measure how much work builds, scans,
    /// refreshes and invalidations cause.
    /// </summary>
    internal int GeometryBuildCount { get; private set; }
    internal int DocumentScanCount { get; private set; }
    internal int OwnerRefreshCount { get; private set; }
    internal int DisplayInvalidationCount { get; private set; }

    private void InvalidateDisplay()
    {
        // The test is true both when the workspace is null and when it is disposed; in either case
        // nothing is invalidated and the counter stays unchanged.
        if (_workspace?.IsDisposed != false) return;
        DisplayInvalidationCount++;
        _workspace.Invalidate(false, false);
    }

    /// <summary>
    /// Counts every built cloud, hidden ones included.
    /// </summary>
    internal int CurveCount => _owners.Values.Sum(owner => owner.Curves.Count);
    internal int VisibleCurveCount => _owners.Values.Sum(
        owner => owner.Curves.Values.Count(curve => curve.Shown));

    internal ReliefPolishingViewportDisplay(WorkspaceController workspace)
    {
        _workspace = workspace ?? throw new ArgumentNullException(nameof(workspace));
        _document = workspace.Workspace?.Model;
        _ais = workspace.AisContext;
        // With no model, no collection events arrive and Reconcile returns early, so the display
        // stays empty.
        if (_document is not null) _document.CollectionChanged += CollectionChanged;
        Reconcile();
    }

    private void CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Events from any object other than the model captured at construction are ignored.
        if (_disposed || sender != _document) return;
        // Reset carries no item lists, so the whole model is rescanned.
        if (e.Action == NotifyCollectionChangedAction.Reset)
        {
            Reconcile();
            return;
        }
        if (e.Action == NotifyCollectionChangedAction.Move) return;
        // A Replace can list the same body as both old and new; such a body is kept instead of
        // being torn down, and AttachOwner below refreshes it.
        if (e.OldItems is not null)
            foreach (var body in e.OldItems.OfType<Body>()
                .Where(old => e.NewItems is null || !e.NewItems.Contains(old))) RemoveOwner(body);
        if (e.NewItems is not null)
            foreach (var body in e.NewItems.OfType<Body>()) AttachOwner(body);
    }

    private void AttachOwner(Body body)
    {
        // A body that is already known is only refreshed, so repeated scans or duplicate add
        // events never subscribe twice.
        if (!_owners.TryGetValue(body, out var entry))
        {
            entry = new OwnerEntry { Body = body };
            _owners.Add(body, entry);
            body.PropertyChanged += BodyChanged;
        }
        RefreshOwner(entry);
    }

    private void Reconcile()
    {
        if (_disposed || _document is null) return;
        DocumentScanCount++;
        HashSet<Body> live = [.. _document.OfType<Body>()];
        // The keys are copied with ToArray because RemoveOwner changes _owners during the loop.
        foreach (var body in _owners.Keys.Where(body => !live.Contains(body)).ToArray()) RemoveOwner(body);
        foreach (var body in live) AttachOwner(body);
    }

    private void BodyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not Body body || !_owners.TryGetValue(body, out var entry)) return;
        // A move needs no rebuild, because the geometry is local. When not Ready, or when the body
        // has no curves, a move falls through and is ignored, since the else branch does not match
        // these names.
        if (e.PropertyName is "Position" or "Rotation" && entry.Curves.Count != 0 && Ready())
        {
            var transformation = body.GetTransformation();
            bool invalidate = false;
            foreach (var curve in entry.Curves.Values)
            {
                // Stored entries always have a cloud, because entries are added only after their
                // cloud is built.
                curve.Cloud!.SetLocalTransformation(transformation);
                invalidate |= curve.Shown;
            }
            if (invalidate) InvalidateDisplay();
        }
        else if (e.PropertyName is "Components" or "Layer" or "IsVisible")
            RefreshOwner(entry);
    }

    private void SettingsChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is not (nameof(ReliefSettingsComponent.Polishing)
            or nameof(ReliefSettingsComponent.ProcessModeIndex))) return;
        // The reference check ignores events from a settings object that is no longer this body's
        // current component.
        if (sender is ReliefSettingsComponent settings
            && settings.Owner is Body body && _owners.TryGetValue(body, out var entry)
            && entry.Settings == settings) RefreshOwner(entry);
    }

    /// <summary>
    /// Ready also requires the workspace to still show the model captured at construction. Without
    /// it, no AIS call is made.
    /// </summary>
    private bool Ready() => !_disposed && _workspace?.IsDisposed == false
        && _ais is { } context && !context.IsDisposed()
        && _workspace.Workspace?.Model == _document;

    private void RefreshOwner(OwnerEntry entry)
    {
        OwnerRefreshCount++;
        var settings = entry.Body.FindComponent<ReliefSettingsComponent>(false);
        // Moves the subscription when the component instance changes, including to or from null.
        if (!ReferenceEquals(entry.Settings, settings))
        {
            if (entry.Settings is not null) entry.Settings.PropertyChanged -= SettingsChanged;
            entry.Settings = settings;
            if (settings is not null) settings.PropertyChanged += SettingsChanged;
        }
        var layer = entry.Body.Layer;
        if (!ReferenceEquals(entry.Layer, layer))
        {
            if (entry.Layer is not null) entry.Layer.PropertyChanged -= entry.LayerHandler!;
            entry.Layer = layer;
            if (layer is not null)
            {
                // The delegate is stored so the exact instance can be removed later; it captures
                // this entry.
                entry.LayerHandler = (_, e) =>
                {
                    if (e.PropertyName == "IsVisible") RefreshOwner(entry);
                };
                layer.PropertyChanged += entry.LayerHandler;
            }
        }
        // Curves show only in process mode 0; any other mode, or missing settings, gives an empty
        // list and removes every cloud.
        IReadOnlyList<ReliefPolishingCurve> curves = settings is not null
            && settings.ProcessModeIndex == 0 ? settings.Polishing.Items
            : Array.Empty<ReliefPolishingCurve>();
        HashSet<Guid> ids = [.. curves.Select(static curve => curve.Id)];
        // Stale clouds are removed even when not Ready, so they are disposed without delay.
        foreach (var id in entry.Curves.Keys.Where(id => !ids.Contains(id)).ToArray())
            RemoveCurve(entry, id);
        // Without Ready, no cloud is built and no visibility changes.
        if (!Ready()) return;
        bool invalidate = false;
        foreach (var two in curves)
        {
            // A curve whose Plane is no longer equal is rebuilt from scratch; otherwise the
            // existing cloud is reused.
            if (entry.Curves.TryGetValue(two.Id, out var existing)
                && !existing.Curve.Plane.Equals(two.Plane))
            {
                RemoveCurve(entry, two.Id);
                existing = null;
            }
            if (existing is null)
            {
                AISX_BatchCloud? created = null;
                try
                {
                    // The estimate is (points + 1 per ring) × 64; rings of 99 and 49 points give
                    // 150 × 64 = 9600. An overflow throws, which is caught below.
                    SurfaceMeshMemoryBudget.EnsureMappingHeadroom(
                        checked(two.Plane.Contours.Sum(ring => (long)ring.Count + 1L) * 8L * 8L));
                    // Identity keeps coordinates local; the body transformation is applied
                    // separately on the next lines.
                    var contours = ReliefPolishingGeometry.GetWorldContours(two.Plane, Trsf.Identity);
                    // Coordinates become flat x, y, z triples, and the ring lengths go alongside
                    // so the cloud splits them into separate polylines.
                    var coordinates = contours.SelectMany(
                        ring => ring.SelectMany(point => new[] { point.X, point.Y, point.Z })).ToArray();
                    created = new AISX_BatchCloud();
                    created.UpdateFromPolylines(coordinates, contours.Select(ring => ring.Length).ToArray(), false);
                    created.SetLineWidth(2.0);
                    created.SetLocalTransformation(entry.Body.GetTransformation());
                    // With no coordinates, the minimums stay positive infinity and the maximums
                    // negative infinity.
                    double minX = double.PositiveInfinity, minY = minX, minZ = minX;
                    double maxX = double.NegativeInfinity, maxY = maxX, maxZ = maxX;
                    for (int i = 0; i < coordinates.Length; i += 3)
                    {
                        minX = Math.Min(minX, coordinates[i]); minY = Math.Min(minY, coordinates[i + 1]);
                        minZ = Math.Min(minZ, coordinates[i + 2]); maxX = Math.Max(maxX, coordinates[i]);
                        maxY = Math.Max(maxY, coordinates[i + 1]); maxZ = Math.Max(maxZ, coordinates[i + 2]);
                    }
                    existing = new CurveEntry
                    {
                        Curve = two, Cloud = created,
                        LocalMin = new Pnt(minX, minY, minZ), LocalMax = new Pnt(maxX, maxY, maxZ)
                    };
                    entry.Curves.Add(two.Id, existing);
                    GeometryBuildCount++;
                }
                catch (Exception exception)
                {
                    // A failed curve is not stored, so the next refresh tries it again.
                    created?.Dispose();
                    Messages.Exception("Could not display polishing curve.", exception, entry.Body);
                    continue;
                }
            }
            // Keeps the newest curve instance even when its plane is unchanged.
            existing.Curve = two;
            // The curve is highlighted only if the selection is a polishing curve on this same
            // body reference with this Id.
            bool selected = _selection?.Kind
                == ReliefBrowserSelectionKind.PolishingCurve
                && ReferenceEquals(_selection.Owner, entry.Body)
                && _selection.ChildId == two.Id;
            // The colour is set on the first pass and whenever selection changes; a redisplay is
            // needed only if the cloud is already on screen.
            if (existing.Selected != selected || !existing.Shown)
            {
                existing.Selected = selected;
                existing.Cloud!.SetLineColor(selected
                    ? new Quantity_Color(1.0, 0.4, 0.0, Quantity_TypeOfColor.Quantity_TOC_sRGB)
                    : new Quantity_Color(0.0, 0.65, 0.8, Quantity_TypeOfColor.Quantity_TOC_sRGB));
                if (existing.Shown) { _ais!.Redisplay(existing.Cloud, false); invalidate = true; }
            }
            // A body without a layer depends only on its own visibility.
            bool visible = entry.Body.IsVisible && (layer?.IsVisible ?? true);
            if (visible && !existing.Shown)
            {
                _ais!.Display(existing.Cloud, false);
                // Deactivating removes the cloud's selection modes, so it is drawn but cannot be
                // picked.
                _ais.Deactivate(existing.Cloud);
                invalidate = true;
            }
            else if (!visible && existing.Shown)
            {
                _ais!.Erase(existing.Cloud, false);
                invalidate = true;
            }
            existing.Shown = visible;
        }
        if (invalidate) InvalidateDisplay();
    }

    internal void SetSelection(ReliefBrowserSelectionToken? token)
    {
        // An equal token causes no refresh.
        if (Equals(_selection, token)) return;
        ReliefBrowserSelectionToken? previous = _selection;
        _selection = token;
        // The old owner is refreshed to clear its highlight and the new one to set it; one owner
        // is refreshed twice.
        if (previous is not null && _owners.TryGetValue(previous.Owner, out var old)) RefreshOwner(old);
        if (token is not null && _owners.TryGetValue(token.Owner, out var current)) RefreshOwner(current);
    }

    /// <summary>
    /// All eight corners of each shown local box are transformed, since rotation changes which
    /// corner is extreme. Index 5, binary 101, gives MaxX, MinY, MaxZ.
    /// </summary>
    internal bool TryGetBounds(Body owner, out Bnd_Box? bounds)
    {
        bounds = null;
        if (!Ready() || !_owners.TryGetValue(owner, out var entry)) return false;
        var transformation = owner.GetTransformation();
        foreach (var curve in entry.Curves.Values.Where(static curve => curve.Shown))
        {
            bounds ??= new Bnd_Box();
            for (int index = 0; index < 8; index++)
                bounds.Add(new Pnt(
                    ((index & 1) == 0 ? curve.LocalMin.X : curve.LocalMax.X),
                    ((index & 2) == 0 ? curve.LocalMin.Y : curve.LocalMax.Y),
                    ((index & 4) == 0 ? curve.LocalMin.Z : curve.LocalMax.Z))
                    .Transformed(transformation));
        }
        // False when no curve is shown or the box is void.
        return bounds is not null && !bounds.IsVoid();
    }

    /// <summary>
    /// Asks the AIS context directly instead of trusting Shown.
    /// </summary>
    internal bool IsDisplayed(Body owner, Guid id) =>
        Ready() && _owners.TryGetValue(owner, out var entry)
        && entry.Curves.TryGetValue(id, out var curve)
        && _ais!.IsDisplayed(curve.Cloud!);

    /// <summary>
    /// Works without Ready; contours are recomputed from the saved plane with the body's current
    /// transformation. Unknown owners or Ids give an empty list.
    /// </summary>
    internal IReadOnlyList<Pnt[]> GetWorldContours(Body owner, Guid id)
    {
        if (!_owners.TryGetValue(owner, out var entry) || !entry.Curves.TryGetValue(id, out var curve))
            return Array.Empty<Pnt[]>();
        return ReliefPolishingGeometry.GetWorldContours(curve.Curve.Plane, owner.GetTransformation());
    }

    private void RemoveCurve(OwnerEntry owner, Guid id)
    {
        // The entry is removed from the map first, so repeated calls do nothing; finally disposes
        // the cloud even if Remove throws.
        if (!owner.Curves.Remove(id, out var entry)) return;
        try { if (_ais is not null && !_ais.IsDisposed()) _ais.Remove(entry.Cloud!, false); }
        finally { entry.Cloud?.Dispose(); }
        // Only a cloud that was on screen changes the picture.
        if (entry.Shown) InvalidateDisplay();
    }

    private void RemoveOwner(Body body)
    {
        // Undoes every subscription made by AttachOwner and RefreshOwner.
        if (!_owners.Remove(body, out var entry)) return;
        body.PropertyChanged -= BodyChanged;
        if (entry.Settings is not null) entry.Settings.PropertyChanged -= SettingsChanged;
        if (entry.Layer is not null) entry.Layer.PropertyChanged -= entry.LayerHandler!;
        foreach (var id in entry.Curves.Keys.ToArray()) RemoveCurve(entry, id);
    }
    private void Detach()
    {
        // The model is unsubscribed first, so no owner is attached during teardown.
        if (_document is not null) _document.CollectionChanged -= CollectionChanged;
        foreach (var body in _owners.Keys.ToArray()) RemoveOwner(body);
        // With these cleared, Ready is false and InvalidateDisplay does nothing.
        _document = null; _workspace = null; _ais = null; _selection = null;
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Set before Detach, so CollectionChanged and Reconcile return early during teardown.
        _disposed = true;
        Detach();
    }
}
