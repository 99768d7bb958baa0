using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TELVIBEX.Common;
using TELVIBEX.Core.Relief;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction.Visual;
using TELVIBEX.Occt;
using TELVIBEX.Occt.Extensions;
using TELVIBEX.Resources;

namespace TELVIBEX.Interaction.Panels.Relief;

/// <summary>
/// The stock block as a translucent ghost in the 3D viewport (demo 'تخمین اندازه': sphere or box).
/// Non-selectable. Both the sphere and the box are centered on (cx,cy,cz).
/// </summary>
public static class ReliefStockGhost
{
    static TELVIBEX.Interaction.Visual.VisualShape? _visual;
    public static void Show(bool sphere, double sizeMm, double cx, double cy, double cz)
    {
        // Any previous ghost is removed first, so at most one is ever kept in _visual.
        Hide();
        // A zero or negative size leaves nothing shown, since the old ghost is already gone.
        if (sizeMm <= 1e-6) return;
        var wsc = InteractiveContext.Current?.WorkspaceController;
        if (wsc == null) return;
        try
        {
            TELVIBEX.Core.Shapes.Shape sh; TELVIBEX.Occt.Trsf tr = new();
            if (sphere)
            {
                sh = new TELVIBEX.Core.Shapes.Sphere { Radius = sizeMm / 2.0 };
                tr.SetTranslation(new TELVIBEX.Occt.Vec(cx, cy, cz));
            }
            else
            {
                sh = new TELVIBEX.Core.Shapes.Box { DimensionX = sizeMm, DimensionY = sizeMm, DimensionZ = sizeMm };
                // Both shapes are centred on (cx,cy,cz). The box is built from its corner, so it
                // is shifted back by half its size, while the sphere is built around its own
                // centre. For example, size 20 at centre (0,0,5) puts the box corner at
                // (-10,-10,-5).
                tr.SetTranslation(new TELVIBEX.Occt.Vec(cx - sizeMm / 2.0, cy - sizeMm / 2.0, cz - sizeMm / 2.0));
            }
            var entity = Body.Create(sh);
            _visual = new TELVIBEX.Interaction.Visual.VisualShape(wsc, entity, TELVIBEX.Interaction.Visual.VisualShape.Options.Ghosting)
            {
                IsSelectable = false
            };
            _visual.AisObject?.SetLocalTransformation(tr);
            wsc.Invalidate(false, false);
        }
        catch { _visual = null; }
    }
    public static void Hide()
    {
        if (_visual == null) return;
        // Failures while removing are ignored, and the reference is dropped regardless so the next
        // Show starts fresh.
        try { _visual.Remove(); } catch { }
        _visual = null;
        try { InteractiveContext.Current?.WorkspaceController?.Invalidate(false, false); } catch { }
    }
}

/// <summary>
/// Viewport preview of a relief/cylinder job's already-generated laser paths.
/// The geometry exists before send, so this can be loaded once on Preview and then animated by a
/// timeline cursor value with no regeneration. <see cref="Load"/> builds one compact cloud per LAYER;
/// cursor selection displays those clouds rather than thousands of per-track AIS objects.
/// The clouds are deactivated after display, so they are never selectable.
/// </summary>
public static class ReliefViewportPathPreview
{
    static WorkspaceController? _ownerWorkspace;
    static AIS_InteractiveContext? _ownerContext;
    static readonly List<AISX_BatchCloud> _clouds = new();
    static readonly List<AISX_BatchCloud> _cleanClouds = new();
    static int _bright = -1;
    static readonly Quantity_Color DimColor    = new(1.0, 0.45, 0.0, Quantity_TypeOfColor.Quantity_TOC_sRGB); // dim orange
    static readonly Quantity_Color BrightColor = new(1.0, 0.95, 0.1, Quantity_TypeOfColor.Quantity_TOC_sRGB); // bright yellow
    static readonly Quantity_Color CleanDim    = new(0.0, 0.72, 0.88, Quantity_TypeOfColor.Quantity_TOC_sRGB);
    static readonly Quantity_Color CleanBright = new(0.15, 1.0, 1.0, Quantity_TypeOfColor.Quantity_TOC_sRGB);
    static long _generation;
    static AISX_BatchCloud? _perimeter;
    static bool[]? _shown;          // which per-layer clouds are currently displayed
    static double[]? _z;            // each layer's Z

