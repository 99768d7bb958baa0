/*
 * Nested helper classes that carry captured inputs into background jobs for the relief panel and
 * return their results as tuples. The jobs cover scaling a model, rendering a cached photo
 * preview, merging parts into a binary STL and display mesh, building preview layers from point
 * clouds, merged parts, snapshots or bodies, and tracking photo and mesh marking runs. The caller
 * fills the public fields first, then calls Run or the handler methods. Progress callbacks are
 * created lazily with ??= and stored in fields, so each stage reuses one delegate instance.
 * Cancellation goes through a CancellationTokenSource held by an owner object. The preview jobs
 * also write the prepared dot cloud back into the shared ReliefMarkRequest before slicing.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using TELVIBEX.Common;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Relief;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Panels.Relief;

public sealed partial class ReliefMarkPanelViewModel : BaseObject
{
    /// <summary>
    /// Holds the triangles, target size and reference for a uniform scale, so the scale can run off
    /// the UI thread.
    /// </summary>
    private sealed class ScaleModelWork
    {
        public System.Collections.Generic.IReadOnlyList<System.ValueTuple<TELVIBEX.Occt.Pnt, TELVIBEX.Occt.Pnt, TELVIBEX.Occt.Pnt>> triangles;

        public double targetSizeMm;

        public ReliefModelScaleReference reference;

        public ScaleModelWork()
        {
        }
        /// <summary>
        /// Packs the TryScaleUniform result as (succeeded, scaled triangles, scale factor). The out
        /// values are returned even when the call reports failure, so callers must check Item1
        /// before using the list or the factor.
        /// </summary>
        internal System.ValueTuple<bool, System.Collections.Generic.List<System.ValueTuple<TELVIBEX.Occt.Pnt, TELVIBEX.Occt.Pnt, TELVIBEX.Occt.Pnt>>, double> Run() => new System.ValueTuple<bool, System.Collections.Generic.List<System.ValueTuple<TELVIBEX.Occt.Pnt, TELVIBEX.Occt.Pnt, TELVIBEX.Occt.Pnt>>, double>(ReliefMeshTransform.TryScaleUniform(triangles, targetSizeMm, reference, out var scaled, out var scale), scaled, scale);
    }

    /// <summary>
    /// Decodes a photo into engraving layers to count its points and to render the first layer into
    /// a cached PNG. Run returns the renderer's string and the total point count.
    /// </summary>
    private sealed class PhotoPreviewWork
    {
        public System.Threading.CancellationTokenSource cts;

        public string sourcePath;

        public PhotoEngravingRequest request;

        public PhotoPreviewWork()
        {
        }
        internal System.ValueTuple<string, long> Run()
        {
            // Checked before the file read, so a request that is already cancelled does no I/O.
            cts.Token.ThrowIfCancellationRequested();
            byte[] encodedImage =
TELVIBEX.Core.Relief.PhotoPointCloudSlicer.ReadEncodedImageFile(sourcePath, cts.Token);
            System.ValueTuple<int, int> imageSize =
TELVIBEX.Core.Relief.PhotoPointCloudSlicer.ReadEncodedImageSize(encodedImage, cts.Token);
            // Layers are built with a null progress callback, so this job reports no progress
            // while it runs.
            System.Collections.Generic.List<TELVIBEX.Core.Relief.ReliefLayer> layers = ReliefMarkRunner.BuildPhotoLayers(encodedImage, request, cts.Token, (System.Action<int, int>)null);
            // Building layers can take a long time, so cancellation is checked again before any
            // rendering or cache work.
            cts.Token.ThrowIfCancellationRequested();
            long pointSum;
            // A null layer list counts as zero points and ends in the exception below.
            if (layers == null) pointSum =
0L;
            else pointSum =
System.Linq.Enumerable.Sum<TELVIBEX.Core.Relief.ReliefLayer>(layers, ReliefMarkPanelViewModel.CachedSelectors.PhotoLayerPointCountSelector ?? (ReliefMarkPanelViewModel.CachedSelectors.PhotoLayerPointCountSelector = new System.Func<TELVIBEX.Core.Relief.ReliefLayer, long>(ReliefMarkPanelViewModel.CachedSelectors.Instance.PhotoLayerPointCount)));
            long totalPoints =
pointSum;
            // An empty point total is treated as an error, with a localized message, rather than
            // being rendered as a blank preview.
            if (totalPoints <= 0)
                throw new System.InvalidOperationException(TELVIBEX.Resources.Localization.Tr.T("ReliefVm_Error_NoPhotoPoints"));
            var fileInfo = new FileInfo(sourcePath);
            // The cache key joins the path, file length, last-write ticks and each tone setting.
            // Doubles use "R" with the invariant culture, so they round-trip exactly and do not
            // depend on locale: a gamma of 1.2 becomes "1.2" and never "1,2". Editing the file or
            // changing any listed setting gives a new key.
            var cacheKey = string.Join("|", new[] { sourcePath, fileInfo.Length.ToString(), fileInfo.LastWriteTimeUtc.Ticks.
ToString(), request.InvertGray.ToString(), request.BlackPoint.ToString("R", System.Globalization.CultureInfo.InvariantCulture), request.WhitePoint.ToString("R", System.Globalization.CultureInfo.InvariantCulture), request.Gamma.ToString("R",
System.Globalization.CultureInfo.InvariantCulture),
request.MinInkThreshold.ToString("R", System.Globalization.CultureInfo.InvariantCulture), request.DensityGain.ToString("R",
System.Globalization.CultureInfo.InvariantCulture) });
            // Only layers[0] is rendered, although totalPoints counts every layer. Indexing is
            // safe because a null or empty list already threw above.
            return new(
TELVIBEX.Core.Relief.PhotoPointCloudPreviewRenderer.RenderLayerToCachedPng(layers[0], imageSize.
Item1, imageSize.Item2, request.ImageWidthMm, request.DotPitchMm, cacheKey, cts.Token), totalPoints);
        }
    }

    /// <summary>
    /// Sends merge progress to the owner's _SetMergeProgress on the thread that started the merge.
    /// callerThreadId and progressContext are captured by the caller, and the three cached
    /// delegates map each stage's done/total values into one percent scale.
    /// </summary>
    private sealed class MergeProgressState
    {
        public int callerThreadId;

        public System.Threading.SynchronizationContext progressContext;

        public ReliefMarkPanelViewModel owner;

        public System.Action<int, int, string> extractProgress;

        public System.Action<int, int> writeProgress;

        public System.Action<int, int> meshProgress;

        public MergeProgressState()
        {
        }
        /// <summary>
        /// Calls directly when already on the caller thread or when no SynchronizationContext was
        /// captured. Otherwise the update is posted, so worker threads do not touch view-model
        /// state directly.
        /// </summary>
        internal void Report(int percent, string text)
        {
            if (System.Environment.CurrentManagedThreadId == callerThreadId || progressContext == null)
            {
                owner._SetMergeProgress(percent, text);
                return;
            }
            // If Post throws, the update is applied directly on the current thread instead of
            // being lost.
            try
            {
                progressContext.Post(new System.Threading.SendOrPostCallback((object _) =>
                {
                    owner._SetMergeProgress(percent, text);
                    return;
                }), null);
            }
            catch
            {
                owner._SetMergeProgress(percent, text);
            }
        }
        /// <summary>
        /// Extraction fills the 6–44 percent band. Max(1, total) prevents division by zero, so a
        /// total of 0 reports 6. Example: done 5 of 10 gives 6 + round(19) = 25.
        /// </summary>
        internal void OnExtractProgress(int done, int total, string name)
        {
            int percent = 6 + (int)System.Math.Round(done * 38.0 / System.Math.Max(1, total));
            Report(percent, string.IsNullOrWhiteSpace(name) ? TELVIBEX.Resources.Localization.Tr.T("ReliefVm_Progress_ExtractingTriangles") : string.Format(TELVIBEX.Resources.Localization.Tr.T("ReliefVm_Progress_ExtractingTrianglesNamed"), name));
        }
        /// <summary>
        /// Writing fills 46–66. Example: done 10 of 10 gives 46 + 20 = 66, the same value the
        /// write-failure message uses.
        /// </summary>
        internal void OnWriteProgress(int done, int total)
        {
            int percent = 46 + (int)System.Math.Round(done * 20.0 / System.Math.Max(1, total));
            Report(percent, TELVIBEX.Resources.Localization.Tr.T("ReliefVm_Progress_WritingMergedStl"));
        }
        /// <summary>
        /// Mesh building fills 68–92. The merge job then reports 94 once the mesh is ready.
        /// </summary>
        internal void OnMeshProgress(int done, int total)
        {
            int percent = 68 + (int)System.Math.Round(done * 24.0 / System.Math.Max(1, total));
            Report(percent, TELVIBEX.Resources.Localization.Tr.T("ReliefVm_Progress_BuildingDisplayMesh"));
        }
    }

    /// <summary>
    /// Holds one pending percent and text. Apply has the SendOrPostCallback shape, ignores its
    /// state argument and forwards the stored values to the owner.
    /// </summary>
    private sealed class MergeProgressPost
    {
        public int percent;

        public string text;

        public ReliefMarkPanelViewModel.MergeProgressState progress;

        public MergeProgressPost()
        {
        }
        internal void Apply(object state)
        {
            progress.owner._SetMergeProgress(percent, text);
        }
    }

    /// <summary>
    /// Merges the parts into one triangle list, writes it as a binary STL at stlPath, and builds a
    /// display MeshShape. Run returns (triangles, mesh, whether the STL was written, combined
    /// bounds of the boxes).
    /// </summary>
    private sealed class MergedStlWork
    {
        public System.Collections.Generic.List<System.ValueTuple<string, ReliefGeometrySnapshot>> parts;

        public System.Collections.Generic.List<System.ValueTuple<string, double[]>> boxes;

        public string stlPath;

        public ReliefMarkPanelViewModel.MergeProgressState progress;

        public MergedStlWork()
        {
        }
        internal System.ValueTuple<System.Collections.Generic.List<System.ValueTuple<TELVIBEX.Occt.Pnt, TELVIBEX.Occt.Pnt, TELVIBEX.Occt.Pnt>>, TELVIBEX.Core.Shapes.MeshShape, bool, double[]> Run()
        {
            // Extraction progress goes through the cached OnExtractProgress delegate, which maps
            // it into the 6–44 band.
            System.Collections.Generic.List<System.ValueTuple<TELVIBEX.Occt.Pnt, TELVIBEX.Occt.Pnt, TELVIBEX.Occt.Pnt>> tris = ReliefMarkPanelViewModel._ExtractMergedTriangles(parts, boxes, progress.extractProgress ?? (progress.extractProgress = new System.Action<int, int, string>(progress.OnExtractProgress)));
            // With no triangles there is no file, no mesh and no bounds, so callers must handle a
            // null mesh and null bounds.
            if (tris.Count == 0)
                return new(tris, null, false, null);
            bool stlWritten = false;
            // Any exception from the writer is swallowed and stlWritten stays false. Only the
            // progress text tells the user that the write failed.
            try
            {
                progress.Report(46, TELVIBEX.Resources.Localization.Tr.T("ReliefVm_Progress_WritingMergedStl"));
                TELVIBEX.Core.Relief.StlWriter.WriteBinary(stlPath, tris, progress.writeProgress ?? (progress.writeProgress = new System.Action<int, int>(progress.OnWriteProgress)));
                stlWritten = true;
            }
            catch
            {
// Keep marking/preview usable even if the STL cannot be written.
                progress.Report(66, TELVIBEX.Resources.Localization.Tr.T("ReliefVm_Progress_StlWriteFailedContinuing"));
            }
            // Mesh building runs whether or not the STL was written.
            progress.Report(68, TELVIBEX.Resources.Localization.Tr.T("ReliefVm_Progress_BuildingDisplayMesh"));
// The STL path is only handed on when the file was written.
            System.Collections.Generic.List<System.ValueTuple<TELVIBEX.Occt.Pnt, TELVIBEX.Occt.Pnt, TELVIBEX.Occt.Pnt>> meshTris = tris;
            string meshStlPath = stlWritten ? stlPath : null;
            MeshShape mesh = TELVIBEX.Core.Shapes.MeshShape.CreatePrepared(meshTris, meshStlPath, progress.meshProgress ?? (progress.meshProgress = new System.Action<int, int>(progress.OnMeshProgress)));
            progress.Report(94, TELVIBEX.Resources.Localization.Tr.T("ReliefVm_Progress_DisplayMeshReady"));
            // The bounds come from the per-part boxes, not from the extracted triangles.
            return new(tris, mesh, stlWritten, ReliefMarkPanelViewModel._CombinedBounds(boxes));
        }
    }

    /// <summary>
    /// Shared by the preview jobs through StoredPreviewScope. It holds the request, the token
    /// source and the progress window, plus one cached progress delegate for each stage of each job
    /// type.
    /// </summary>
    private sealed class PreviewProgressOwner
    {
        public ReliefMarkRequest req;

        public System.Threading.CancellationTokenSource cts;

        public ReliefProgressWindow wnd;

        public System.Action<int, int> mergedPrepareProgress;

        public System.Action<int, int> mergedSliceProgress;

        public System.Action<int, int> snapshotPrepareProgress;

        public System.Action<int, int> snapshotSliceProgress;

        public System.Action<int, int> bodyPrepareProgress;

        public System.Action<int, int> bodySliceProgress;

        public PreviewProgressOwner()
        {
        }
        /// <summary>
        /// Only signals the token. Running preview stages stop the next time their progress lambda
        /// or token check sees the request.
        /// </summary>
        internal void Cancel()
        {
            cts.Cancel();
        }
    }

    /// <summary>
    /// Pairs a stored layer plan with the owner whose request, token and window the preview jobs
    /// use.
    /// </summary>
    private sealed class StoredPreviewScope
    {
        public OrdinaryReliefLayerPlan storedPreview;

        public ReliefMarkPanelViewModel.PreviewProgressOwner owner;

        public StoredPreviewScope()
        {
        }
    }

    private sealed class PlannedPreviewWork
    {
        public System.Collections.Generic.List<System.ValueTuple<int, string, ReliefGeometrySnapshot>> parts;

        public ReliefMarkPanelViewModel.StoredPreviewScope scope;

        public PlannedPreviewWork()
        {
        }
        /// <summary>
        /// Drops the int from each part tuple before calling ReadStoredPreview. The window's Report
        /// is passed directly, so cancellation here depends on the token alone.
        /// </summary>
        internal ReliefMarkPanelViewModel.StoredPreview Run() => ReliefMarkPanelViewModel.ReadStoredPreview(scope.storedPreview, parts.ConvertAll(p => (p.Item2, p.Item3)), scope.owner.req, scope.owner.cts.Token, new System.Action<int, int>(scope.owner.wnd.Report));
    }

    /// <summary>
    /// Builds preview layers from a point-cloud snapshot. Run returns (layers, layer total,
    /// decimated, maximum height, total points).
    /// </summary>
    private sealed class PointPreviewWork
    {
        public ReliefPointCloudSnapshot pointSnapshot;

        public ReliefMarkPanelViewModel.StoredPreviewScope scope;

        public PointPreviewWork()
        {
        }
        internal System.ValueTuple<System.Collections.Generic.List<TELVIBEX.Core.Relief.ReliefLayer>, int, bool, double, long> Run()
        {
            ReliefMarkPanelViewModel.LayerStrideFilter filter =
new ReliefMarkPanelViewModel.LayerStrideFilter();
            // A null snapshot yields an empty list. The default token means point extraction
            // itself cannot be cancelled.
            System.Collections.Generic.List<TELVIBEX.Occt.Pnt> points = pointSnapshot?.ExtractWorldPoints(default(System.Threading.CancellationToken)) ?? new System.Collections.Generic.List<TELVIBEX.Occt.Pnt>();
            // With no points the job returns null layers and zeros, without calling the layer
            // builder.
            if (points.Count == 0)
                return new(null, 0, false, 0, 0);
            double maxValue =
System.Linq.Enumerable.Max<TELVIBEX.Occt.Pnt>(points, ReliefMarkPanelViewModel.CachedSelectors.PointHeightSelector ?? (ReliefMarkPanelViewModel.CachedSelectors.PointHeightSelector = new System.Func<TELVIBEX.Occt.Pnt, double>(ReliefMarkPanelViewModel.CachedSelectors.Instance.PointHeight)));
            // Layer height, dot pitch, dot duration, direction and scan mode all come from the
            // shared request.
            System.Collections.Generic.List<TELVIBEX.Core.Relief.ReliefLayer> layers = TELVIBEX.Core.Relief.CrystalPointCloudComponent.BuildLayers(points, scope.owner.req.LayerHeightMm, scope.owner.req.DotPitchMm, scope.owner.req.DotDurationMs, scope.owner.req.BottomUp, scope.owner.req.DotScanContinuous);
            long totalPoints =
System.Linq.Enumerable.Sum<TELVIBEX.Core.Relief.ReliefLayer>(layers, ReliefMarkPanelViewModel.CachedSelectors.CloudLayerPointCountSelector ?? (ReliefMarkPanelViewModel.CachedSelectors.CloudLayerPointCountSelector = new System.Func<TELVIBEX.Core.Relief.ReliefLayer, long>(ReliefMarkPanelViewModel.CachedSelectors.Instance.CloudLayerPointCount)));
            // layerTotal is the highest LayerIndex plus one, not layers.Count, so gaps in the
            // indices are counted. Example: indices 0, 2 and 5 give 6.
            int layerTotal =
layers.Count == 0 ? 0 : System.Linq.Enumerable.Max<TELVIBEX.Core.Relief.ReliefLayer>(layers, ReliefMarkPanelViewModel.CachedSelectors.LayerIndexSelector ?? (ReliefMarkPanelViewModel.CachedSelectors.LayerIndexSelector = new System.Func<TELVIBEX.Core.Relief.ReliefLayer, int>(ReliefMarkPanelViewModel.CachedSelectors.Instance.LayerIndexOf))) + 1;
            // Up to 400 layers are returned whole, with the decimated flag false.
            if (layers.Count <= 400)
                return new(layers, layerTotal, false, maxValue, totalPoints);
// Only the preview is decimated: about 400 evenly spaced layers plus the last one.
            filter.stride = System.Math.Max(1, (int)System.Math.Ceiling(layers.Count / 400.0));
            System.Collections.Generic.List<TELVIBEX.Core.Relief.ReliefLayer> shown =
System.Linq.Enumerable.ToList<TELVIBEX.Core.Relief.ReliefLayer>(System.Linq.Enumerable.Where<TELVIBEX.Core.Relief.ReliefLayer>(layers, new System.Func<TELVIBEX.Core.Relief.ReliefLayer, int,
bool>(filter.Keep)));
            // ReferenceEquals checks whether the final layer object was already kept, so it is
            // never added twice.
            if (shown.Count == 0 || !ReferenceEquals(shown[shown.Count - 1], layers[layers.Count - 1]))
                shown.Add(layers[layers.Count - 1]);
            return new(shown, layerTotal, true, maxValue, totalPoints);
        }
    }
    /// <summary>
    /// A predicate for the indexed Where overload. stride must be at least 1 before use, which the
    /// Math.Max above guarantees.
    /// </summary>
    private sealed class LayerStrideFilter
    {
        public int stride;

        public LayerStrideFilter()
        {
        }
        internal bool Keep(TELVIBEX.Core.Relief.ReliefLayer layer, int index) => index % stride == 0;
    }
    /// <summary>
    /// Merges parts into triangles, prepares a dot cloud that may reuse existingCloud, then slices
    /// preview layers. Run returns (layers, layer total, decimated, top Z, centre X, centre Y,
    /// surface top Z).
    /// </summary>
    private sealed class MergedPreviewWork
    {
        public System.Collections.Generic.List<System.ValueTuple<string, ReliefGeometrySnapshot>> parts;

        public System.Collections.Generic.List<System.ValueTuple<string, double[]>> boxes;

        public TELVIBEX.Core.Relief.ReliefDotCloudComponent preparedCloud;

        public TELVIBEX.Core.Relief.ReliefDotCloudComponent existingCloud;

        public ReliefMarkPanelViewModel.StoredPreviewScope scope;

        public MergedPreviewWork()
        {
        }
        internal System.ValueTuple<System.Collections.Generic.List<TELVIBEX.Core.Relief.ReliefLayer>, int, bool, double, double, double, double> Run()
        {
            // Extraction runs with no progress callback, so the window shows nothing until cloud
            // preparation starts.
            System.Collections.Generic.List<System.ValueTuple<TELVIBEX.Occt.Pnt, TELVIBEX.Occt.Pnt, TELVIBEX.Occt.Pnt>> tris = ReliefMarkPanelViewModel._ExtractMergedTriangles(parts, boxes, null);
            if (tris.Count == 0)
                return new(null, 0, false, 0, 0, 0, 0);
            System.Collections.Generic.IReadOnlyList<System.ValueTuple<TELVIBEX.Occt.Pnt, TELVIBEX.Occt.Pnt, TELVIBEX.Occt.Pnt>> cloudTris = tris;
            ReliefMarkRequest cloudReq = scope.owner.req;
            TELVIBEX.Core.Relief.ReliefDotCloudComponent previousCloud =
existingCloud;
            // The result is stored in the preparedCloud field, so the caller can read it after
            // Run. The progress lambda throws OperationCanceledException once cancellation is
            // requested, which aborts preparation from inside the callback.
            preparedCloud = ReliefMarkPanelViewModel.PrepareDotCloud(cloudTris, cloudReq, previousCloud, scope.owner.mergedPrepareProgress ?? (scope.owner.mergedPrepareProgress = new System.Action<int, int>((int d, int t) =>
            {
                if (scope.owner.cts.IsCancellationRequested)
                    throw new System.OperationCanceledException();
                scope.owner.wnd.Report(d, t);
            })), scope.owner.cts.Token);
            // Assigned before slicing, so the request passed to SlicePreviewLayers already carries
            // the prepared cloud.
            scope.owner.req.DotCloud = preparedCloud;
            System.Collections.Generic.List<System.ValueTuple<TELVIBEX.Occt.Pnt, TELVIBEX.Occt.Pnt, TELVIBEX.Occt.Pnt>> sliceTris =
tris;
            ReliefMarkRequest sliceReq = scope.owner.req;
            // 400 is passed as the layer cap. layerTotal and decimated come back as out values,
            // and the same cancel-then-report lambda shape is used for slicing.
            System.Collections.Generic.List<TELVIBEX.Core.Relief.ReliefLayer> layers =
ReliefPreviewRunner.SlicePreviewLayers((System.Collections.Generic.IReadOnlyList<System.ValueTuple<TELVIBEX.Occt.Pnt, TELVIBEX.Occt.Pnt, TELVIBEX.Occt.Pnt>>)sliceTris, sliceReq, out int layerTotal, out bool decimated, 400, scope.owner.mergedSliceProgress ?? (scope.owner.mergedSliceProgress = new System.Action<int, int>((int
d, int t) =>
            {
                if (scope.owner.cts.IsCancellationRequested)
                    throw new System.OperationCanceledException();
                scope.owner.wnd.Report(d, t);
            })));
            var center = ReliefMarkPanelViewModel._WorldXyCenterZTop(tris);
            double centerX = center.Item1, centerY = center.Item2, topZ = center.Item3;
            double surfaceTopZ = topZ;
            // In relief mode with a stock top that is not NaN, topZ becomes the stock top while
            // surfaceTopZ keeps the mesh top. Example: mesh top 12.5 and stock 15 give topZ 15 and
            // surfaceTopZ 12.5. A NaN stock top leaves both at 12.5.
            if (scope.owner.req.Relief && !double.IsNaN(scope.owner.req.StockTopZMm))
                topZ = scope.owner.req.StockTopZMm;
            return new(layers, layerTotal, decimated, topZ, centerX, centerY, surfaceTopZ);
        }
    }
    /// <summary>
    /// Same steps as the merged job, but the triangles come from one geometry snapshot and no
    /// triangle count is checked before cloud preparation.
    /// </summary>
    private sealed class SnapshotPreviewWork
    {
        public ReliefGeometrySnapshot geometrySnapshot;

        public TELVIBEX.Core.Relief.ReliefDotCloudComponent preparedCloud;

        public TELVIBEX.Core.Relief.ReliefDotCloudComponent existingCloud;

        public ReliefMarkPanelViewModel.StoredPreviewScope scope;

        public SnapshotPreviewWork()
        {
        }
        internal System.ValueTuple<System.Collections.Generic.List<TELVIBEX.Core.Relief.ReliefLayer>, int, bool, double, double, double, double> Run()
        {
            System.Collections.Generic.IReadOnlyList<System.ValueTuple<TELVIBEX.Occt.Pnt, TELVIBEX.Occt.Pnt, TELVIBEX.Occt.Pnt>> tris = geometrySnapshot.ExtractTriangles();
            System.Collections.Generic.IReadOnlyList<System.ValueTuple<TELVIBEX.Occt.Pnt, TELVIBEX.Occt.Pnt, TELVIBEX.Occt.Pnt>> cloudTris = tris;
            ReliefMarkRequest cloudReq = scope.owner.req;
            TELVIBEX.Core.Relief.ReliefDotCloudComponent previousCloud =
existingCloud;
            preparedCloud = ReliefMarkPanelViewModel.PrepareDotCloud(cloudTris, cloudReq, previousCloud, scope.owner.snapshotPrepareProgress ?? (scope.owner.snapshotPrepareProgress = new System.Action<int, int>((int d, int t) =>
            {
                if (scope.owner.cts.IsCancellationRequested)
                    throw new System.OperationCanceledException();
                scope.owner.wnd.Report(d, t);
            })), scope.owner.cts.Token);
            // Set before slicing, as in the merged job, so the sliced request carries this cloud.
            scope.owner.req.DotCloud = preparedCloud;
            System.Collections.Generic.IReadOnlyList<System.ValueTuple<TELVIBEX.Occt.Pnt, TELVIBEX.Occt.Pnt, TELVIBEX.Occt.Pnt>> sliceTris =
tris;
            ReliefMarkRequest sliceReq = scope.owner.req;
            System.Collections.Generic.List<TELVIBEX.Core.Relief.ReliefLayer> layers =
ReliefPreviewRunner.SlicePreviewLayers(sliceTris, sliceReq, out int layerTotal, out bool decimated, 400, scope.owner.snapshotSliceProgress ?? (scope.owner.snapshotSliceProgress = new System.Action<int, int>((int d, int t) =>
            {
                if (scope.owner.cts.IsCancellationRequested)
                    throw new System.OperationCanceledException();
                scope.owner.wnd.Report(d, t);
            })));
            var center = ReliefMarkPanelViewModel._WorldXyCenterZTop(tris);
            double centerX = center.Item1, centerY = center.Item2, topZ = center.Item3;
            double surfaceTopZ = topZ;
            if (scope.owner.req.Relief && !double.IsNaN(scope.owner.req.StockTopZMm))
                topZ = scope.owner.req.StockTopZMm;
            return new(layers, layerTotal, decimated, topZ, centerX, centerY, surfaceTopZ);
        }
    }
    /// <summary>
    /// Single-snapshot preview with its own cached progress delegates on the owner. It returns
    /// early when the snapshot has no triangles.
    /// </summary>
    private sealed class BodyPreviewWork
    {
        public ReliefGeometrySnapshot geometrySnapshot;

        public TELVIBEX.Core.Relief.ReliefDotCloudComponent preparedCloud;

        public TELVIBEX.Core.Relief.ReliefDotCloudComponent existingCloud;

        public ReliefMarkPanelViewModel.StoredPreviewScope scope;

        public BodyPreviewWork()
        {
        }
        internal System.ValueTuple<System.Collections.Generic.List<TELVIBEX.Core.Relief.ReliefLayer>, int, bool, double, double, double, double> Run()
        {
            System.Collections.Generic.IReadOnlyList<System.ValueTuple<TELVIBEX.Occt.Pnt, TELVIBEX.Occt.Pnt, TELVIBEX.Occt.Pnt>> tris = geometrySnapshot.ExtractTriangles();
            // Zero triangles return null layers and zero coordinates, without preparing a cloud or
            // touching req.DotCloud.
            if (tris.Count == 0)
                return new(null, 0, false, 0, 0, 0, 0);
            System.Collections.Generic.IReadOnlyList<System.ValueTuple<TELVIBEX.Occt.Pnt, TELVIBEX.Occt.Pnt, TELVIBEX.Occt.Pnt>> cloudTris = tris;
            ReliefMarkRequest cloudReq = scope.owner.req;
            TELVIBEX.Core.Relief.ReliefDotCloudComponent previousCloud =
existingCloud;
            preparedCloud = ReliefMarkPanelViewModel.PrepareDotCloud(cloudTris, cloudReq, previousCloud, scope.owner.bodyPrepareProgress ?? (scope.owner.bodyPrepareProgress = new System.Action<int, int>((int d, int t) =>
            {
                if (scope.owner.cts.IsCancellationRequested)
                    throw new System.OperationCanceledException();
                scope.owner.wnd.Report(d, t);
            })), scope.owner.cts.Token);
            scope.owner.req.DotCloud = preparedCloud;
            System.Collections.Generic.IReadOnlyList<System.ValueTuple<TELVIBEX.Occt.Pnt, TELVIBEX.Occt.Pnt, TELVIBEX.Occt.Pnt>> sliceTris =
tris;
            ReliefMarkRequest sliceReq = scope.owner.req;
            System.Collections.Generic.List<TELVIBEX.Core.Relief.ReliefLayer> layers =
ReliefPreviewRunner.SlicePreviewLayers(sliceTris, sliceReq, out int layerTotal, out bool decimated, 400, scope.owner.bodySliceProgress ?? (scope.owner.bodySliceProgress = new System.Action<int, int>((int d, int t) =>
            {
                if (scope.owner.cts.IsCancellationRequested)
                    throw new System.OperationCanceledException();
                scope.owner.wnd.Report(d, t);
            })));
            var center = ReliefMarkPanelViewModel._WorldXyCenterZTop(tris);
            double centerX = center.Item1, centerY = center.Item2, topZ = center.Item3;
            double surfaceTopZ = topZ;
            if (scope.owner.req.Relief && !double.IsNaN(scope.owner.req.StockTopZMm))
                topZ = scope.owner.req.StockTopZMm;
            return new(layers, layerTotal, decimated, topZ, centerX, centerY, surfaceTopZ);
        }
    }
    /// <summary>
    /// Owner for the photo layer job: token source, photo path, request and progress window.
    /// ReadImage reads the encoded file with the same token that Cancel signals.
    /// </summary>
    private sealed class PhotoProgressOwner
    {
        public System.Threading.CancellationTokenSource cts;

        public string photoPath;

        public PhotoEngravingRequest req;

        public ReliefProgressWindow wnd;

        public System.Action<int, int> layerProgress;

        public PhotoProgressOwner()
        {
        }
        internal void Cancel()
        {
            cts.Cancel();
        }
        internal byte[] ReadImage() => TELVIBEX.Core.Relief.PhotoPointCloudSlicer.ReadEncodedImageFile(photoPath, cts.Token);
    }
    private sealed class PhotoLayerWork
    {
        public byte[] encodedImage;

        public ReliefMarkPanelViewModel.PhotoProgressOwner owner;

        public PhotoLayerWork()
        {
        }
        /// <summary>
        /// Builds photo layers from bytes already read. Progress goes straight to the window, and
        /// cancellation relies on the token passed to BuildPhotoLayers.
        /// </summary>
        internal System.Collections.Generic.List<TELVIBEX.Core.Relief.ReliefLayer> Run() => ReliefMarkRunner.BuildPhotoLayers(encodedImage, owner.req, owner.cts.Token, owner.layerProgress ?? (owner.layerProgress = new System.Action<int, int>((int done, int total) =>
        {
            owner.wnd.Report(done, total);
        })));
    }

    /// <summary>
    /// Wraps a token source so a cancel handler can be bound to its Cancel method.
    /// </summary>
    private sealed class PhotoMarkCancellation
    {
        public System.Threading.CancellationTokenSource cts;

        public PhotoMarkCancellation()
        {
        }
        internal void Cancel()
        {
            cts.Cancel();
        }
    }
    /// <summary>
    /// State for one photo marking run. Controller events update the marking window, and
    /// markedPoints accumulates across the layers marked.
    /// </summary>
    private sealed class PhotoMarkSession
    {
        public string photoPath;

        public PhotoEngravingRequest req;

        public int lastLayerNo;

        public ReliefMarkingWindow wnd;

        public long markedPoints;

        public ReliefMarkController ctrl;

        public long livePreviewGeneration;

        public ReliefMarkPanelViewModel.PhotoMarkCancellation cancellation;

        public System.Action<string> phaseHandler;

        public System.Action<int, long> planHandler;

        public System.Action<TELVIBEX.Core.Relief.ReliefLayer> layerHandler;

        public PhotoMarkSession()
        {
        }
        internal System.Collections.Generic.List<TELVIBEX.Core.Relief.ReliefLayer> BuildLayers()
        {
            // Uses the path-based overload, which reads the file itself, and passes no progress
            // callback.
            return ReliefMarkRunner.BuildPhotoLayers(photoPath, req, cancellation.cts.Token, null);
        }
        internal void OnLayerProgress(int done, int total)
        {
            // lastLayerNo keeps the most recent layer number reported, alongside the window
            // update.
            lastLayerNo = done;
            wnd.ReportLayer(done, total, markedPoints);
        }
        /// <summary>
        /// Phase, MarkPlanReady and LayerMarked handlers are kept in fields, so the same delegate
        /// instances are available for -=. MarkingStarted and LayerWorkProgress get new delegates
        /// on each call. Each call adds handlers, so calling it twice on one controller subscribes
        /// twice.
        /// </summary>
        internal void AttachController(ReliefMarkController c)
        {
            ctrl = c;
            c.MarkingStarted += new System.Action(wnd.BeginMarking);
            c.Phase += phaseHandler ?? (phaseHandler = new System.Action<string>(OnPhase));
            c.MarkPlanReady += planHandler ?? (planHandler = new System.Action<int, long>(OnPlanReady));
            c.LayerWorkProgress += new System.Action<double, bool, long>(wnd.ReportLayerWork);
            c.LayerMarked += layerHandler ?? (layerHandler = new System.Action<TELVIBEX.Core.Relief.ReliefLayer>(OnLayerMarked));
        }
        internal void OnPhase(string s) => wnd.SetPhase(s);
        internal void OnPlanReady(int activeLayers, long activePoints)
        {
            wnd.SetExactPlan(activeLayers, activePoints, true);
        }
        internal void OnLayerMarked(TELVIBEX.Core.Relief.ReliefLayer L)
        {
            // Null tracks and tracks with null Points count as zero. Example: tracks with 3, null
            // and 5 points add 8.
            long layerPoints = 0;
            foreach (var track in L.Tracks)
            {
                long sum = layerPoints;
                int? trackPoints = track?.Points?.Count;
                layerPoints = sum + trackPoints.GetValueOrDefault();
            }
            // The count is added before the live-view check, so marked points are totalled even
            // when live view is off.
            markedPoints += layerPoints;
            if (!wnd.LiveViewEnabled)
                return;
// The live preview gets a decimated copy of the layer.
var view = ReliefMarkPanelViewModel._DecimateForView(L, 100000);
            try
            {
                System.Windows.Application.Current?.Dispatcher?.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, (System.Action)delegate
                {
                    ReliefViewportPathPreview.AppendLive(livePreviewGeneration,
view);
                });
            }
            catch
            {
            }
        }
    }
    /// <summary>
    /// Binds one decimated layer to its session. Append reads the session's generation at call time
    /// and forwards the layer to the live path preview.
    /// </summary>
    private sealed class LivePreviewAppend
    {
        public TELVIBEX.Core.Relief.ReliefLayer view;

        public ReliefMarkPanelViewModel.PhotoMarkSession session;

        public LivePreviewAppend()
        {
        }
        internal void Append()
        {
            ReliefViewportPathPreview.AppendLive(session.livePreviewGeneration, view);
        }
    }

    /// <summary>
    /// Pairs a mesh marking request with its token source. Cancel only signals the token.
    /// </summary>
    private sealed class MarkCancellation
    {
        public ReliefMarkRequest req;

        public System.Threading.CancellationTokenSource cts;

        public MarkCancellation()
        {
        }
        internal void Cancel()
        {
            cts.Cancel();
        }
    }
    private sealed partial class MarkSession
    {
        /// <summary>
        /// State of a mesh or point-cloud marking run, with the same layer, point and generation
        /// counters that PhotoMarkSession keeps, plus a layer list and a live stride.
        /// </summary>
        public ReliefPointCloudSnapshot pointSnapshot;

        public bool needSurfaceExtent;

        public int lastLayerNo;

        public ReliefMarkingWindow wnd;

        public System.Collections.Generic.List<TELVIBEX.Core.Relief.ReliefLayer> layers;

        public long markedPoints;

        public int liveStride;

        public long liveGeneration;

        public ReliefMarkPanelViewModel.MarkCancellation cancellation;

        public MarkSession()
        {
        }
    }
}
