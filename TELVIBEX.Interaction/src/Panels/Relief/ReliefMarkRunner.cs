using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TELVIBEX.Core;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Relief;
using TELVIBEX.Core.ZAxis;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Panels.Relief
{
    /// <summary>
    /// Mutable option bag that ReliefRequestMapper turns into slice and mark options. The runner
    /// may write back into it, see MarkBodyAsync.
    /// </summary>
    public sealed class ReliefMarkRequest
    {
        public ReliefProcessingProgram Program = ReliefProcessingProgram.Legacy;
        public double LayerHeightMm = 0.05;

        public double SpotSizeMm = 0.05;
        public double HatchMm    = 0.05;
        public double AngleIncDeg = 90;
        public double Angle0Deg;
        public double AutoConnectMm;
        public bool   Relief;

        public double Power      = 75;
        public double SpeedMmPerS= 1000;
        public double FreqKHz    = 30;

        public double? PulseWidthUs;
        public double? DotJumpSpeedMmPerS;
        public double? DotJumpDelayUs;
        public double? DotJumpDistanceDelayUsPerMm;
        internal long OpticalCommandRevision = -1;

        public int      MoveEveryNLayers = 1;
        public bool     ReturnToStart = true;
        public int      MaxLayers= 100000;

        // Local cleaning contour (after engraving, before the layer's Z move)
        public bool CleaningContourEnabled;
        public bool CleaningAutoSize = true;
        public int CleaningPasses = 1;
        public double CleaningAngleDeg = 137;
        public ReliefFrameShape CleaningShape = ReliefFrameShape.Circle;

        /// <summary>
        /// The defaults leave the layer range open at both ends.
        /// </summary>
        public int    LayerStart    = 0;
        public int    LayerEnd      = int.MaxValue;

        /// <summary>Mark frame center X (mm, machine XY).</summary>
        public double FrameCenterXMm = double.NaN;
        /// <summary>Mark frame center Y (mm, machine XY).</summary>
        public double FrameCenterYMm = double.NaN;
        public ReliefFrameShape FrameShape;
        public double FrameRadiusMm;
        public double FrameRectHalfXMm;
        public double FrameRectHalfYMm;
        /// <summary>Legacy: fixed stock top Z; NaN = derive from modeling geometry.</summary>
        public double StockTopZMm    = double.NaN;
        /// <summary>Fixed stock bottom Z (mm); NaN = from Z window / geometry only.</summary>
        public double StockBottomZMm = double.NaN;
        public double WorkpieceHeightMm;

        /// <summary>Single-layer focus Z (mm) or batch start Z (abs Z). NaN = follow geometry.</summary>
        public double ZStartMm       = double.NaN;
        /// <summary>Batch end Z (mm, abs Z). NaN = follow geometry.</summary>
        public double ZEndMm         = double.NaN;
        /// <summary>Mark at the current optical focus (single-layer style); do not move Z on entry.</summary>
        public bool   MarkAtCurrentZ = true;

        /// <summary>Per-layer mechanical Z step mode and increment (mm).</summary>
        public ReliefMechanicalZStepMode MechanicalZStepMode;
        public double MechanicalZStepMm;

        /// <summary>Dot/plane cloud mode (not FF relief).</summary>
        public bool   DotFill        = false;
        public ReliefDotCloudComponent DotCloud;
        public double DotPitchMm     = 0.1;
        public double DotDurationMs  = 0.2;

        // Dot fill extensions: contour + concentric clean, spot spacing, order, scan
        public bool ContourEnabled = false;                 // mark the outer frame each layer
        /// <summary>Extruded custom outline; used for auto-cleaning and dot-fill contours/splits.</summary>
        public double[][] CustomStockContours;

        /// <summary>
        /// Galvo scan field size (mm).
        /// </summary>
        public double? FieldMm;
        public int    CleaningEveryNLayers;
        public bool   CleaningWholeArea;          // whole-area extraction (vs previously marked region)
        public double CleaningRadiusMm;           // area extraction stops this far inside the contour
        public double CleaningHatchMm;            // projection canvas pitch / major raster hatch
        public double? CleaningPowerPercent;
        public double? CleaningSpeedMmPerS;
        public double? CleaningFreqKHz;
        public int    DotOrderMode   = 3;         // DotOrderMode integer encoding
        public double DotScanSpeedMmPerS = 2000;  // scan / jump speed
        public ReliefFillPattern FillPattern;     // concat scan direction / orientation pattern

        public double ZRefractionIndex = 1;
        public int PassesPerLayer = 1;            // >=1: mark each layer N passes (different angle offset / seed)
        public bool PrePositionZ = false;
        public bool DotSurfaceOnly = false;       // triangle cloud: surface dots only (marking uses brush, not solid fill)
        public bool DotScanContinuous = false;    // triangle cloud: one continuous scan over the whole surface (brush mode only)
        public bool BottomUp;

        /// <summary>Mechanical Z settle after the layer move, before masking/marking starts.</summary>
        public int ZSettleMs = 100;

        /// <summary>Model-engraving delay BEFORE the first stock layer only (ms). Later layer starts use motion settle.</summary>
        public int InterLayerDelayMs;

        /// <summary>Model-engraving delay before the FIRST top layer only; later top passes reuse the regular layer delay.</summary>
        public int InterLayerDelayTopMs = 0;

        /// <summary>User choice: move a configured mechanical Z axis away between layers (see <see cref="ZSettleMs"/>).</summary>
        public bool ParkBetweenLayers = false;

        /// <summary>Mark / material-removal laser: independent Power/Freq/Speed from the sliced model triangles.</summary>
        public bool OverrideLaserParams = true;

        public TELVIBEX.Core.Topology.Body SourceBody;

        /// <summary>Single pen for relief outline, contour, and cleaning tracks.</summary>
        public TELVIBEX.Core.PenConfig         EngravePen;

        /// <summary>Cleaning-contour pen override only.</summary>
        public TELVIBEX.Core.PenConfig         CleaningPen;

        /// <summary>
        /// MemberwiseClone is shallow. CustomStockContours, OrdinarySourceRequests and
        /// OpticalOperationLease are shared with the copy, so changing the array contents or
        /// disposing the lease affects both requests.
        /// </summary>
        internal ReliefMarkRequest Copy() => (ReliefMarkRequest)MemberwiseClone();

        internal int SourceSlot;
        internal bool DeferOrdinaryCleaning;
        internal IReadOnlyList<ReliefMarkRequest> OrdinarySourceRequests;
        internal ReliefPolishingCurve PolishingCurve;
        internal bool OwnOrdinaryPolicy;
        internal bool HasFrozenOrdinarySources;
        internal ReliefFrozenProcessParameters FrozenProcessParameters;
        internal ObjectProcessSnapshot ModelEngravingProcess;
        internal CrystalOpticalSurfacePlan OpticalSurfacePlan;
        public ReliefFocusDrive FocusDrive;
        public double? ExpectedMechanicalStartMm;
        public double? OpticalAnchorHeightMm;
        public CrystalOpticalFocusIdentity ExpectedOpticalIdentity;
        internal IDisposable OpticalOperationLease;
        public ReliefOpticalHeightMode OpticalHeightMode;
    }

    /// <summary>
    /// 3D-relief <b>image</b> engraving: photo → grayscale heightfield → per-layer 1-bit mask
    /// (reuses the whole relief mark pipeline). <see cref="InvertGray"/> false = dark regions stronger.
    /// </summary>

    public sealed class ReliefImageRequest
    {
        public double ImageWidthMm     = 80;   // bounding-box width (aspect from pixels)
        public double TotalDepthMm     = 2;    // total relief depth (z rises with gray)
        public int    Layers           = 16;
        public double HatchMm          = 0.05;
        public bool   InvertGray;              // FALSE = dark regions carved stronger
        public double Power            = 75;
        public double SpeedMmPerS      = 1000;
        public double FreqKHz          = 30;
        public int    MoveEveryNLayers = 1;
        public bool   ReturnToStart    = true;
        public double? FieldMm;                 // galvo scan field size (mm)
        public PenConfig EngravePen;
        public bool OverrideLaserParams = true;
    }

    /// <summary>
    /// Photo <b>point-cloud (dot)</b> engraving: photo → adaptive point cloud on a
    /// single flat layer → dot tracks → the common relief mark pipeline.
    /// </summary>
    public sealed class PhotoEngravingRequest
    {
        public double ImageWidthMm     = 60;
        public double DotPitchMm       = 0.12;   // minimum spacing (ink-weighted local radii may exceed it)
        public double DotDurationMs    = 0.5;
        public bool   InvertGray;
        public double BlackPoint       = 0.05;   // luminance that defines the darkest ink
        public double WhitePoint       = 0.95;   // luminance that defines paper white
        public double Gamma            = 1.0;
        public double MinInkThreshold  = 0.02;   // smoothed ink below this is omitted, not assigned a minimum dot size
        public double DensityGain      = 1.0;
        public double AlphaCutoff      = 1.0 / 255.0;
        public int    DotOrderMode     = 1;      // = DotOrderMode encoding
        public int DotSeed = 12345;
        public int MaxGridCells = 4000000;
        public int MaxOutputDots = 2000000;
        public double Power            = 75;
        public double SpeedMmPerS      = 2000;
        public double FreqKHz          = 30;
        /// <summary>
        /// Default dot-cloud cutter: apply the photo request's Power/Freq/Speed and never
        /// fall back to the active laser device's defaults.
        /// </summary>
        public bool   OverrideLaserParams = true;
        internal long OpticalCommandRevision = -1;
        public double? FieldMm;                  // galvo scan field size (mm)
        public PenConfig EngravePen;
        public ReliefFocusDrive FocusDrive;
        public double? OpticalAnchorHeightMm;
        public CrystalOpticalFocusIdentity ExpectedOpticalIdentity;
        internal IDisposable OpticalOperationLease;
    }

    /// <summary>
    /// Runs relief (model body or triangle set), grayscale-image and photo dot-cloud
    /// engraving jobs through a <see cref="ReliefMarkController"/>.
    /// </summary>
    public static class ReliefMarkRunner
    {
        /// <summary>
        /// Not async: BuildPhotoLayers runs on the caller's thread before any Task exists. Slicing
        /// and validation errors, and cancellation during slicing, are thrown directly instead of
        /// faulting the returned task. Only marking progress is reported; slicing progress is not
        /// wired.
        /// </summary>
        public static Task MarkPhotoAsync(
            string imagePath, PhotoEngravingRequest req,
            CancellationToken ct = default,
            Action<int, int> layerProgress = null,
            Action<ReliefMarkController> onController = null)
            => MarkPhotoLayersAsync(
                BuildPhotoLayers(imagePath, req, ct), req, ct, layerProgress, onController);


        /// <summary>
        /// Convenience overload bound to the process-wide ZAxisControllerHost.Current.
        /// </summary>
        public static Task MarkBodyAsync(
            TELVIBEX.Core.Topology.Body body,
            ReliefMarkRequest       req,
            CancellationToken       ct = default,
            Action<int, int>        sliceProgress = null,
            Action<int, int>        layerProgress = null)
            => MarkBodyAsync(body, ZAxisControllerHost.Current, req, ct, sliceProgress, layerProgress);

        /// <summary>
        /// Dependency-injected body mark. Unit coordinators must bind their own
        /// Z-axis controller rather than the process-wide UI host.
        /// </summary>
        public static async Task MarkBodyAsync(
            TELVIBEX.Core.Topology.Body body,
            ZAxisController         zAxis,
            ReliefMarkRequest       req,
            CancellationToken       ct = default,
            Action<int, int>        sliceProgress = null,
            Action<int, int>        layerProgress = null)
        {
            // A null body is a no-op, not an error.
            if (body == null) return;

            // A null request runs with every default and is discarded afterwards.
            if (req == null) req = new ReliefMarkRequest();
            if (!req.DotFill)
            {
                var rs = body.FindComponent<TELVIBEX.Core.Relief.ReliefSettingsComponent>();
                // Only an explicit Enabled == false rejects the job. A body without a
                // ReliefSettingsComponent proceeds as relief, and dot-fill jobs skip the check
                // entirely.
                if (rs?.Enabled == false)
                    throw new InvalidOperationException(TELVIBEX.Resources.Localization.Tr.T("ReliefProperty_NoEnabledObjects"));
            }

            // A non-null request is mutated. SourceBody and FrozenProcessParameters stay set on
            // the caller's object after the run. SourceBody is filled in before Capture, so the
            // capture sees the body being marked.
            if (req.SourceBody == null) req.SourceBody = body;
            if (!req.DotFill)
                req.FrozenProcessParameters = ReliefFrozenProcessParameters.Capture(req);

            var snapshot = ReliefGeometrySnapshot.Capture(body);
            // Nothing could be captured, so the run ends silently rather than throwing.
            if (snapshot == null) return;
            // The snapshot stays alive until RunAsync completes, because both extraction and
            // marking are awaited inside the using block.
            using (snapshot)
            {
                // The move callback reads ReliefZAxisHost.Current on every move, not once here. A
                // host swapped during the run is picked up, and a host cleared mid-run fails that
                // move.
                var controller = new ReliefMarkController(
                    zAxis,
                    async (mm, moveToken) => await ReliefZAxisHost.Current.MoveByMmAsync(mm, moveToken));
                if (layerProgress != null) controller.LayerProgress += layerProgress;

                var opts = ReliefRequestMapper.ToSliceOptions(req);
                opts.Progress = sliceProgress;
                opts.HonorWorldXY = true;
                
                var markOptions = ReliefRequestMapper.ToMarkOptions(req);

                // The cancellation token only keeps the extraction from starting; once running, it
                // finishes. With ConfigureAwait(false), RunAsync and everything after it continue
                // off the caller's synchronization context.
                var triangles = await Task.Run(() =>
                    snapshot.ExtractTriangles(), ct)
                    .ConfigureAwait(false);

                await controller.RunAsync(triangles, opts, req.Power, req.SpeedMmPerS, req.FreqKHz, markOptions, ct)
                                .ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Direct relief hook for UI/plugin callers that already own a triangle set.
        /// </summary>
        public static Task MarkTrianglesAsync(
            IReadOnlyList<(Pnt A, Pnt B, Pnt C)> triangles,
            ReliefMarkRequest                    req,
            CancellationToken                    ct = default,
            Action<int, int>                     sliceProgress = null,
            Action<int, int>                     layerProgress = null,
            Action<ReliefMarkController>         onController = null,
            IDisposable                          laserOperationLease = null)
            => MarkTrianglesAsync(triangles, ZAxisControllerHost.Current, req, ct,
                sliceProgress, layerProgress, onController, laserOperationLease);

        /// <summary>
        /// Not async, so the Enabled check throws synchronously to the caller instead of through
        /// the task. A null or empty triangle set completes immediately without creating a
        /// controller.
        /// </summary>
        public static Task MarkTrianglesAsync(
            IReadOnlyList<(Pnt A, Pnt B, Pnt C)> triangles,
            ZAxisController                      zAxis,
            ReliefMarkRequest                    req,
            CancellationToken                    ct = default,
            Action<int, int>                     sliceProgress = null,
            Action<int, int>                     layerProgress = null,
            Action<ReliefMarkController>         onController = null,
            IDisposable                          laserOperationLease = null)
        {
            if (triangles == null || triangles.Count == 0)
                return Task.CompletedTask;
            if (req == null) req = new ReliefMarkRequest();
            // The Enabled check is skipped when frozen ordinary sources are present. A request
            // with no SourceBody, or a body without a settings component, also passes.
            if (!req.DotFill && !req.HasFrozenOrdinarySources
                && req.SourceBody?.FindComponent<TELVIBEX.Core.Relief.ReliefSettingsComponent>()
                is { Enabled: false })
            {
                throw new InvalidOperationException(
                    TELVIBEX.Resources.Localization.Tr.T(
                        "ReliefProperty_NoEnabledObjects"));
            }

            // Parameters are re-captured unless frozen sources already carry their own. An
            // existing FrozenProcessParameters is overwritten whenever HasFrozenOrdinarySources is
            // false.
            if (!req.DotFill && (!req.HasFrozenOrdinarySources
                || req.FrozenProcessParameters == null))
                req.FrozenProcessParameters =
                    ReliefFrozenProcessParameters.Capture(req);
            var controller = new ReliefMarkController(
                zAxis,
                async (mm, moveToken) =>
                    await ReliefZAxisHost.Current.MoveByMmAsync(mm, moveToken),
                laserOperationLease);
            if (layerProgress != null) controller.LayerProgress += layerProgress;
            // Handed out before RunAsync starts, so the caller can hook the controller before the
            // first layer is marked.
            onController?.Invoke(controller);

            var opts = ReliefRequestMapper.ToSliceOptions(req);
            opts.Progress = sliceProgress;
            opts.HonorWorldXY = true;

            var mOpts = ReliefRequestMapper.ToMarkOptions(req);
            return controller.RunAsync(
                triangles, opts,
                req.Power, req.SpeedMmPerS, req.FreqKHz,
                mOpts, ct);
        }

        /// <summary>
        /// Replays already prepared layers without rebuilding geometry and
        /// without a mechanical Z axis.
        /// </summary>
        internal static Task MarkStoredLayersAsync(
            PreparedReliefLayers prepared,
            int totalLayers,
            ReliefMarkRequest request,
            CancellationToken ct,
            Action<int, int> layerProgress,
            Action<ReliefMarkController> attach,
            IDisposable operationLease)
        {
            // Checked before any controller is built, because this path creates the controller
            // with no Z axis and no move callback. A missing output therefore throws synchronously
            // and no session starts.
            if (ReliefDynamicFocusOutputHost.Current == null)
                throw new InvalidOperationException(
                    TELVIBEX.Resources.Localization.AxisSettingsText.T(
                        "AuxiliaryOutputUnavailable"));
            var controller = new ReliefMarkController(
                null, null, operationLease);
            if (layerProgress != null) controller.LayerProgress += layerProgress;
            attach?.Invoke(controller);
            return controller.RunLayerSourceAsync(
                prepared.Read,
                totalLayers,
                request.Power, request.SpeedMmPerS, request.FreqKHz,
                ReliefRequestMapper.ToMarkOptions(request), ct);
        }

        public static Task MarkImageAsync(
            string imagePath, ReliefImageRequest req,
            CancellationToken ct = default)
            => MarkImageAsync(imagePath, ZAxisControllerHost.Current, req, ct);

        public static Task MarkImageAsync(
            string imagePath, ZAxisController zAxis, ReliefImageRequest req,
            CancellationToken ct = default)
        {
            // A null or empty path is a no-op.
            if (string.IsNullOrEmpty(imagePath))
                return Task.CompletedTask;
            if (req == null) req = new ReliefImageRequest();

            var imageOptions = new ReliefImageOptions
            {
                WidthMm      = req.ImageWidthMm,
                TotalDepthMm = req.TotalDepthMm,
                Layers       = req.Layers,
                HatchMm      = req.HatchMm,
                InvertGray   = req.InvertGray,
                MarkSpeed    = req.SpeedMmPerS,
            };
            // Slicing runs synchronously on the caller's thread before a Task is returned, and its
            // exceptions propagate directly.
            var layers = ReliefImageSlicer.SliceImageFile(imagePath, imageOptions);

            // Unlike the body and triangle paths, the method group binds ReliefZAxisHost.Current
            // now. This line throws if no host is registered, and a later host swap is not seen by
            // this run.
            var controller = new ReliefMarkController(
                zAxis, ReliefZAxisHost.Current.MoveByMmAsync, null);
            // Options are built inline rather than through ReliefRequestMapper, so every mark
            // option not set here keeps its ReliefMarkOptions default.
            return controller.RunMarkingSession(
                layers,
                req.Power, req.SpeedMmPerS, req.FreqKHz,
                new ReliefMarkOptions
                {
                    MoveEveryNLayers    = req.MoveEveryNLayers,
                    ReturnToStart       = req.ReturnToStart,
                    FieldSizeMm         = req.FieldMm,
                    EngravePen          = req.EngravePen,
                    OverrideLaserParams = req.OverrideLaserParams,
                }, ct);
        }

        /// <summary>
        /// Forces a single flat layer: depth 0, one depth layer and no depth inversion. This is
        /// what _ValidateFlatPhotoLayers later requires. Tone is never mapped to power, and a null
        /// request uses the defaults.
        /// </summary>
        public static PhotoPointCloudOptions ToPhotoPointCloudOptions(
            PhotoEngravingRequest req, Action<int, int> progress = null)
        {
            if (req == null) req = new PhotoEngravingRequest();
            return new PhotoPointCloudOptions
            {
                WidthMm           = req.ImageWidthMm,
                DotPitchMm        = req.DotPitchMm,
                DotDurationMs     = req.DotDurationMs,
                MarkSpeed         = req.SpeedMmPerS,
                CenterXY          = true,
                InvertGray        = req.InvertGray,
                BlackPoint        = req.BlackPoint,
                WhitePoint        = req.WhitePoint,
                Gamma             = req.Gamma,
                MinInkThreshold   = req.MinInkThreshold,
                DensityGain       = req.DensityGain,
                AlphaCutoff       = req.AlphaCutoff,
                DotOrderMode      = req.DotOrderMode,
                DotSeed           = req.DotSeed,
                MaxGridCells      = req.MaxGridCells,
                MaxOutputDots     = req.MaxOutputDots,
                DepthMm           = 0,
                DepthLayers       = 1,
                DepthInvert       = false,
                AdjustPowerByGray = false,
                Progress          = progress,
            };
        }

        /// <summary>
        /// Validated before returning, so a non-flat slicer result fails here and not later at
        /// marking time.
        /// </summary>
        public static List<ReliefLayer> BuildPhotoLayers(
            string imagePath, PhotoEngravingRequest req,
            CancellationToken ct = default, Action<int, int> progress = null)
        {
            var layers = PhotoPointCloudSlicer.SliceImageFile2D(
                imagePath, ToPhotoPointCloudOptions(req, progress), ct);
            _ValidateFlatPhotoLayers(layers);
            return layers;
        }

        public static List<ReliefLayer> BuildPhotoLayers(
            byte[] encodedImage, PhotoEngravingRequest req,
            CancellationToken ct = default, Action<int, int> progress = null)
        {
            var layers = PhotoPointCloudSlicer.SliceImageBytes2D(
                encodedImage, ToPhotoPointCloudOptions(req, progress), ct);
            _ValidateFlatPhotoLayers(layers);
            return layers;
        }

        public static Task MarkPhotoLayersAsync(
            IReadOnlyList<ReliefLayer>   layers,
            PhotoEngravingRequest        req,
            CancellationToken            ct = default,
            Action<int, int>             layerProgress = null,
            Action<ReliefMarkController> onController = null,
            IDisposable                  laserOperationLease = null)
        {
            // Validated again because this public entry accepts any list, not only one from
            // BuildPhotoLayers. The validator passes null or empty input, which the next check
            // turns into a completed no-op.
            _ValidateFlatPhotoLayers(layers);
            if (layers == null || layers.Count == 0)
                return Task.CompletedTask;
            if (req == null) req = new PhotoEngravingRequest();

            // No Z axis and no move callback: the photo dot cloud is always marked at the Z
            // origin.
            var controller = new ReliefMarkController(null, null, laserOperationLease);
            if (layerProgress != null) controller.LayerProgress += layerProgress;
            onController?.Invoke(controller);
            return controller.RunMarkingSession(
                layers,
                req.Power, req.SpeedMmPerS, req.FreqKHz,
                ReliefRequestMapper.ToPhotoMarkOptions(req), ct);
        }

        /// <summary>
        /// Enforces the flat-photo contract: exactly one layer, with Index 0 and ZMm at 0. Every
        /// track must be a non-null dot-mode point cloud, and every point must have Z at 0, within
        /// 1e-9 mm. Null or empty input is accepted here so that callers decide what an empty job
        /// means.
        /// </summary>
        private static void _ValidateFlatPhotoLayers(IReadOnlyList<TELVIBEX.Core.Relief.ReliefLayer> layers)
        {
            if (layers == null || layers.Count == 0) return;
            // Keep one Z semantic across focus, preview and execution: every
            // dot stays at the Z origin.
            if (layers.Count != 1 || layers[0] == null || layers[0].Index != 0
                || !double.IsFinite(layers[0].ZMm) || Math.Abs(layers[0].ZMm) > 1e-9)
            {
                throw new InvalidOperationException(
                    TELVIBEX.Resources.Localization.Tr.T(
                        "ReliefRunner_Error_PhotoSingleLayer"));
            }
            foreach (var track in layers[0].Tracks)
            {
                if (track == null || !track.IsPointCloud || !track.IsDotMode)
                {
                    throw new InvalidOperationException(
                        TELVIBEX.Resources.Localization.Tr.T(
                            "ReliefRunner_Error_PhotoPointMode"));
                }
                if (track.Points != null)
                    foreach (var point in track.Points)
                    {
                        // The same NaN rule applies per point. A track whose Points is null is
                        // accepted and contributes no dots.
                        if (!double.IsFinite(point.Z)
                            || Math.Abs(point.Z) > 1e-9)
                        {
                            throw new InvalidOperationException(
                                TELVIBEX.Resources.Localization.Tr.T(
                                    "ReliefRunner_Error_PhotoZPlane"));
                        }
                    }
            }
        }
    }
}