    static readonly List<AISX_BatchCloud> _fine = new();   // fine chunks of _fineLayer only
    static int _fineLayer = -1;                             // which layer _fine holds
    public const int FineChunksPerLayer = 24;

    static bool _fitted;
    static IReadOnlyList<ReliefLayer>? _layers;
    static double _zTopWorld, _cxWorld, _cyWorld;

    /// <summary>Per-job generation token — a deferred Clear from job A won't wipe job B.</summary>
    internal static long Generation => _generation;

    /// <summary>Hide this source's viewport overlay only if its generation is still current.</summary>
    internal static void HideOwnedPreview(long generation)
    {
        // A token of 0 never hides anything. The shown code only increments _generation, so a
        // stale token from an earlier Load or BeginLive no longer matches and cannot clear the job
        // now showing.
        if (generation != 0 && generation == _generation)
            Hide();
    }

    /// <summary>Number of loaded layers.</summary>
    public static int LayerCount => _clouds.Count;
    /// <summary>Z of layer i (for peel).</summary>
    public static double LayerZ(int i) => _z != null && i >= 0 && i < _z.Length ? _z[i] : 0;

    public static void Load(IReadOnlyList<ReliefLayer> layers, double zTopWorld, double xCenterWorld = 0, double yCenterWorld = 0,
        IReadOnlyList<ReliefRedLightOutline>? outlines = null)
    {
        Hide();
        if (layers == null || layers.Count == 0) return;
        var wsc = InteractiveContext.Current?.WorkspaceController;
        var ctx = wsc?.AisContext;
        if (ctx == null || ctx.IsDisposed()) return;
        _ownerWorkspace = wsc;
        _ownerContext = ctx;
        // This runs after Hide, which has already bumped the counter, so tokens from the previous
        // job no longer match.
        _generation++;

        _z = new double[layers.Count];
        for (int i = 0; i < layers.Count; i++)
        {
            // _z keeps the laser-head ZMm for peel lookups, while the cloud is placed in world Z.
            // For example, with zTopWorld 10 and ZMm -0.5 and no WorldZMm, the cloud sits at 9.5
            // but LayerZ still returns -0.5.
            _z[i] = layers[i].ZMm;  // peel-hide coordinate stays the laser-head ZMm
            double wz = layers[i].WorldZMm ?? zTopWorld + layers[i].ZMm;  // batch tree position
            _clouds.Add(BuildLayerCloud(layers[i], wz, xCenterWorld, yCenterWorld));
            _cleanClouds.Add(BuildLayerCloud(layers[i], wz, xCenterWorld, yCenterWorld, cleaningOnly: true));
        }
        _shown = new bool[_clouds.Count];
        _bright = -1; _fitted = false;
        _layers = layers;
        _zTopWorld = zTopWorld; _cxWorld = xCenterWorld; _cyWorld = yCenterWorld;
        if (outlines is { Count: > 0 })
        {
            try
            {
                DisplayPerimeter(ctx, outlines);
                wsc.Invalidate(false, false);
            }
            catch
            {
                // A failed perimeter discards every layer cloud built above before rethrowing, so
                // the caller never gets a half-loaded preview.
                Hide();
                throw;
            }
        }
    }

    static void DisplayPerimeter(AIS_InteractiveContext context, IReadOnlyList<ReliefRedLightOutline> outlines)
    {
        var rings = outlines
            .SelectMany(outline => outline.Paths
                .Where(path => path.Count >= 3)
                .Select(path => (Points: path, outline.HeightMm)))
            .ToArray();
        // Only outline paths with at least 3 points are kept, and all of them go into one cloud
        // drawn at each outline's HeightMm.
        if (rings.Length == 0) return;

        int[] counts = rings.Select(path => path.Points.Count).ToArray();
        var coords = new double[counts.Sum() * 3];
        int cursor = 0;
        foreach (var (points, height) in rings)
        {
            foreach (var point in points)
            {
                coords[cursor++] = point.X;
                coords[cursor++] = point.Y;
                coords[cursor++] = height;
            }
        }

        _perimeter = new AISX_BatchCloud();
        _perimeter.UpdateFromPolylines(coords, counts);
        _perimeter.SetLineColor(new Quantity_Color(1.0, 0.24, 0.68, Quantity_TypeOfColor.Quantity_TOC_sRGB));
        _perimeter.SetLineWidth(3.0);
        _perimeter.SetZLayer(-2);
        context.Display(_perimeter, updateViewer: false);
        // Deactivating right after display keeps the cloud out of selection. The same pair of
        // calls is used for every layer cloud and chunk.
        context.Deactivate(_perimeter);
    }

