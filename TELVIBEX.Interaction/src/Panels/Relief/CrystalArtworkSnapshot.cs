/*
 * Turns a list of bodies into engraving data for a crystal and later into a layered marking plan.
 * Capture sorts each body into one of four lists: photo sources, point clouds, solid meshes or
 * plain laser tracks. Prepare checks the request, rebuilds photo dots from their image files, adds
 * cloud points, takes the triangles of each solid, and computes world bounds over everything.
 * ConvertTracks then groups the tracks into depth layers below the top Z. Solids are sliced lazily
 * inside the replay callback handed to CrystalArtworkPlan. Prepare reads the solid snapshots, so
 * call it before Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Relief;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;

namespace TELVIBEX.Interaction.Panels.Relief;

/// <summary>
/// Owns the captured solid snapshots until Dispose; the other lists hold plain data.
/// </summary>
internal sealed class CrystalArtworkSnapshot : IDisposable
{
    /// <summary>
    /// IsDot marks tracks whose dot timing comes from the track itself rather than from the
    /// request.
    /// </summary>
    private readonly List<(LaserTrack Track, bool IsDot)> _tracks = new();
    private readonly List<(ReliefPointCloudSnapshot Cloud, int Pen)> _clouds = new();
    private readonly List<(ReliefGeometrySnapshot Solid, int Pen)> _solids = new();
    private readonly List<PhotoSource> _photos = new();

    /// <summary>
    /// A failure partway through disposes whatever was already captured, then rethrows.
    /// </summary>
    internal static CrystalArtworkSnapshot Capture(IReadOnlyList<Body> bodies)
    {
        var snapshot = new CrystalArtworkSnapshot();
        try
        {
            var converter = new SketchConverter();
            foreach (Body body in bodies)
                switch (body.Shape)
                {
                    // An image body counts as a photo only if it carries a photo-engraving
                    // component. Its own SourcePath wins over the image path unless that path is
                    // blank.
                    case ImageGeneratedShape image
                        when body.FindComponent<PhotoEngravingComponent>(inherited: true) is { } photo:
                        string photoPath = string.IsNullOrWhiteSpace(photo.SourcePath)
                            ? image.ImagePath : photo.SourcePath;
                        snapshot._photos.Add(new PhotoSource(
                            photoPath, new PhotoEngravingRequest
                            {
                                ImageWidthMm = image.PhysicalWidth,
                                DotPitchMm = photo.DotPitchMm,
                                DotDurationMs = photo.DotDurationMs,
                                InvertGray = photo.InvertGray,
                                BlackPoint = photo.BlackPoint,
                                WhitePoint = photo.WhitePoint,
                                Gamma = photo.Gamma,
                                MinInkThreshold = photo.MinInkThreshold,
                                DensityGain = photo.DensityGain,
                                DotOrderMode = photo.DotOrderMode,
                                DotSeed = photo.DotSeed
                            }, body.GetTransformation(), image.PhysicalHeight, body.PenNumber));
                        break;
                    // Mesh bodies without a point-cloud component fall through to the solid or
                    // default cases.
                    case MeshShape
                        when body.FindComponent<CrystalPointCloudComponent>(
                            inherited: true) is { } relief:
                        ReliefPointCloudSnapshot? cloud = ReliefPointCloudSnapshot.Capture(
                            body, relief);
                        // A null capture drops the body silently.
                        if (cloud != null) snapshot._clouds.Add((cloud, body.PenNumber));
                        break;
                    case { ShapeType: ShapeType.Solid }:
                        ReliefGeometrySnapshot? solid = ReliefGeometrySnapshot.Capture(body);
                        if (solid != null) snapshot._solids.Add((solid, body.PenNumber));
                        break;
                    // Bodies of any other shape become laser tracks. A track with neither a pen
                    // nor a fill pen takes the body's pen number.
                    default:
                        foreach (LaserTrack track in converter.ConvertBodyToTracks(body))
                        {
                            LaserTrack clone = track.DeepClone();
                            if (clone.PenIndex < 0 && clone.FillPenIndex < 0)
                                clone.PenIndex = body.PenNumber;
                            snapshot._tracks.Add((
                                clone,
                                body.Shape is ImageGeneratedShape && clone.IsDotMode));
                        }
                        break;
                }
            return snapshot;
        }
        catch
        {
            snapshot.Dispose();
            throw;
        }
    }

    internal CrystalArtworkPlan Prepare(ReliefMarkRequest request, CancellationToken ct)
    {
        // Layer height, dot pitch and dwell time are all divisors or durations later on, so zero,
        // negative, NaN and infinity are rejected up front.
        if (!double.IsFinite(request.LayerHeightMm) || request.LayerHeightMm <= 0 ||
            !double.IsFinite(request.DotPitchMm) || request.DotPitchMm <= 0 ||
            !double.IsFinite(request.DotDurationMs) || request.DotDurationMs <= 0)
            throw new ArgumentException("Invalid crystal layer spacing, dot spacing or dwell time.");
        // A copy, so the photo and cloud tracks added below never reach _tracks.
        List<(LaserTrack Track, bool IsDot)> tracks = new(_tracks);
        List<(IReadOnlyList<(Pnt A, Pnt B, Pnt C)> Faces, double Top, int Pen)> solids = new();
        double minX = double.PositiveInfinity, minY = double.PositiveInfinity;
        double minZ = double.PositiveInfinity, maxX = double.NegativeInfinity;
        double maxY = double.NegativeInfinity, maxZ = double.NegativeInfinity;
        // Each point is checked for cancellation and must be finite before it widens the bounding
        // box that decides zTop and planarity.
        void Expand(Pnt p)
        {
            ct.ThrowIfCancellationRequested();
            if (!double.IsFinite(p.X) || !double.IsFinite(p.Y) || !double.IsFinite(p.Z))
                throw new ArgumentException("Artwork contains invalid coordinates.");
            minX = Math.Min(minX, p.X); minY = Math.Min(minY, p.Y);
            minZ = Math.Min(minZ, p.Z); maxX = Math.Max(maxX, p.X);
            maxY = Math.Max(maxY, p.Y); maxZ = Math.Max(maxZ, p.Z);
        }
        foreach (PhotoSource source in _photos)
        {
            ct.ThrowIfCancellationRequested();
            byte[] encoded = PhotoPointCloudSlicer.ReadEncodedImageFile(source.Path, ct);
            (int width, int height) = PhotoPointCloudSlicer.ReadEncodedImageSize(encoded, ct);
            double realWidth = source.Settings.ImageWidthMm;
            // The height follows the pixel aspect ratio; for example, a 100 mm width and an
            // 800x600 image give 75 mm.
            double realHeight = realWidth * height / width;
            List<ReliefLayer> photoLayers = ReliefMarkRunner.BuildPhotoLayers(
                encoded, source.Settings, ct);
            foreach (LaserTrack track in photoLayers.SelectMany(layer => layer.Tracks))
            {
                track.PenIndex = source.Pen;
                for (int i = 0; i < track.Points.Count; i++)
                {
                    // Cancellation is polled once every 1024 points, when the low ten bits of i
                    // are zero.
                    if ((i & 1023) == 0) ct.ThrowIfCancellationRequested();
                    Pnt p = track.Points[i];
                    // Each point is shifted by half the photo size and its Y is scaled to the
                    // displayed height. Z is flattened to 0 and the point is then moved by the
                    // body's placement.
                    track.Points[i] = new Pnt(
                            p.X + realWidth / 2,
                            (p.Y + realHeight / 2) * source.DisplayHeight / realHeight, 0)
                        .Transformed(source.Placement);
                }
                tracks.Add((track, true));
            }
        }
        foreach ((ReliefPointCloudSnapshot cloud, int pen) in _clouds)
            tracks.Add((new LaserTrack
            {
                Points = cloud.ExtractWorldPoints(ct),
                IsPointCloud = true,
                PenIndex = pen
            }, false));
        foreach ((ReliefGeometrySnapshot solid, int pen) in _solids)
        {
            IReadOnlyList<(Pnt A, Pnt B, Pnt C)> triangles = solid.ExtractTriangles();
            // Solids with no triangles add nothing to the bounds or the slicing list.
            if (triangles.Count == 0) continue;
            double top = double.NegativeInfinity;
            foreach ((Pnt A, Pnt B, Pnt C) in triangles)
            {
                Expand(A); Expand(B); Expand(C);
                // The highest vertex Z becomes the solid's top; slice depths are later measured
                // down from it.
                top = Math.Max(top, Math.Max(A.Z, Math.Max(B.Z, C.Z)));
            }
            solids.Add((triangles, top, pen));
        }
        foreach ((LaserTrack track, _) in tracks)
            if (track.Points != null) foreach (Pnt p in track.Points) Expand(p);
        // With no points at all, the infinities are left in place, so the bounds stay empty and
        // zTop is 0.
        Pnt[] bounds = double.IsPositiveInfinity(minX)
            ? Array.Empty<Pnt>()
            : new[] { new Pnt(minX, minY, minZ), new Pnt(maxX, maxY, maxZ) };
        double zTop = bounds.Length == 0 ? 0 : bounds[1].Z;
        // Flat artwork, with a Z spread of at most 1e-9, puts every point in layer 0.
        bool planar = bounds.Length == 0 || Math.Abs(zTop - bounds[0].Z) <= 1e-9;
        List<ReliefLayer> fixedLayers = ConvertTracks(tracks, request, zTop, planar, ct);
        // Called by the plan each time it replays. The solids are sliced again on every call, and
        // each pass overwrites the Z values of the tracks it gets back.
        IEnumerable<ReliefLayer> ReplayOrder(bool bottomUp, CancellationToken token)
        {
            List<IEnumerable<ReliefLayer>> planeSequences = new()
            {
                bottomUp ? fixedLayers.AsEnumerable().Reverse() : fixedLayers
            };
            foreach ((var faces, double top, int pen) in solids)
            {
                var options = ReliefRequestMapper.ToSliceOptions(request);
                // The full slice range is requested and the Z limits are cleared. The request's
                // own layer and Z window is applied afterwards in ConvertTracks.
                options.LayerStart = 0;
                options.LayerEnd = int.MaxValue;
                options.ZStartMm = options.ZEndMm = double.NaN;
                options.HonorWorldXY = true;
                options.BottomUp = bottomUp;
                planeSequences.Add(ReliefMarkController.GetMachiningLayers(
                    faces, options, null, token).Select(layer =>
                    {
                        foreach (LaserTrack track in layer.Tracks)
                        {
                            if (track.PenIndex < 0 && track.FillPenIndex < 0)
                                track.PenIndex = pen;
                            for (int i = 0; i < track.Points.Count; i++)
                            {
                                token.ThrowIfCancellationRequested();
                                Pnt p = track.Points[i];
                                // Slice Z is made absolute as the solid top plus layer.ZMm.
                                // ConvertTracks can then place it on the same layer grid as the
                                // fixed tracks, measured from zTop.
                                track.Points[i] = new Pnt(p.X, p.Y, top + layer.ZMm);
                            }
                        }
                        List<ReliefLayer> converted = ConvertTracks(
                            layer.Tracks.Select(track => (track, false)), request,
                            zTop, planar, token);
                        // Within one slice, deeper layers are replayed first when going bottom up.
                        if (bottomUp) converted.Reverse();
                        return converted;
                    }).SelectMany(layers => layers));
            }
            // The fixed sequence comes first, followed by one sequence per solid; Merge
            // interleaves them in the chosen direction.
            return CrystalArtworkPlan.Merge(planeSequences, bottomUp, token);
        }
        return new CrystalArtworkPlan(bounds, zTop, request, ReplayOrder);
    }

    /// <summary>
    /// Returns the layers sorted by index, with every point's Z set to 0; ReliefLayer.ZMm carries
    /// the depth instead. The 2,000,000-point budget is counted across all tracks in one call.
    /// </summary>
    private static List<ReliefLayer> ConvertTracks(
        IEnumerable<(LaserTrack Track, bool Dot)> tracks, ReliefMarkRequest request,
        double zTop, bool planar, CancellationToken ct)
    {
        SortedDictionary<int, ReliefLayer> layers = new();
        const long MaxPoints = 2_000_000;
        long total = 0;
        foreach ((LaserTrack source, bool dotTrack) in tracks)
        {
            ct.ThrowIfCancellationRequested();
            if (source.Points is not { Count: > 0 } rawPoints) continue;
            double firstZ = source.Points[0].Z;
            // A track becomes dots if it is a dot track, or continuous scanning is off, or it is a
            // cloud or in dot mode, or its Z varies. Otherwise it stays a continuous planar
            // polyline.
            bool spatial = dotTrack || !request.DotScanContinuous ||
                source.IsPointCloud || source.IsDotMode ||
                source.Points.Any(point => Math.Abs(point.Z - firstZ) > 1e-9);
            // Only spatial lines are resampled at dot pitch; clouds and dot-mode tracks already
            // are dots.
            List<Pnt> sampled = spatial && !source.IsPointCloud && !source.IsDotMode
                ? Sample(source, request.DotPitchMm, ct) : source.Points;
            // Batches are never closed, so a closed continuous track repeats its first point at
            // the end unless the two already coincide.
            if (!spatial && source.IsClosed && sampled[^1].Distance(sampled[0]) > 1e-9)
                sampled = [.. sampled, sampled[0]];
            // Gray power survives only if the original points are kept. A resampled or extended
            // list no longer lines up with PointGrayscales.
            bool grayPower = source.AdjustPowerByGray && ReferenceEquals(sampled, source.Points);
            if (grayPower && source.PointGrayscales?.Count != sampled.Count)
                throw new InvalidOperationException("Photo grayscale values do not match its points.");
            // Resampled dots are de-duplicated per layer on a grid of dot pitch. Dot tracks such
            // as photos keep every dot.
            HashSet<(int Layer, long X, long Y)>? seenDots = spatial && !dotTrack ? new() : null;
            LaserTrack? batch = null;
            int batchLayer = -1;
            for (int index = 0; index < sampled.Count; index++)
            {
                ct.ThrowIfCancellationRequested();
                Pnt p = sampled[index];
                double rawLayer = planar ? 0 : (zTop - p.Z) / request.LayerHeightMm;
                if (rawLayer > int.MaxValue - 1)
                    throw new ArgumentException("Artwork depth exceeds the layer range.");
                // Example: zTop 5, Z 3.5 and a 0.5 mm layer height give rawLayer 3, so layer 3 at
                // relative Z -1.5. A value of 2.5 rounds away from zero to 3, and negative values
                // clamp to 0.
                int layer = Math.Max(0, (int)Math.Round(rawLayer, MidpointRounding.AwayFromZero));
                double relativeZ = planar ? 0 : -layer * request.LayerHeightMm;
                double absoluteZ = zTop + relativeZ;
                // A point outside the layer or Z window ends the current batch, so a later point
                // in range starts a new track instead of bridging the gap.
                if (layer < request.LayerStart || layer > request.LayerEnd ||
                    !double.IsNaN(request.ZStartMm) &&
                        absoluteZ > request.ZStartMm + 1e-9 ||
                    !double.IsNaN(request.ZEndMm) &&
                        absoluteZ < request.ZEndMm - 1e-9) { batch = null; continue; }
                if (seenDots != null && !seenDots.Add((
                        layer,
                        (long)Math.Round(p.X / request.DotPitchMm),
                        (long)Math.Round(p.Y / request.DotPitchMm)))) continue;
                if (!layers.TryGetValue(layer, out ReliefLayer? reliefLayer))
                    layers.Add(layer, reliefLayer = new ReliefLayer { Index = layer, ZMm = relativeZ });
                // A new batch starts after a gap or a change of layer. It copies the source
                // parameters, but its points, grays and indices start fresh.
                if (batch == null || layer != batchLayer)
                {
                    batch = source.CloneParameters();
                    batch.PointGrayscales = grayPower ? new List<byte>() : null;
                    batch.AdjustPowerByGray = grayPower;
                    batch.IsClosed = false;
                    batch.IsPointCloud = batch.IsDotMode = spatial;
                    batch.DotDurationMs = dotTrack ? source.DotDurationMs : request.DotDurationMs;
                    batch.StitchTolerance = 0;
                    reliefLayer.Tracks.Add(batch);
                    batchLayer = layer;
                }
                if (!spatial)
                {
                    // Anchor and corner markers are re-indexed to the point's position inside the
                    // batch.
                    if (source.AnchorIndices?.Contains(index) == true)
                        (batch.AnchorIndices ??= new HashSet<int>()).Add(batch.Points.Count);
                    if (source.CornerIndices?.Contains(index) == true)
                        (batch.CornerIndices ??= new HashSet<int>()).Add(batch.Points.Count);
                }
                batch.Points.Add(new Pnt(p.X, p.Y, 0));
                batch.PointGrayscales?.Add(source.PointGrayscales![index]);
                if (++total > MaxPoints)
                    throw new InvalidOperationException("Crystal artwork exceeds the point memory budget.");
            }
        }
        return layers.Values.ToList();
    }

    /// <summary>
    /// Walks the polyline, closing it when IsClosed is set, and emits a point every pitch along its
    /// length, starting with the first vertex. Example: pitch 1 and segments of 2.5 and 1 give
    /// points at 0, 1 and 2, then 0.5 into the second segment, then the last vertex if the track is
    /// open.
    /// </summary>
    private static List<Pnt> Sample(LaserTrack track, double pitch, CancellationToken ct)
    {
        List<Pnt> points = new() { track.Points[0] };
        double next = pitch;
        const int MaxPoints = 2_000_000;
        int segments = track.Points.Count - 1 + (track.IsClosed ? 1 : 0);
        for (int index = 0; index < segments; index++)
        {
            Pnt a = track.Points[index], b = track.Points[(index + 1) % track.Points.Count];
            double length = a.Distance(b);
            if (length <= 1e-12) continue;
            // The 1e-9 margin keeps a sample from landing on a segment's end, which is the next
            // segment's start.
            while (next < length - 1e-9)
            {
                ct.ThrowIfCancellationRequested();
                double f = next / length;
                points.Add(new Pnt(
                    a.X + f * (b.X - a.X), a.Y + f * (b.Y - a.Y), a.Z + f * (b.Z - a.Z)));
                if (points.Count > MaxPoints)
                    throw new InvalidOperationException("Crystal artwork exceeds the point memory budget.");
                next += pitch;
            }
            // The distance left over carries into the next segment. Clamping at 0 puts a sample
            // exactly at its start when the previous one ended within 1e-9 of the end.
            next = Math.Max(0, next - length);
        }
        if (!track.IsClosed) points.Add(track.Points[^1]);
        return points;
    }

    /// <summary>
    /// DisplayHeight is the body's physical image height; Placement is the body's world
    /// transformation.
    /// </summary>
    private sealed record PhotoSource(
        string Path, PhotoEngravingRequest Settings, Trsf Placement,
        double DisplayHeight, int Pen);

    /// <summary>
    /// Only the solid snapshots are released; the other lists are left as they are.
    /// </summary>
    public void Dispose()
    {
        foreach ((ReliefGeometrySnapshot solid, _) in _solids) solid.Dispose();
        _solids.Clear();
    }
}
