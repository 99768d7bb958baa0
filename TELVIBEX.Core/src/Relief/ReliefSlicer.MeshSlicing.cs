/*
 * Turns a triangle mesh into relief-engraving laser layers, predicts how many dots dot mode would
 * produce, reads triangles from an OCCT shape, and projects mesh footprints through Clipper
 * unions. SliceMesh first takes the model's bounds, then moves the mesh so its centre sits at the
 * origin and scales it by the fit factor. It builds a frame, then walks the physical layer
 * indices, skipping the ones the options filter out, and yields one ReliefLayer per plane that
 * still has geometry. Layer points stay centred on the model unless HonorWorldXY adds the centre
 * back. The footprint helpers move between millimetres and Clipper integer coordinates by
 * FootprintCoordinateScale.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Clipper2Lib;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Occt;
using TELVIBEX.Occt.Helper;

namespace TELVIBEX.Core.Relief
{
    public static partial class ReliefSlicer
    {
        /// <summary>
        /// Estimates the dot count without slicing. Surface mode uses area × fit² / pitch², and
        /// volume mode uses volume × fit³ / (pitch² × layer height). Either result is then scaled
        /// by the Z-window and layer-range fraction. For example, a closed 10 mm cube with fit 1,
        /// pitch 0.1 and layer height 0.1 gives 1000 / 0.001 = 1,000,000 dots in volume mode and
        /// 600 / 0.01 = 60,000 dots in surface mode, before the fraction is applied.
        /// </summary>
        public static long EstimateDotCount(IReadOnlyList<(Pnt, Pnt, Pnt)> tris, ReliefSliceOptions o)
        {
            if (tris == null || tris.Count == 0)
                return 0L;
            if (o == null)
                o = new ReliefSliceOptions();
            // Only dot fill emits dots, so every other mode estimates zero.
            if (!o.DotFill)
                return 0L;
            // Applies the same RepairSeamWidthSquared floor to the pitch that SliceMesh uses, so
            // the density matches the slicer's spacing.
            double dotPitch = Math.Max(RepairSeamWidthSquared, o.DotPitchMm);
            // The ±1e30 sentinels are replaced by the first vertex that is checked.
            double xmin = 1E+30;
            double xmax = -1E+30;
            double ymin = 1E+30;
            double ymax = -1E+30;
            double zmin = 1E+30;
            double zmax = -1E+30;
            foreach (var tri in tris)
            {
                foreach (var p in new Pnt[3] { tri.Item1, tri.Item2, tri.Item3 })
                {
                    if (p.X < xmin) { xmin = p.X; }
                    if (p.X > xmax) { xmax = p.X; }
                    if (p.Y < ymin) { ymin = p.Y; }
                    if (p.Y > ymax) { ymax = p.Y; }
                    if (p.Z < zmin) { zmin = p.Z; }
                    if (p.Z > zmax) { zmax = p.Z; }
                }
            }
            // Uses the same fit formula as SliceMesh: FieldMm × FitFraction divided by the larger
            // XY extent. For example, field 100, fraction 0.8 and a 40 mm extent give fit 2. The
            // 1e-9 floor keeps a zero extent from dividing by zero.
            double fit = 1.0;
            if (o.FitFraction > 0.0)
                fit = o.FieldMm * o.FitFraction / Math.Max(1E-09, Math.Max(xmax - xmin, ymax - ymin));
            // As in SliceMesh, the stock top replaces the model top, while the stock bottom can
            // only lower the bottom, never raise it.
            double ztop = (o.Relief && !double.IsNaN(o.StockTopZMm)) ? o.StockTopZMm : zmax;
            double zbot = (o.Relief && !double.IsNaN(o.StockBottomZMm)) ? Math.Min(zmin, o.StockBottomZMm) : zmin;
            double frac = ZWindowFraction(o, ztop, zbot);
            // The layer-range fraction applies only when LayerStart or LayerEnd narrows the
            // default full range.
            if (o.LayerStart > 0 || o.LayerEnd != int.MaxValue)
            {
                int ls = EstimateLayerCount(tris, o, true);
                if (ls > 0)
                {
                    // Example: 100 layers, LayerStart 20 and LayerEnd 49 give le = 49 and lfrac =
                    // 30 / 100 = 0.3. If LayerEnd is past the last layer it is clamped to 99, and
                    // a start after the end gives 0.
                    int le = (o.LayerEnd == int.MaxValue) ? (ls - 1) : Math.Min(ls - 1, o.LayerEnd);
                    double lfrac = Math.Max(0.0, Math.Min(1.0, (double)Math.Max(0, le - Math.Max(0, o.LayerStart) + 1) / (double)ls));
                    frac *= lfrac;
                }
            }
            double total;
            if (o.DotSurfaceOnly)
            {
                // rd is the number of dots per square millimetre at this pitch.
                double rd = 1.0 / (dotPitch * dotPitch);
                double s2 = fit * fit;
                double a3 = 0.0;
                foreach (var tri in tris)
                {
                    double e1x = tri.Item2.X - tri.Item1.X;
                    double e1y = tri.Item2.Y - tri.Item1.Y;
                    double e1z = tri.Item2.Z - tri.Item1.Z;
                    double e2x = tri.Item3.X - tri.Item1.X;
                    double e2y = tri.Item3.Y - tri.Item1.Y;
                    double e2z = tri.Item3.Z - tri.Item1.Z;
                    // The cross product of two edges has a length of twice the triangle's area,
                    // which is why the next line multiplies by 0.5.
                    double cx = e1y * e2z - e1z * e2y;
                    double cy = e1z * e2x - e1x * e2z;
                    double cz = e1x * e2y - e1y * e2x;
                    a3 += 0.5 * Math.Sqrt(cx * cx + cy * cy + cz * cz);
                }
                // Area grows with the square of the fit scale.
                total = a3 * s2 * rd;
            }
            else
            {
                double vol = 0.0;
                foreach (var tri in tris)
                {
                    // Adds the scalar triple product p1·(p2×p3), which is six times the signed
                    // volume of the tetrahedron from the origin. Summed over a closed,
                    // consistently wound mesh, the total divided by six is the enclosed volume.
                    vol += tri.Item1.X * (tri.Item2.Y * tri.Item3.Z - tri.Item2.Z * tri.Item3.Y)
                         + tri.Item1.Y * (tri.Item2.Z * tri.Item3.X - tri.Item2.X * tri.Item3.Z)
                         + tri.Item1.Z * (tri.Item2.X * tri.Item3.Y - tri.Item2.Y * tri.Item3.X);
                }
                // Taking the absolute value makes the result independent of the winding direction.
                vol = Math.Abs(vol) / 6.0;
                double fit3 = fit * fit * fit;
                double lh = Math.Max(RepairSeamWidthSquared, o.LayerHeightMm);
                total = vol * fit3 / (dotPitch * dotPitch * lh);
            }
            // Rounds to the nearest whole dot and never returns less than zero.
            return Math.Max(0L, (long)Math.Round(total * frac));
        }

        public static IEnumerable<ReliefLayer> SliceLazy(IReadOnlyList<(Pnt, Pnt, Pnt)> tris, ReliefSliceOptions o)
        {
            // Same as the overload below, with no cancellation.
            return SliceLazy(tris, o, CancellationToken.None);
        }

        public static IEnumerable<ReliefLayer> SliceLazy(IReadOnlyList<(Pnt, Pnt, Pnt)> tris, ReliefSliceOptions o, CancellationToken cancellationToken)
        {
            // Everything except non-dot relief with a custom frame and no deferred cleaning goes
            // to SliceMesh. For a custom frame, CustomPaths, when it is set, supplies the layers;
            // otherwise SliceCustomOnce is used.
            if (o == null || o.DeferCleaningToMergedPlane || !o.Relief || o.DotFill || o.FrameShape != ReliefFrameShape.Custom)
                return SliceMesh(tris, o, cancellationToken);
            if (o.CustomPaths == null)
                return SliceCustomOnce(tris, o, cancellationToken);
            return o.CustomPaths.Read(tris, o, cancellationToken);
        }

        /// <summary>
        /// This is an iterator, so nothing runs until the caller enumerates it, including the
        /// cancellation check. When captureModel is given, it receives each layer's raw section and
        /// no layers are yielded. When captureSection is given, it receives each removal boundary
        /// instead. captureFrame is called once with the frame and the model footprint.
        /// </summary>
        private static IEnumerable<ReliefLayer> SliceMesh(IReadOnlyList<(Pnt, Pnt, Pnt)> tris,
            ReliefSliceOptions o, CancellationToken cancellationToken,
            Action<int, double, double, List<Seg>> captureSection = null,
            Action<int, double, List<Seg>> captureModel = null,
            Action<List<Seg>, List<Seg>, double, double> captureFrame = null)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (tris == null || tris.Count == 0)
                yield break;
            if (o == null) o = new ReliefSliceOptions();

            double xmin = 1E+30, ymin = 1E+30, zmin = 1E+30;
            double xmax = -1E+30, ymax = -1E+30, zmax = -1E+30;
            // The local function updates the six bound variables in place, so each call widens the
            // shared bounds.
            void MinMax(Pnt p)
            {
                if (p.X < xmin) xmin = p.X;
                if (p.X > xmax) xmax = p.X;
                if (p.Y < ymin) ymin = p.Y;
                if (p.Y > ymax) ymax = p.Y;
                if (p.Z < zmin) zmin = p.Z;
                if (p.Z > zmax) zmax = p.Z;
            }
            HashSet<int> topOverlaySources = null;
            List<(Pnt, Pnt, Pnt)> topOverlayTriangles = null;
            // In relief non-dot mode, and when the model is being captured, the triangles listed
            // in the overlay source set are replaced by overlay triangles. The source triangles
            // are left out of the bounds, and the overlay triangles are not counted in them
            // either.
            if ((o.Relief && !o.DotFill) || captureModel != null)
            {
                var topOverlay = PrepareSectionFaces(tris, cancellationToken);
                topOverlaySources = topOverlay.Item1;
                topOverlayTriangles = topOverlay.Item2;
            }
            for (int i = 0; i < tris.Count; i++)
            {
                // Checks for cancellation every 4096 triangles, when the low 12 bits of i are
                // zero.
                if ((i & 0x0FFF) == 0) cancellationToken.ThrowIfCancellationRequested();
                if (topOverlaySources?.Contains(i) == true)
                    continue;
                var tri = tris[i];
                MinMax(tri.Item1);
                MinMax(tri.Item2);
                MinMax(tri.Item3);
            }

            // From here on, all geometry is shifted so the bounds centre (cx, cy, cz) sits at the
            // origin, then multiplied by fit.
            double fit = 1.0;
            double cx = (xmin + xmax) * 0.5;
            double cy = (ymin + ymax) * 0.5;
            double cz = (zmin + zmax) * 0.5;
            if (o.FitFraction > 0.0)
            {
                double dx = xmax - xmin;
                double dy = ymax - ymin;
                fit = o.FieldMm * o.FitFraction / Math.Max(1e-9, Math.Max(dx, dy));
            }

            List<(Pnt, Pnt, Pnt)> scaled = new List<(Pnt, Pnt, Pnt)>(
                tris.Count - (topOverlaySources?.Count ?? 0) + (topOverlayTriangles?.Count ?? 0));
            for (int i = 0; i < tris.Count; i++)
            {
                if ((i & 0x0FFF) == 0) cancellationToken.ThrowIfCancellationRequested();
                if (topOverlaySources?.Contains(i) == true)
                    continue;
                var t = tris[i];
                scaled.Add((Tr(t.Item1, cx, cy, cz, fit), Tr(t.Item2, cx, cy, cz, fit), Tr(t.Item3, cx, cy, cz, fit)));
            }
            // Overlay triangles go through the same centre-and-scale transform, so they line up
            // with the rest of the mesh.
            if (topOverlayTriangles != null)
            {
                foreach (var t in topOverlayTriangles)
                    scaled.Add((Tr(t.Item1, cx, cy, cz, fit), Tr(t.Item2, cx, cy, cz, fit), Tr(t.Item3, cx, cy, cz, fit)));
            }
            double zTop = (zmax - cz) * fit;
            double zBot = (zmin - cz) * fit;
            // zTopModel and zBotModel keep the model's own extent for the section index and the
            // floor fallback, while zTop and zBot may be widened to the stock.
            double zTopModel = zTop;
            double zBotModel = zBot;
            if (o.Relief && !double.IsNaN(o.StockTopZMm)) zTop = (o.StockTopZMm - cz) * fit;
            if (o.Relief && !double.IsNaN(o.StockBottomZMm)) zBot = Math.Min(zBot, (o.StockBottomZMm - cz) * fit);
            double h = zTop - zBot;
            // A flat or inverted span gives no layers at all.
            if (h <= 1e-9)
                yield break;
            // Capturing the model uses the raw layer height, without the floor that normal slicing
            // applies.
            double layerH = captureModel != null ? o.LayerHeightMm
                : Math.Max(RepairSeamWidthSquared, o.LayerHeightMm);
            // HorizontalPlaneLayout decides the layer count and may adjust the layer height to fit
            // the span.
            var layout = HorizontalPlaneLayout(h, layerH, o.MaxLayers, o.DotFill);
            int want = layout.Item1;
            layerH = layout.Item2;
            // The index covers only the model's Z range. Planes in stock outside that range get
            // empty sections.
            var sections = new SectionTriangleIndex(scaled, zBotModel, zTopModel, want, cancellationToken);

            // Whole-area cleaning needs automatic sizing. Deferred relief needs a fixed positive
            // radius and a custom frame.
            bool wholeAreaCleaning = o.CleaningEveryNLayers > 0 && o.CleaningAutoSize && o.CleaningWholeArea;
            bool deferredRelief = o.DeferCleaningToMergedPlane && o.CleaningEveryNLayers > 0
                                  && !o.CleaningAutoSize && o.CleaningRadiusMm > 0.0
                                  && o.FrameShape == ReliefFrameShape.Custom;

            List<Seg> frame = null;
            List<Seg> modelFootprint = null;
            if (o.Relief || wholeAreaCleaning || deferredRelief || captureFrame != null)
            {
                // The frame comes from the custom stock contours, from the model outline, or from
                // a rectangle built by BuildFrame with the margin added. All three are in centred,
                // fitted coordinates.
                if (o.FrameShape == ReliefFrameShape.Custom)
                {
                    frame = CustomFrame(o.CustomStockContours, cx, cy, fit);
                }
                else if (o.FrameShape == ReliefFrameShape.ModelOutline)
                {
                    modelFootprint = ProjectModelFootprint(scaled, o.Progress, want);
                    frame = modelFootprint;
                    // Stretches the outline per axis to the requested half-size. For example,
                    // FrameRectHalfXMm 30 and a world X extent of 20 give sx = 60 / 20 = 3.
                    double sx = o.FrameRectHalfXMm > 0.0 && xmax > xmin ? 2.0 * o.FrameRectHalfXMm / (xmax - xmin) : 1.0;
                    double sy = o.FrameRectHalfYMm > 0.0 && ymax > ymin ? 2.0 * o.FrameRectHalfYMm / (ymax - ymin) : 1.0;
                    if (sx != 1.0 || sy != 1.0)
                    {
                        // Works on a copy, so modelFootprint stays unstretched for captureFrame.
                        frame = new List<Seg>(modelFootprint);
                        for (int j = 0; j < frame.Count; j++)
                        {
                            var s = frame[j];
                            frame[j] = new Seg(s.Ax * sx, s.Ay * sy, s.Bx * sx, s.By * sy);
                        }
                    }
                }
                else
                {
                    // The frame centre is moved into the same centred, scaled space. A NaN centre
                    // means the origin.
                    double fcx = double.IsNaN(o.FrameCenterXMm) ? 0.0 : (o.FrameCenterXMm - cx) * fit;
                    double fcy = double.IsNaN(o.FrameCenterYMm) ? 0.0 : (o.FrameCenterYMm - cy) * fit;
                    frame = BuildFrame(o, fit,
                        (xmin - cx) * fit - o.FrameMarginMm, (xmax - cx) * fit + o.FrameMarginMm,
                        (ymin - cy) * fit - o.FrameMarginMm, (ymax - cy) * fit + o.FrameMarginMm, fcx, fcy);
                }
            }
            // captureFrame always receives a footprint and projects one here if the model-outline
            // branch did not.
            captureFrame?.Invoke(frame, modelFootprint ?? ProjectModelFootprint(scaled, o.Progress, want), cx, cy);

            // The frame is cut as relief only in relief mode, but it can still bound cleaning in
            // the whole-area and deferred cases.
            var frameSegs = o.Relief ? frame : null;
            var wholeAreaCleaningSegs = (wholeAreaCleaning || deferredRelief) ? frame : null;
            int step = 0;
            int reliefLayersSinceCleaning = 0;
            List<Seg> footSegs = null;

            // Surface-only dot mode places all dots up front in per-layer buckets, indexed by
            // layer.
            var surfBuckets = (o.DotFill && o.DotSurfaceOnly)
                ? BuildSurfaceDotBuckets(scaled, zTop, layerH, want, Math.Max(RepairSeamWidthSquared, o.DotPitchMm), (uint)o.DotSeed, cancellationToken)
                : null;

            foreach (int i in EnumeratePhysicalIndices(want, o))
            {
                // Each plane sits at zTop plus the offset HorizontalPlaneOffset gives for index i.
                double z = zTop + HorizontalPlaneOffset(h, layerH, i, o.DotFill);
                cancellationToken.ThrowIfCancellationRequested();
                // Progress advances for every index visited, including those filtered out below,
                // and is capped at want.
                o.Progress?.Invoke(Math.Min(++step, want), want);
                if (UsesLegacyLayerWindow(o) && (i < o.LayerStart || i > o.LayerEnd))
                    continue;
                if (captureSection == null && o.LayerStrideN > 1 && (i % o.LayerStrideN) != 0)
                    continue;
                // worldZ undoes the transform, z / fit + cz. ZStartMm acts as the upper world-Z
                // bound and ZEndMm as the lower.
                double worldZ = z / fit + cz;
                if (!double.IsNaN(o.ZStartMm) && worldZ > o.ZStartMm) continue;
                if (!double.IsNaN(o.ZEndMm) && worldZ < o.ZEndMm) continue;
                ReliefLayerDecision decision = default;
                // The capture modes take every layer. Normal slicing skips a layer when
                // TryLayerDecision rejects it.
                if (captureSection == null && captureModel == null && !TryLayerDecision(o, i, out decision))
                    continue;

                var segs = sections.SliceAt(z);
                bool surfaceBucket = surfBuckets != null && i >= 0 && i < surfBuckets.Length
                                     && surfBuckets[i] != null && surfBuckets[i].Count > 0;
                // Skips planes with nothing to cut: no section, no bucket, and no frame to cut (or
                // dot mode, where a frame alone doesn't count).
                if (captureModel == null && segs.Count == 0 && (frameSegs == null || o.DotFill) && !surfaceBucket) continue;
                if (segs.Count == 0 && frameSegs != null && z < zBotModel - 1e-9)
                {
                    // A frame/stock plane below the model has no model cross-section. Use a tiny model
                    // section above the model floor instead.
                    if (footSegs == null)
                        footSegs = sections.SliceAt(Math.Min(zBotModel + Math.Max(1e-6, layerH * 0.5), (zBotModel + zTopModel) * 0.5));
                    if (footSegs.Count > 0) segs = footSegs;
                }
                if (captureModel != null)
                {
                    captureModel(i, z - zTop, segs);
                    continue;
                }

                // The working set is the model section plus the frame segments, when there are
                // any.
                var work = new List<Seg>(segs);
                if (frameSegs != null) work.AddRange(frameSegs);

                // Outside dot mode, a frame gives a removal boundary combining frame and section.
                // Null means one could not be built, and empty means this layer has nothing to
                // remove.
                List<Seg> removalBoundary = frameSegs != null && !o.DotFill
                    ? ReliefRemovalBoundary(frameSegs, segs, allowOpenSourceSynthesis: false)
                    : null;
                // Deferred custom-frame relief needs a closed boundary, so a failure here aborts
                // the whole slice.
                if (o.DeferCleaningToMergedPlane && frameSegs != null
                    && o.FrameShape == ReliefFrameShape.Custom && removalBoundary == null)
                {
                    throw new InvalidOperationException(TELVIBEX.Resources.Localization.Tr.T("Relief_CustomOpenSlice"));
                }

                if (captureSection != null)
                {
                    if (removalBoundary == null)
                        throw new InvalidOperationException(TELVIBEX.Resources.Localization.Tr.T("Relief_CustomOpenSlice"));
                    // An empty boundary is simply not captured.
                    if (removalBoundary.Count > 0)
                        captureSection(i, z - zTop, worldZ, removalBoundary);
                    continue;
                }
                if (removalBoundary != null)
                {
                    // A non-null boundary replaces the working set, and an empty one drops the
                    // layer.
                    if (removalBoundary.Count == 0) continue;
                    work = removalBoundary;
                }

                // ZMm is measured from the top plane, and WorldZMm is the untransformed height.
                var layer = new ReliefLayer { Index = i, ZMm = z - zTop, WorldZMm = worldZ };
                double angleDeg = decision.AngleDeg;
                // Dot mode has three paths: continuous surface loops, continuous scanline fill, or
                // separate sampled dots.
                if (o.DotFill)
                {
                    double dotPitch = Math.Max(RepairSeamWidthSquared, o.DotPitchMm);
                    if (o.DotScanContinuous && o.DotSurfaceOnly && segs.Count > 0)
                    {
                        double autoGap = Math.Max(0.001, o.AutoConnectMm);
                        // Joins the section segments into polylines across gaps up to
                        // AutoConnectMm (at least 0.001), then adds points along them at the dot
                        // pitch.
                        foreach (var poly in StitchLoops(segs, autoGap))
                            layer.Tracks.Add(TrackPoly(DensifyPolyline(poly, dotPitch), o.MarkSpeed));
                    }
                    else if (o.DotScanContinuous && !o.DotSurfaceOnly && work.Count > 0)
                    {
                        var fill = ScanlineFill(work, dotPitch, angleDeg, dotFillDebugLog: false);
                        // Each scan segment is shortened by half the spot size, so the spot stays
                        // inside the boundary.
                        var shrunk = ShrinkSegs(fill, o.SpotSizeMm * 0.5);
                        foreach (var s in shrunk)
                            layer.Tracks.Add(Track(s.Ax, s.Ay, s.Bx, s.By, o.MarkSpeed, HatchStyle.None));
                    }
                    else
                    {
                        var pts = new List<Pnt>();
                        if (surfBuckets != null)
                        {
                            if (i >= 0 && i < surfBuckets.Length && surfBuckets[i] != null)
                                foreach (var (sx1, sy1) in surfBuckets[i])
                                    pts.Add(new Pnt(sx1, sy1, 0));
                        }
                        else
                        {
                            var fill = ScanlineFill(work, dotPitch, angleDeg, dotFillDebugLog: false);
                            var shrunk = ShrinkSegs(fill, o.SpotSizeMm * 0.5);
                            foreach (var s in shrunk) SampleDots(s, dotPitch, pts, cancellationToken);
                        }
                        // Adding i × 7919 to the seed gives each layer its own dot order while
                        // keeping the result reproducible.
                        pts = OrderDots(pts, o.DotOrderMode, (uint)(o.DotSeed + i * 7919), dotPitch * 5.0, cancellationToken);
                        if (pts.Count > 0)
                            layer.Tracks.Add(new LaserTrack
                            {
                                IsClosed = false, MarkSpeed = o.MarkSpeed, Points = pts,
                                IsPointCloud = true, IsDotMode = true, DotDurationMs = o.DotDurationMs,
                            });
                    }
                }
                else
                {
                    // Without a removal boundary, the section serves as the outline and the frame
                    // serves as the fill fallback.
                    var programGeometry = AddProgramGeometry(layer, work, removalBoundary ?? segs,
                        o, decision, false, cancellationToken, isFloor: false,
                        fillBoundaryFallback: removalBoundary == null ? frameSegs : null);
                    if (o.DeferCleaningToMergedPlane)
                        DeferPlaneCleaning(layer, work, wholeAreaCleaningSegs, programGeometry, fit,
                            o.HonorWorldXY ? cx : 0.0, o.HonorWorldXY ? cy : 0.0);
                    else
                    {
                        // Counts only relief layers that reach this point. For example, with N =
                        // 3, cleaning is added on the 3rd, 6th and so on, and N = 1 cleans every
                        // layer.
                        if (o.CleaningEveryNLayers > 0 && reliefLayersSinceCleaning + 1 >= o.CleaningEveryNLayers)
                        {
                            AddCleaning(layer, work, wholeAreaCleaningSegs, programGeometry, fit);
                            reliefLayersSinceCleaning = 0;
                        }
                        else
                            reliefLayersSinceCleaning++;
                    }
                }
                // Moves the points back to world XY. Z is left unchanged.
                if (o.HonorWorldXY)
                    foreach (var track in layer.Tracks)
                    {
                        var pts = track?.Points;
                        if (pts == null) continue;
                        for (int idx = 0; idx < pts.Count; idx++) pts[idx] = new Pnt(pts[idx].X + cx, pts[idx].Y + cy, pts[idx].Z);
                    }
                // Clears the bucket so its memory can be freed once the layer has been emitted.
                if (surfBuckets != null && i < surfBuckets.Length) surfBuckets[i] = null;
                cancellationToken.ThrowIfCancellationRequested();
                // Stamps the tracks with the source slot and this layer's process slot before
                // yielding.
                StampLayerTracks(layer, o.SourceSlot, decision.ProcessSlot);
                yield return layer;
            }
        }

        public static List<ReliefLayer> SliceShape(TopoDS_Shape shape, ReliefSliceOptions o)
        {
            // Triangulates the shape and slices it eagerly through Slice.
            return Slice(ExtractTriangles(shape), o);
        }

        /// <summary>
        /// Reads index triples and drops a trailing partial triple. The uint casts reject negative
        /// indices as well as those past the end, and a triangle with any bad index is skipped.
        /// </summary>
        public static List<(Pnt, Pnt, Pnt)> ExtractTriangles(TopoDS_Shape shape)
        {
            List<(Pnt, Pnt, Pnt)> result = new List<(Pnt, Pnt, Pnt)>();
            if (shape == null)
                return result;
            TriangulationData data = TriangulationHelper.GetTriangulation(shape);
            if (data == null || data.Vertices == null || data.Indices == null)
                return result;
            Pnt[] vertices = data.Vertices;
            int[] indices = data.Indices;
            for (int i = 0; i + 2 < indices.Length; i += 3)
            {
                int a = indices[i];
                int b = indices[i + 1];
                int c = indices[i + 2];
                if ((uint)a < (uint)vertices.Length && (uint)b < (uint)vertices.Length && (uint)c < (uint)vertices.Length)
                    result.Add((vertices[a], vertices[b], vertices[c]));
            }
            return result;
        }

        /// <summary>
        /// Unions the triangles projected onto XY, then turns each resulting ring into segments.
        /// The progress callback, if any, is given the finished count, layerCount of layerCount.
        /// </summary>
        private static List<Seg> ProjectModelFootprint(IEnumerable<(Pnt, Pnt, Pnt)> triangles, Action<int, int> progress, int layerCount)
        {
            Paths64 accepted = UnionProjectedTriangles(ProjectTriangles(triangles, Trsf.Identity), () => progress?.Invoke(layerCount, layerCount));
            var segs = new List<Seg>();
            foreach (Path64 path in accepted)
            {
                // Starting from the last point adds the closing edge from the last point back to
                // the first.
                Point64 previous = path[path.Count - 1];
                foreach (Point64 point in path)
                {
                    segs.Add(new Seg(previous.X / FootprintCoordinateScale, previous.Y / FootprintCoordinateScale,
                                     point.X / FootprintCoordinateScale, point.Y / FootprintCoordinateScale));
                    previous = point;
                }
            }
            return segs;
        }

        /// <summary>
        /// Projects through worldToPlane and returns the closed rings in millimetres. With
        /// outerOnly, rings with negative signed area, which run opposite to the kept ones, are
        /// dropped.
        /// </summary>
        public static List<CompactPolylinePath> ProjectModelOutline(IEnumerable<(Pnt, Pnt, Pnt)> triangles,
            TELVIBEX.Occt.Trsf worldToPlane, bool outerOnly = false)
        {
            Paths64 accepted = UnionProjectedTriangles(ProjectTriangles(triangles, worldToPlane), null);
            var paths = new List<CompactPolylinePath>();
            foreach (Path64 path in accepted)
            {
                if (outerOnly && Clipper.Area(path) < 0)
                    continue;
                var coordinates = new double[path.Count * 2];
                for (int i = 0; i < path.Count; i++)
                {
                    coordinates[2 * i] = path[i].X / FootprintCoordinateScale;
                    coordinates[2 * i + 1] = path[i].Y / FootprintCoordinateScale;
                }
                paths.Add(new CompactPolylinePath { Coordinates = coordinates, IsClosed = true });
            }
            return paths;
        }

        internal static IEnumerable<double[]> PreviewExteriorRings(IEnumerable<double[]> rings)
        {
            var paths = new Paths64();
            foreach (double[] coordinates in rings)
            {
                // Rejects rings with fewer than three points, an odd coordinate count, or a
                // coordinate that is NaN, infinite or past the limit. The negated comparison also
                // catches NaN.
                if (coordinates == null || coordinates.Length < 6 || (coordinates.Length & 1) != 0
                    || coordinates.Any(coordinate => !(Math.Abs(coordinate) < 2.305843009213694e12)))
                    continue;
                var path = new Path64(coordinates.Length / 2);
                for (int i = 0; i < coordinates.Length; i += 2)
                    path.Add(new Point64(coordinates[i] * FootprintCoordinateScale,
                                         coordinates[i + 1] * FootprintCoordinateScale));
                paths.Add(path);
            }
            // An even-odd union merges the rings, and only rings with positive area are returned.
            foreach (Path64 path in Clipper.Union(paths, FillRule.EvenOdd))
            {
                if (Clipper.Area(path) <= 0)
                    continue;
                var output = new double[path.Count * 2];
                for (int i = 0; i < path.Count; i++)
                {
                    output[2 * i] = path[i].X / FootprintCoordinateScale;
                    output[2 * i + 1] = path[i].Y / FootprintCoordinateScale;
                }
                yield return output;
            }
        }

        /// <summary>
        /// Builds the frame unscaled (fit 1) with the margin added, and flattens it to each edge's
        /// start point as x, y pairs.
        /// </summary>
        internal static double[] BuildStockFrameOutline(ReliefSliceOptions options, double minX, double maxX, double minY, double maxY,
            double centerX, double centerY)
        {
            var margin = options.FrameMarginMm;
            return BuildFrame(options, 1.0, minX - margin, maxX + margin, minY - margin, maxY + margin, centerX, centerY)
                .SelectMany(edge => new[] { edge.Ax, edge.Ay })
                .ToArray();
        }
    }
}