    /// <summary>
    /// Build the FINE per-chunk clouds for layer <paramref name="layer"/> (dot tracks split into
    /// FineChunksPerLayer chunks), replacing whatever fine set was built for a previous layer. Called
    /// only for the layer being edited — chunking every layer would multiply AIS_Shape count by 24.
    /// </summary>
    public static int EnsureFineLayer(int layer)
    {
        if (!TryGetActiveOwner(out var wsc, out _)) return 0;
        if (_layers == null || layer < 0 || layer >= _layers.Count) return 0;
        // The fine set for this layer is already built, so it is reused as is.
        if (_fineLayer == layer) return _fine.Count;
        ClearFine();
        // _fineLayer is set before the empty-layer exits below, so repeat calls for a layer with
        // no tracks return 0 without rebuilding.
        _fineLayer = layer;
        var L = _layers[layer];
        if (L?.Tracks == null || L.Tracks.Count == 0) return 0;
        double z = L.WorldZMm ?? _zTopWorld + L.ZMm;

        // Expand dot tracks into FineChunksPerLayer sub-tracks first (one pulse per point, in order)
        var expanded = new List<TELVIBEX.Core.Laser.LaserTrack>();
        foreach (var t in L.Tracks)
        {
            if (t?.Points == null || t.Points.Count == 0) continue;
            // A dot track is split only when the layer has fewer tracks than chunks, so that a
            // layer of a few long dot tracks can still be stepped through finely.
            if (t.IsDotMode && L.Tracks.Count < FineChunksPerLayer && t.Points.Count > FineChunksPerLayer)
            {
                // Ceiling division, so no more than FineChunksPerLayer sub-tracks result. For
                // example, 100 points gives per = 5 and 20 sub-tracks of 5 points.
                int per = (t.Points.Count + FineChunksPerLayer - 1) / FineChunksPerLayer;
                for (int s = 0; s < t.Points.Count; s += per)
                {
                    int n = Math.Min(per, t.Points.Count - s);
                    expanded.Add(new TELVIBEX.Core.Laser.LaserTrack
                    {
                        IsClosed = false,
                        MarkSpeed = t.MarkSpeed,
                        IsPointCloud = t.IsPointCloud,
                        IsDotMode = true,
                        DotDurationMs = t.DotDurationMs,
                        IsCleaning = t.IsCleaning,
                        Points = t.Points.GetRange(s, n),
                    });
                }
            }
            else expanded.Add(t);
        }
        if (expanded.Count == 0) return 0;
        // Chunk size is again a ceiling division. A chunk also closes early where IsCleaning
        // changes, so every chunk is a single colour, and the final count can exceed
        // FineChunksPerLayer.
        int per2 = (expanded.Count + FineChunksPerLayer - 1) / FineChunksPerLayer;
        for (int s = 0; s < expanded.Count;)
        {
            bool cleaningChunk = expanded[s].IsCleaning;
            int end = s;
            while (end < expanded.Count && end - s < per2 && expanded[end].IsCleaning == cleaningChunk)
                end++;
            // The chunk is filtered with its own cleaning flag, and since every track in it shares
            // that flag, none are dropped.
            var chunk = BuildLayerCloud(new ReliefLayer { Tracks = expanded.GetRange(s, end - s) }, z, _cxWorld, _cyWorld, cleaningChunk);
            if (chunk != null) { try { chunk.SetLineColor(cleaningChunk ? CleanBright : BrightColor); } catch { } _fine.Add(chunk); }
            s = end;
        }
        return _fine.Count;
    }

    static int _fineOn;  // how many _fine chunks are currently displayed (chunks display cumulatively)

    /// <summary>Per-CHUNK viewer drive across ticks. Layers below <paramref name="layer"/> are shown
    /// whole when <paramref name="cumulative"/>; within the layer, the first
    /// <paramref name="shownChunks"/> fine chunks are shown. Each tick only displays the newly revealed
    /// chunks or erases the trailing ones, so the cost is proportional to the change.</summary>
    public static void ShowFine(int layer, int shownChunks, bool cumulative)
    {
        if (_clouds.Count == 0) return;
        if (!TryGetActiveOwner(out var wsc, out var ctx)) return;
        // Out-of-range layer values are clamped to the first or last layer.
        layer = Math.Max(0, Math.Min(_clouds.Count - 1, layer));
        for (int i = 0; i < _clouds.Count; i++)
        {
            // The cursor layer itself stays off as a whole cloud, because its fine chunks stand in
            // for it.
            bool want = cumulative && i < layer;   // below-cursor layers shown whole, rest off
            if (want != _shown![i])
                foreach (var cloud in LayerPair(i))
                {
                    if (want) { try { ctx.Display(cloud, updateViewer: false); ctx.Deactivate(cloud); } catch { } }
                    else { try { ctx.Erase(cloud, updateViewer: false); } catch { } }
                }
            _shown[i] = want;
        }
        // A bright layer left over from SetCursor that is still shown whole is returned to the dim
        // colour.
        if (_bright >= 0 && _bright < _clouds.Count && _bright != layer && _shown![_bright]) { Recolor(ctx, _bright, false); _bright = -1; }
        EnsureFineLayer(layer);
        // Requests beyond the number of built chunks are clamped to that count.
        shownChunks = Math.Max(0, Math.Min(_fine.Count, shownChunks));
        // display newly-revealed chunks (0.._shownChunks-1 beyond current)
        for (int c = _fineOn; c < shownChunks; c++) { try { ctx.Display(_fine[c], updateViewer: false); ctx.Deactivate(_fine[c]); } catch { } }
        // erase trailing-off chunks above the new shownChunks
        for (int c = shownChunks; c < _fineOn; c++) { try { ctx.Erase(_fine[c], updateViewer: false); } catch { } }
        _fineOn = shownChunks;
        // The view is fitted once per load, not on every tick.
        if (!_fitted) { _fitted = true; try { (InteractiveContext.Current?.ViewportController ?? wsc.ActiveViewControlller)?.ZoomFitAll(); } catch { } }
        try { wsc.Invalidate(false, false); } catch { }
    }

    static void ClearFine()
    {
        if (_fine.Count > 0)
        {
            var ctx = _ownerContext;
            foreach (var c in _fine)
            {
                try { if (ctx is { } x && !x.IsDisposed()) x.Remove(c, updateViewer: false); } catch { }
                try { c?.Dispose(); } catch { }
            }
            _fine.Clear();
        }
        // The reset also runs when no chunks exist, so the next EnsureFineLayer call always
        // rebuilds.
        _fineLayer = -1; _fineOn = 0;
    }

    /// <summary>
    /// Set the cursor by toggling per-layer cloud visibility via the AIS context (cheap viewer-side
    /// show/hide of already-uploaded buffers; no geometry rebuild). The cursor layer is drawn bright.
    /// </summary>
    public static void SetCursor(int cur, bool cumulative)
    {
        if (_clouds.Count == 0) return;
        if (!TryGetActiveOwner(out var wsc, out var ctx)) return;
        // cursor move invalidates the fine chunks (next ShowFine re-chunks); drop them so shown
        // fine clouds never outlive their layer's _fineLayer.
        ClearFine();
        cur = Math.Max(0, Math.Min(_clouds.Count - 1, cur));
        for (int i = 0; i < _clouds.Count; i++)
        {
            // Cumulative mode shows layers 0 through cur, and otherwise only cur is shown.
            bool want = cumulative ? i <= cur : i == cur;
            if (want != _shown![i])
                foreach (var cloud in LayerPair(i))
                {
                    if (want) { try { ctx.Display(cloud, updateViewer: false); ctx.Deactivate(cloud); } catch { } }
                    else { try { ctx.Erase(cloud, updateViewer: false); } catch { } }
                }
            _shown[i] = want;
        }
        if (_bright != cur)
        {
            if (_bright >= 0 && _bright < _clouds.Count) Recolor(ctx, _bright, false, false);
            // onlyIfShown is false here so the new cursor layer is always coloured bright.
            Recolor(ctx, cur, true, false);
            _bright = cur;
        }
        if (!_fitted)
        {
            _fitted = true;
            try { (InteractiveContext.Current?.ViewportController ?? wsc.ActiveViewControlller)?.ZoomFitAll(); } catch { }
        }
        try { wsc.Invalidate(false, false); } catch { }
    }

    static IEnumerable<AISX_BatchCloud> LayerPair(int i)
    {
        // Either entry may be null when a layer has no tracks of that kind, so each half is
        // yielded only if present.
        if (i >= 0 && i < _clouds.Count && _clouds[i] is { } path) yield return path;
        if (i >= 0 && i < _cleanClouds.Count && _cleanClouds[i] is { } clean) yield return clean;
    }

    static void Recolor(AIS_InteractiveContext ctx, int i, bool bright, bool onlyIfShown = true)
    {
        bool shown = _shown != null && i < _shown.Length && _shown[i];
        if (onlyIfShown && !shown) return;
        if (i < _clouds.Count && _clouds[i] is { } path)
        {
            try
            {
                path.SetLineColor(bright ? BrightColor : DimColor);
                // Redisplay is called only for shown clouds, while the colour is set either way.
                if (shown) ctx.Redisplay(path, updateViewer: false);
            }
            catch { }
        }
        if (i < _cleanClouds.Count && _cleanClouds[i] is { } clean)
        {
            try
            {
                clean.SetLineColor(bright ? CleanBright : CleanDim);
                if (shown) ctx.Redisplay(clean, updateViewer: false);
            }
            catch { }
        }
    }

    // ---- Live-stream preview (Print Live): append one layer at a time -------------------------

    static double _liveZTop, _liveCx, _liveCy;

    /// <summary>Reset live accumulation for a new print and return the token layer appends must match.</summary>
    public static long BeginLive(double zTopWorld, double xCenterWorld = 0, double yCenterWorld = 0)
    {
        Hide();
        var wsc = InteractiveContext.Current?.WorkspaceController;
        var ctx = wsc?.AisContext;
        // Without a live context the current token is still returned, but owner fields stay null,
        // so AppendLive does nothing.
        if (ctx == null || ctx.IsDisposed()) return _generation;
        _ownerWorkspace = wsc;
        _ownerContext = ctx;
        _generation++;
        _liveZTop = zTopWorld; _liveCx = xCenterWorld; _liveCy = yCenterWorld;
        return _generation;
    }

    /// <summary>Append one streamed laser layer's cloud and display it (older lines drawn dim).</summary>
    public static void AppendLive(long generation, ReliefLayer layer)
    {
        if (generation != _generation || layer == null || !TryGetActiveOwner(out var wsc, out var ctx)) return;
        // Live layers always sit at _liveZTop + ZMm, and WorldZMm is not used here.
        double z = _liveZTop + layer.ZMm;
        var path = BuildLayerCloud(layer, z, _liveCx, _liveCy);
        var clean = BuildLayerCloud(layer, z, _liveCx, _liveCy, cleaningOnly: true);
        if (path is null && clean is null) return;
        // The previously newest layer is dimmed so only the latest streamed layer stays bright.
        int li = _clouds.Count - 1;
        if (li >= 0)
        {
            if (_clouds[li] is { } oldPath) { try { oldPath.SetLineColor(DimColor); ctx.Redisplay(oldPath, updateViewer: false); } catch { } }
            if (_cleanClouds[li] is { } oldClean) { try { oldClean.SetLineColor(CleanDim); ctx.Redisplay(oldClean, updateViewer: false); } catch { } }
        }
        try { path?.SetLineColor(BrightColor); } catch { }
        try { clean?.SetLineColor(CleanBright); } catch { }
        // Null clouds are still added so _clouds and _cleanClouds keep the same index for each
        // layer.
        _clouds.Add(path);
        _cleanClouds.Add(clean);
        if (path is not null)
        {
            try { ctx.Display(path, updateViewer: false); ctx.Deactivate(path); } catch { }
        }
        if (clean is not null)
        {
            try { ctx.Display(clean, updateViewer: false); ctx.Deactivate(clean); } catch { }
        }
        // At most 500 streamed layers are kept, and the oldest pair is taken out of the viewer
        // once the count passes that.
        if (_clouds.Count > 500)
        {
            if (_clouds[0] is { } oldest) { try { ctx.Remove(oldest, updateViewer: false); } catch { } try { oldest.Dispose(); } catch { } }
            if (_cleanClouds[0] is { } oldestClean) { try { ctx.Remove(oldestClean, updateViewer: false); } catch { } try { oldestClean.Dispose(); } catch { } }
            _clouds.RemoveAt(0);
            _cleanClouds.RemoveAt(0);
        }
        if (!_fitted) { _fitted = true; try { (InteractiveContext.Current?.ViewportController ?? wsc.ActiveViewControlller)?.ZoomFitAll(); } catch { } }
        try { wsc.Invalidate(false, false); } catch { }
    }

    static AISX_BatchCloud? BuildLayerCloud(ReliefLayer L, double z, double cx, double cy, bool cleaningOnly = false)
    {
        if (L?.Tracks == null || L.Tracks.Count == 0) return null;
        int totalPts = 0, totalLines = 0;
        foreach (var t in L.Tracks)
        {
            if (t?.Points == null || t.Points.Count == 0 || t.IsCleaning != cleaningOnly) continue;
            // Each dot becomes its own two-point segment, so a 10-point dot track adds 20 points
            // and 10 polylines. A 5-point path adds 5 points and 1 polyline. This counting pass
            // must apply exactly the same filters as the fill loop below, or the arrays are sized
            // wrong.
            if (t.IsDotMode) { totalPts += t.Points.Count * 2; totalLines += t.Points.Count; }
            else if (t.Points.Count >= 2) { totalPts += t.Points.Count; totalLines++; }
        }
        if (totalLines == 0) return null;
        var coords = new double[totalPts * 3];
        var counts = new int[totalLines];
        int pi = 0, li = 0;
        foreach (var t in L.Tracks)
        {
            if (t?.Points == null || t.Points.Count == 0 || t.IsCleaning != cleaningOnly) continue;
            if (t.IsDotMode)
            {
                foreach (var p in t.Points)
                {
                    counts[li++] = 2;
                    // A dot is drawn as a 0.02 mm segment along X, because the cloud only draws
                    // lines.
                    coords[pi++] = p.X + cx - 0.01; coords[pi++] = p.Y + cy; coords[pi++] = z + p.Z;
                    coords[pi++] = p.X + cx + 0.01; coords[pi++] = p.Y + cy; coords[pi++] = z + p.Z;
                }
            }
            else if (t.Points.Count >= 2)
            {
                counts[li++] = t.Points.Count;
                foreach (var p in t.Points)
                { coords[pi++] = p.X + cx; coords[pi++] = p.Y + cy; coords[pi++] = z + p.Z; }
            }
        }
        try
        {
            var cloud = new AISX_BatchCloud();
            cloud.UpdateFromPolylines(coords, counts);
            // New clouds start dim, and callers brighten whichever one is the cursor or the newest
            // layer.
            cloud.SetLineColor(cleaningOnly ? CleanDim : DimColor);
            cloud.SetLineWidth(2.0);
            return cloud;
        }
        catch { return null; }
    }

    internal static void HideOwnedBy(WorkspaceController workspace)
    {
        if (ReferenceEquals(_ownerWorkspace, workspace)) Hide();
    }

    public static void Hide()
    {
        // The bump makes any token handed out earlier stale, so deferred hides from before this
        // point have no effect.
        _generation++;   // invalidate in-flight deferred Clears / copy events
        ClearFine();
        // ClearFine runs before the owner fields are nulled because it removes the fine chunks
        // through _ownerContext. After the fields are nulled it would only dispose them and leave
        // them in the context.
        var wsc = _ownerWorkspace;
        var ctx = _ownerContext;
        _ownerWorkspace = null;
        _ownerContext = null;
        if (_perimeter is { } perimeter)
        {
            try { if (ctx is { } x && !x.IsDisposed()) x.Remove(perimeter, updateViewer: false); } catch { }
            try { perimeter.Dispose(); } catch { }
            _perimeter = null;
        }
        foreach (var c in _clouds)
            if (c != null) { try { if (ctx is { } x && !x.IsDisposed()) x.Remove(c, updateViewer: false); } catch { } try { c.Dispose(); } catch { } }
        foreach (var c in _cleanClouds)
            if (c != null) { try { if (ctx is { } x && !x.IsDisposed()) x.Remove(c, updateViewer: false); } catch { } try { c.Dispose(); } catch { } }
        _clouds.Clear();
        _cleanClouds.Clear();
        _shown = null; _z = null; _bright = -1; _fitted = false; _layers = null;
        try { wsc?.Invalidate(false, false); } catch { }
    }

    static bool TryGetActiveOwner(out WorkspaceController workspace, out AIS_InteractiveContext context)
    {
        workspace = _ownerWorkspace!;
        context = _ownerContext!;
        // Calls count only while the workspace that loaded the preview is still the current one
        // and its context is not disposed. Otherwise they return without touching the viewer.
        return workspace is not null && context is not null && !context.IsDisposed()
            && ReferenceEquals(InteractiveContext.Current?.WorkspaceController, workspace);
    }
}
