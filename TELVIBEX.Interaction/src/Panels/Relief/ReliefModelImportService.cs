/*
 * Loads a 3D source (mesh file, DXF, LAS point cloud or grayscale image) and attaches it to the
 * current document as a body that carries relief settings. Every import path follows the same
 * order: resolve and check the path, read or build the triangles or points, optionally repair,
 * auto-fit and optically adjust them, build the viewport mesh, then attach the body. The
 * asynchronous paths do the heavy work inside Task.Run and carry the result back in a
 * PreparedImport. After resuming, they re-check that the same document is still open and that the
 * captured optical fit is still current before changing anything. AttachMesh and AttachPointCloud
 * are the only places that add bodies, pick layers, centre on the field and update the shared
 * panel view model.
 */
using TELVIBEX.Core;
using TELVIBEX.Core.Components;
using TELVIBEX.Core.Relief;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;
using TELVIBEX.Occt.Helper;
using TELVIBEX.Exchange;
using TELVIBEX.Resources.Localization;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace TELVIBEX.Interaction.Panels.Relief;

/// <summary>按器材内部原点导入网格模型，请求时保持在 XY 视窗平面内。</summary>
public static class ReliefModelImportService
{
    /// <summary>
    /// Adapts the plain-text progress of a workspace importer to the import progress, always at 2
    /// percent.
    /// </summary>
    private sealed class ReadingProgress(IProgress<ReliefModelImportProgress>? progress) : IProgress<string>
    {
        /// <summary>
        /// Null text is tolerated because Report replaces a null text with an empty string.
        /// </summary>
        public void Report(string? text) => ReliefModelImportService.Report(progress, 2, text!);
    }

    /// <summary>
    /// Carries the results of the background step to the continuation. Point-cloud imports fill
    /// Points and the point-cloud fields, and mesh imports fill Triangles. An empty read sets only
    /// Triangles, so the caller reports that no geometry was found.
    /// </summary>
    private sealed class PreparedImport
    {
        public List<(Pnt P1, Pnt P2, Pnt P3)>? Triangles { get; init; }
        public List<Pnt>? Points { get; init; }
        public MeshShape? Mesh { get; init; }
        public CrystalPointCloudComponent? PointCloud { get; init; }
        /// <summary>
        /// A 12-triangle box around the point cloud, used as the body's visible mesh because a
        /// point cloud has no surface of its own.
        /// </summary>
        public List<(Pnt P1, Pnt P2, Pnt P3)>? PointCloudBoxTriangles { get; init; }
        /// <summary>
        /// Axis-aligned bounds ordered as xmin, xmax, ymin, ymax, zmin, zmax, or null when a
        /// coordinate was not finite.
        /// </summary>
        public double[]? Bounds { get; init; }
        public StlMeshRepairResult? Repair { get; init; }
        /// <summary>
        /// Sum of the faces that TriangulationHelper reported as missing across all solid bodies.
        /// It is only non-zero on the workspace-importer path.
        /// </summary>
        public int MissingFaces { get; init; }
        /// <summary>
        /// Auto-fit scale multiplied by the optical adjustment scale. It is null when auto-fit is
        /// off.
        /// </summary>
        public double? FitScale { get; init; }
        public CrystalOpticalImportAdjustment? OpticalAdjustment { get; init; }
    }

    /// <summary>
    /// Synchronous import without progress. It dispatches on the file extension: DXF (point cloud
    /// or triangles), LAS point clouds, and every other extension through ReliefMeshFileReader.
    /// Errors are returned as a failed result instead of being thrown, and running out of memory
    /// gets its own message.
    /// </summary>
    public static ReliefModelImportResult ImportStl(string filePath, bool centerOnField = true,
        ReliefMarkPanelViewModel? viewModel = null, CrystalFitSettings? crystalFit = null,
        int? requestedProcessModeIndex = null)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            return Failed(Tr.T("ReliefImport_Error_StlPathRequired"));

        string fullPath;
        // Path resolution errors, as well as a file that does not exist, are turned into failed
        // results before any reading starts.
        try { fullPath = ReliefMeshFileReader.ResolveModelPath(filePath); }
        catch (Exception ex) { return Failed(string.Format(Tr.T("ReliefImport_Error_StlPathInvalid"), ex.Message)); }
        if (!File.Exists(fullPath))
            return Failed(string.Format(Tr.T("ReliefImport_Error_StlNotFound"), fullPath));

        try
        {
            // The fit settings are validated only when auto-fit is on, so invalid settings that
            // are not in use do not block an import.
            if (crystalFit?.AutoFit == true) crystalFit.Validate();
            // The optical fit is captured before reading, so any change made to it during the
            // import can be detected later through IsOpticalImportFitCurrent.
            var opticalFit = viewModel?.CaptureOpticalImportFit(crystalFit);
            bool isDxf = string.Equals(Path.GetExtension(fullPath), ".dxf", StringComparison.OrdinalIgnoreCase);
            if (isDxf)
            {
                var model = DxfCrystalModelReader.Read(fullPath, null);
                if (model.IsPointCloud)
                {
                    // Auto-fit runs before the optical adjustment, and both act on the same point
                    // list, so the adjustment sees the fitted coordinates.
                    double? fitScale = crystalFit?.AutoFit == true ? crystalFit.Fit(model.Points) : null;
                    var adjustment = opticalFit?.Fit?.Apply(model.Points);
                    // When the adjustment changed the geometry but the captured fit is no longer
                    // current, the import is abandoned rather than attaching geometry built from
                    // outdated settings. A null view model compares as null, not false, so this
                    // check never fires without a view model.
                    if (adjustment?.Changed == true && viewModel?.IsOpticalImportFitCurrent(opticalFit) == false)
                        return Failed(OpticalFocusText.T("ImportFitChanged"));
                    var pointResult = AttachPointCloud(model.Points, fullPath, centerOnField, viewModel);
                    // Lifted nullable arithmetic: fit 0.5 times adjustment scale 0.8 gives 0.4. A
                    // null fit stays null whatever the adjustment scale is, and a missing
                    // adjustment counts as 1.
                    ApplyFitSummary(pointResult, crystalFit, fitScale * (adjustment?.Scale ?? 1));
                    viewModel?.PublishOpticalImportFit(pointResult, opticalFit, adjustment);
                    return pointResult;
                }

                var triangles = model.Triangles;
                // Repair runs on the raw triangles before fitting. Its result is only reported on
                // the returned result.
                var repair = StlMeshRepair.Repair(triangles);
                double? scale = crystalFit?.AutoFit == true ? crystalFit.Fit(triangles) : null;
                var dxfAdjustment = opticalFit?.Fit?.Apply(triangles);
                if (dxfAdjustment?.Changed == true && viewModel?.IsOpticalImportFitCurrent(opticalFit) == false)
                    return Failed(OpticalFocusText.T("ImportFitChanged"));
                var mesh = MeshShape.CreatePrepared(triangles, fullPath);
                // Passes false for grayscale, zero image dimensions and no inversion, because
                // those fields only apply to height-field images.
                var dxfResult = AttachMesh(triangles, fullPath, false, centerOnField, viewModel, 0, 0, false, mesh, CalculateBounds(triangles), requestedProcessModeIndex);
                // Repair is set after attaching because AttachMesh builds a new result object.
                dxfResult.Repair = repair;
                ApplyFitSummary(dxfResult, crystalFit, scale * (dxfAdjustment?.Scale ?? 1));
                viewModel?.PublishOpticalImportFit(dxfResult, opticalFit, dxfAdjustment);
                return dxfResult;
            }

            if (string.Equals(Path.GetExtension(fullPath), ".las", StringComparison.OrdinalIgnoreCase))
            {
                var points = LasCrystalPointReader.Read(fullPath, out _);
                double? fitScale = crystalFit?.AutoFit == true ? crystalFit.Fit(points) : null;
                var adjustment = opticalFit?.Fit?.Apply(points);
                if (adjustment?.Changed == true && viewModel?.IsOpticalImportFitCurrent(opticalFit) == false)
                    return Failed(OpticalFocusText.T("ImportFitChanged"));
                var lasResult = AttachPointCloud(points, fullPath, centerOnField, viewModel);
                ApplyFitSummary(lasResult, crystalFit, fitScale * (adjustment?.Scale ?? 1));
                viewModel?.PublishOpticalImportFit(lasResult, opticalFit, adjustment);
                return lasResult;
            }

            // Any extension other than .dxf and .las, including .stl, is read as a triangle mesh
            // here.
            var loadedTriangles = ReliefMeshFileReader.Read(fullPath);
            var meshRepair = StlMeshRepair.Repair(loadedTriangles);
            double? stlScale = crystalFit?.AutoFit == true ? crystalFit.Fit(loadedTriangles) : null;
            var stlAdjustment = opticalFit?.Fit?.Apply(loadedTriangles);
            if (stlAdjustment?.Changed == true && viewModel?.IsOpticalImportFitCurrent(opticalFit) == false)
                return Failed(OpticalFocusText.T("ImportFitChanged"));
            var stlMesh = MeshShape.CreatePrepared(loadedTriangles, fullPath);
            var stlResult = AttachMesh(loadedTriangles, fullPath, false, centerOnField, viewModel, 0, 0, false,
                stlMesh, CalculateBounds(loadedTriangles), requestedProcessModeIndex);
            stlResult.Repair = meshRepair;
            ApplyFitSummary(stlResult, crystalFit, stlScale * (stlAdjustment?.Scale ?? 1));
            viewModel?.PublishOpticalImportFit(stlResult, opticalFit, stlAdjustment);
            return stlResult;
        }
        catch (OutOfMemoryException) { return Failed(Tr.T("ReliefImport_Error_InsufficientMemory")); }
        catch (Exception ex) { return Failed(string.Format(Tr.T("ReliefImport_Error_StlReadFailed"), ex.Message)); }
    }

    /// <summary>
    /// Asynchronous mesh import without a workspace importer. It reports progress and honours the
    /// auto-fit and process-mode requests.
    /// </summary>
    public static Task<ReliefModelImportResult> ImportStlAsync(
        string filePath, bool centerOnField = true,
        ReliefMarkPanelViewModel? viewModel = null,
        IProgress<ReliefModelImportProgress>? progress = null,
        CrystalFitSettings? crystalFit = null,
        int? requestedProcessModeIndex = null)
        => ImportMeshAsync(filePath, centerOnField, viewModel, progress,
            crystalFit, requestedProcessModeIndex, null);

    /// <summary>
    /// Deep-engraving import through a caller-supplied importer. It always centres on the field,
    /// never auto-fits and forces process mode 0. The importer is checked here because
    /// ImportMeshAsync treats a null importer as the plain relief path.
    /// </summary>
    public static Task<ReliefModelImportResult> ImportDeepEngravingAsync(
        string filePath, IModelImporter importer, ReliefMarkPanelViewModel viewModel,
        IProgress<ReliefModelImportProgress>? progress = null)
    {
        ArgumentNullException.ThrowIfNull(importer);
        return ImportMeshAsync(filePath, true, viewModel, progress, null,
            0, importer);
    }

    /// <summary>
    /// Shared asynchronous pipeline. A null workspaceImporter means reading relief files directly.
    /// A non-null one routes the file through the exchange importer, except for .stl files handled
    /// by StlExchanger, which are still read directly.
    /// </summary>
    private static async Task<ReliefModelImportResult> ImportMeshAsync(
        string filePath,
        bool centerOnField,
        ReliefMarkPanelViewModel? viewModel,
        IProgress<ReliefModelImportProgress>? progress,
        CrystalFitSettings? crystalFit,
        int? requestedProcessModeIndex,
        IModelImporter? workspaceImporter)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            return Failed(Tr.T("ReliefImport_Error_StlPathRequired"));
        // The document is captured up front and compared by reference after the background work,
        // so the import fails if the user switched documents in the meantime.
        var document = InteractiveContext.Current?.Document;
        if (document is null)
            return Failed(Tr.T("ReliefImport_Error_DocumentNotReady"));
        string fullPath;
        try
        {
            // Relief reads go through ReliefMeshFileReader's own path resolution, while importer
            // reads only use the full path.
            fullPath = workspaceImporter is null
                ? ReliefMeshFileReader.ResolveModelPath(filePath)
                : Path.GetFullPath(filePath);
        }
        catch (Exception ex) { return Failed(string.Format(Tr.T("ReliefImport_Error_StlPathInvalid"), ex.Message)); }
        if (!File.Exists(fullPath))
            return Failed(string.Format(Tr.T("ReliefImport_Error_StlNotFound"), fullPath));

        try
        {
            if (crystalFit?.AutoFit == true)
                crystalFit.Validate();
            var opticalFit = viewModel?.CaptureOpticalImportFit(crystalFit);
            string extension = Path.GetExtension(fullPath);
            bool isDxf = string.Equals(extension, ".dxf", StringComparison.OrdinalIgnoreCase);
            // The exchange DXF importer is used only for direct DXF reads in process mode 0. In
            // other modes the DXF goes through DxfCrystalModelReader.
            var surfaceDxf = workspaceImporter is null && isDxf && requestedProcessModeIndex == 0
                ? ExchangeRegistry.FindExchanger<IBodyImporter>("dxf") as DxfExchanger
                : null;
            // STL files given to StlExchanger skip the exchange request and take the direct
            // streaming reader with its finer progress.
            bool readStlDirectly = workspaceImporter is StlExchanger
                && extension.Equals(".stl", StringComparison.OrdinalIgnoreCase);
            // An exchange request is built only when an exchanger will run: either a workspace
            // importer that is not reading STL directly, or the surface DXF importer.
            var request = (workspaceImporter is null || readStlDirectly) && surfaceDxf is null
                ? null
                : new ModelImportRequest(fullPath, null, default,
                    ModelImportBodyDefaults.Capture(document),
                    progress is null ? null : new ReadingProgress(progress));
            Report(progress, 2, Tr.T("ReliefImport_Progress_ReadingStl"));

            // Reading, repair, fitting and mesh building all run on the thread pool. Only the
            // attach step below touches the document.
            PreparedImport prepared = await Task.Run(() =>
            {
                int missingFaces = 0;
                ModelImportResult? imported = null;
                if (request is not null)
                {
                    // The exchange import runs inside a detached geometry preview scope, which is
                    // disposed as soon as the import returns.
                    using var preview = CoreContext.Current.MessageHandler
                        .BeginDetachedGeometryPreview();
                    imported = workspaceImporter is not null
                        ? workspaceImporter.Import(request)
                        : surfaceDxf!.TryImportSpatialModel(request);
                }
                List<(Pnt P1, Pnt P2, Pnt P3)> loadedTriangles;
                // If the surface DXF importer returns null, this condition is false and the file
                // falls through to DxfCrystalModelReader below. For a workspace importer, a null
                // result reaches ReadWorkspaceTriangles, which throws.
                if (imported is not null || workspaceImporter is not null && !readStlDirectly)
                {
                    loadedTriangles = ReadWorkspaceTriangles(imported, request!, out missingFaces);
                }
                else if (isDxf)
                {
                    var model = DxfCrystalModelReader.Read(fullPath, (done, total) =>
                    {
                        // Streaming maps to 3 to 42 percent. For example, done 50 of total 100
                        // gives 3 + round(19.5) = 23, because Math.Round rounds halves to even.
                        // Max(1, total) avoids dividing by zero when the total is unknown.
                        int percent = 3 + (int)Math.Round(done * 39.0 / Math.Max(1L, total));
                        Report(progress, percent, Tr.T("ReliefImport_Progress_StreamingStl"));
                    });
                    // Point-cloud DXFs skip repair and mesh building and return the point fields,
                    // with the bounding-box mesh standing in for a surface.
                    if (model.IsPointCloud)
                    {
                        var points = model.Points;
                        double? fitScale = crystalFit?.AutoFit == true
                            ? crystalFit.Fit(points) : null;
                        var adjustment = opticalFit?.Fit?.Apply(points);
                        double[] pointBounds = CrystalPointCloudComponent.Bounds(points);
                        var boxTriangles = CreateBoundingBoxTriangles(pointBounds);
                        return new PreparedImport
                        {
                            Points = points,
                            Bounds = pointBounds,
                            PointCloudBoxTriangles = boxTriangles,
                            Mesh = MeshShape.CreatePrepared(boxTriangles, fullPath),
                            PointCloud = CrystalPointCloudComponent.Create(points, fullPath),
                            FitScale = fitScale * (adjustment?.Scale ?? 1),
                            OpticalAdjustment = adjustment
                        };
                    }
                    loadedTriangles = model.Triangles;
                }
                else if (string.Equals(extension, ".las", StringComparison.OrdinalIgnoreCase))
                {
                    var points = LasCrystalPointReader.Read(fullPath, out _, (done, total) =>
                    {
                        int percent = 3 + (int)Math.Round(done * 39.0 / Math.Max(1L, total));
                        Report(progress, percent, Tr.T("ReliefImport_Progress_StreamingStl"));
                    });
                    double? fitScale = crystalFit?.AutoFit == true ? crystalFit.Fit(points) : null;
                    var adjustment = opticalFit?.Fit?.Apply(points);
                    double[] pointBounds = CrystalPointCloudComponent.Bounds(points);
                    var boxTriangles = CreateBoundingBoxTriangles(pointBounds);
                    return new PreparedImport
                    {
                        Points = points,
                        Bounds = pointBounds,
                        PointCloudBoxTriangles = boxTriangles,
                        Mesh = MeshShape.CreatePrepared(boxTriangles, fullPath),
                        PointCloud = CrystalPointCloudComponent.Create(points, fullPath),
                        FitScale = fitScale * (adjustment?.Scale ?? 1),
                        OpticalAdjustment = adjustment
                    };
                }
                else
                {
                    loadedTriangles = ReliefMeshFileReader.Read(fullPath, (done, total) =>
                    {
                        int percent = 3 + (int)Math.Round(done * 39.0 / Math.Max(1L, total));
                        Report(progress, percent, Tr.T("ReliefImport_Progress_StreamingStl"));
                    });
                }
                // An empty mesh returns early with only Triangles set, and the caller turns that
                // into the no-geometry error.
                if (loadedTriangles.Count == 0)
                    return new PreparedImport { Triangles = loadedTriangles };

                StlMeshRepairResult? repair = null;
                // Repair applies to direct reads and to exchange-imported STL or OBJ files.
                // Triangles tessellated from other exchange formats are left as they are.
                if (workspaceImporter is null
                    || extension.Equals(".stl", StringComparison.OrdinalIgnoreCase)
                    || extension.Equals(".obj", StringComparison.OrdinalIgnoreCase))
                {
                    Report(progress, 44, Tr.T("ReliefImport_Progress_RepairingStl"));
                    repair = StlMeshRepair.Repair(loadedTriangles);
                }
                // Fitting and the optical adjustment run after repair, so both see the repaired
                // triangles. Bounds are then taken from the adjusted geometry.
                double? scale = crystalFit?.AutoFit == true
                    ? crystalFit.Fit(loadedTriangles) : null;
                var adjustmentMesh = opticalFit?.Fit?.Apply(loadedTriangles);
                double[]? bounds = CalculateBounds(loadedTriangles);
                Report(progress, 54, Tr.T("ReliefImport_Progress_BuildingViewportMesh"));
                var mesh = MeshShape.CreatePrepared(loadedTriangles, fullPath,
                    (done, total) =>
                    {
                        // Mesh building maps to 54 to 92 percent. For example, done 1 of total 2
                        // gives 54 + 19 = 73.
                        int percent = 54 + (int)Math.Round(done * 38.0 / Math.Max(1, total));
                        Report(progress, percent, Tr.T("ReliefImport_Progress_BuildingViewportMesh"));
                    });
                return new PreparedImport
                {
                    Triangles = loadedTriangles,
                    Mesh = mesh,
                    Bounds = bounds,
                    Repair = repair,
                    MissingFaces = missingFaces,
                    FitScale = scale * (adjustmentMesh?.Scale ?? 1),
                    OpticalAdjustment = adjustmentMesh
                };
            });

            // First freshness check, made right after the background work and before reporting the
            // attach step.
            if (prepared.OpticalAdjustment?.Changed == true
                && viewModel?.IsOpticalImportFitCurrent(opticalFit) == false)
                return Failed(OpticalFocusText.T("ImportFitChanged"));
            // Only point-cloud results set Points, so this branch separates them from meshes.
            if (prepared.Points is not null && prepared.Points.Count > 0)
            {
                Report(progress, 94, Tr.T("ReliefImport_Progress_AttachingDocument"));
                // Yielding lets pending work on the calling context run before the document is
                // checked and changed. The document identity and the fit are checked again
                // afterwards.
                await Task.Yield();
                if (!ReferenceEquals(document, InteractiveContext.Current?.Document))
                    return Failed(Tr.T("SurfaceGuide_ImportDocumentChanged"));
                if (prepared.OpticalAdjustment?.Changed == true
                    && viewModel?.IsOpticalImportFitCurrent(opticalFit) == false)
                    return Failed(OpticalFocusText.T("ImportFitChanged"));
                var pointResult = AttachPointCloud(prepared.Points, fullPath, centerOnField,
                    viewModel, prepared.Bounds, prepared.Mesh, prepared.PointCloud, prepared.PointCloudBoxTriangles);
                ApplyFitSummary(pointResult, crystalFit, prepared.FitScale);
                viewModel?.PublishOpticalImportFit(pointResult, opticalFit, prepared.OpticalAdjustment);
                Report(progress, pointResult.Success ? 100 : 0,
                    Tr.T(pointResult.Success ? "ThreeD_Status_ImportComplete" : "ThreeD_Status_ImportFailed"));
                return pointResult;
            }

            // Importer errors use the exchange wording, while direct reads use the relief wording.
            if (prepared.Triangles is null || prepared.Triangles.Count == 0)
                return Failed(Tr.T(workspaceImporter is null
                    ? "ReliefImport_Error_StlNoTriangles"
                    : "Exchange_MeshNoGeometry"));
            if (prepared.Mesh is null)
                return Failed(Tr.T(workspaceImporter is null
                    ? "ReliefImport_Error_StlMeshBuildFailed"
                    : "Exchange_MeshNoGeometry"));

            Report(progress, 94, Tr.T("ReliefImport_Progress_AttachingDocument"));
            await Task.Yield();
            if (!ReferenceEquals(document, InteractiveContext.Current?.Document))
                return Failed(Tr.T("SurfaceGuide_ImportDocumentChanged"));
            if (prepared.OpticalAdjustment?.Changed == true
                && viewModel?.IsOpticalImportFitCurrent(opticalFit) == false)
                return Failed(OpticalFocusText.T("ImportFitChanged"));
            // Workspace-importer imports are flagged as deep-engraving sources, which names the
            // body and puts it on the active layer.
            var result = AttachMesh(prepared.Triangles, fullPath, false, centerOnField, viewModel,
                0, 0, false, prepared.Mesh, prepared.Bounds, requestedProcessModeIndex,
                workspaceImporter is not null);
            result.Repair = prepared.Repair;
            // Missing faces only trigger a warning, and only when the body was attached.
            if (result.Success && prepared.MissingFaces > 0)
                Messages.Warning(string.Format(Tr.T("Drawing_DeepEngravingMissingFaces"),
                    prepared.MissingFaces));
            ApplyFitSummary(result, crystalFit, prepared.FitScale);
            viewModel?.PublishOpticalImportFit(result, opticalFit, prepared.OpticalAdjustment);
            Report(progress, result.Success ? 100 : 0,
                Tr.T(result.Success ? "ThreeD_Status_ImportComplete" : "ThreeD_Status_ImportFailed"));
            return result;
        }
        catch (OutOfMemoryException) { return Failed(Tr.T("ReliefImport_Error_InsufficientMemory")); }
        catch (Exception ex) { return Failed(string.Format(Tr.T("ReliefImport_Error_StlReadFailed"), ex.Message)); }
    }

    /// <summary>
    /// Flattens the bodies of an exchange import into world-space triangles. It enforces the
    /// request's triangle limit across all bodies combined and counts faces that triangulation
    /// reported as missing.
    /// </summary>
    private static List<(Pnt P1, Pnt P2, Pnt P3)> ReadWorkspaceTriangles(
        ModelImportResult? result, ModelImportRequest request, out int missingFaces)
    {
        missingFaces = 0;
        // A failed or null result is turned into an exception carrying the first fatal diagnostic
        // message, or a generic rejection text. The exception reaches the caller's catch as a read
        // failure.
        if (result?.Success != true)
            throw new InvalidDataException(
                result?.Diagnostics.FirstOrDefault(d => d.Severity == ModelImportDiagnosticSeverity.Fatal)
                    ?.Message ?? Tr.T("Exchange_ImportRejected"));
        var triangles = new List<(Pnt, Pnt, Pnt)>();
        int missing = 0;
        foreach (var body in result.Bodies)
        {
            // The remaining budget shrinks as bodies are added. For example, a limit of 1000 with
            // 700 triangles already collected leaves 300 for this body.
            int remaining = request.Limits.MaximumTriangleCount - triangles.Count;
            IndexedMesh? indexed = null;
            // Mesh bodies supply their indexed mesh directly. Solids are read from their stored
            // binary BRep data and triangulated within the vertex and remaining triangle limits.
            if (body.Shape is MeshShape mesh && mesh.TryGetIndexedMesh(out var source))
                indexed = source;
            else if (body.Shape is Solid solid)
            {
                using var shape = BRepExchange.ReadBinary(solid.Data);
                var data = TriangulationHelper.GetReliefTriangulation(
                    shape, request.Limits.MaximumVertexCount, remaining, out missing);
                // The out parameter is overwritten for each solid, so it is added to the running
                // total here.
                missingFaces += missing;
                if (data is not null)
                    indexed = new IndexedMesh(data.Vertices, data.Indices);
            }
            // Bodies of other shape types, and solids that produced no triangulation, are skipped.
            if (indexed is null)
                continue;
            // Validation is done against the remaining budget, not the whole limit, so the
            // combined triangle count stays within the request's limit.
            indexed.Validate(request.Limits.MaximumVertexCount, remaining);

            // Vertices are moved into world space by each body's own transformation, because the
            // triangles are merged into one list.
            var transform = body.GetTransformation();
            var vertices = indexed.Vertices;
            var indices = indexed.Indices;
            // Indices are read in groups of three, one group per triangle.
            for (int i = 0; i < indices.Length; i += 3)
            {
                triangles.Add((
                    vertices[indices[i]].Transformed(transform),
                    vertices[indices[i + 1]].Transformed(transform),
                    vertices[indices[i + 2]].Transformed(transform)));
            }
        }
        return triangles;
    }

    /// <summary>
    /// Synchronous grayscale import. It builds a height-field mesh from the image at the given
    /// width and depth. Grayscale meshes are always centred on the field.
    /// </summary>
    public static ReliefModelImportResult ImportGrayscale(string filePath, double widthMm, double depthMm,
        bool invert, ReliefMarkPanelViewModel? viewModel = null)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            return Failed(Tr.T("ReliefImport_Error_GrayscalePathRequired"));

        string fullPath;
        try { fullPath = Path.GetFullPath(filePath); }
        catch (Exception ex) { return Failed(string.Format(Tr.T("ReliefImport_Error_GrayscalePathInvalid"), ex.Message)); }
        if (!File.Exists(fullPath))
            return Failed(string.Format(Tr.T("ReliefImport_Error_GrayscaleNotFound"), fullPath));

        try
        {
            // Reading and meshing errors both end in the grayscale read-failure message.
            var grayscaleTriangles = ReliefImageMesher.BuildFromFile(fullPath,
                widthMm, depthMm, invert, 400);
            var grayscaleMesh = MeshShape.CreatePrepared(grayscaleTriangles, fullPath);
            return AttachMesh(grayscaleTriangles, fullPath, true, true, viewModel,
                widthMm, depthMm, invert, grayscaleMesh, CalculateBounds(grayscaleTriangles));
        }
        catch (Exception ex) { return Failed(string.Format(Tr.T("ReliefImport_Error_GrayscaleReadFailed"), ex.Message)); }
    }

    /// <summary>
    /// Asynchronous grayscale import. It follows the same order as ImportMeshAsync, with no
    /// fitting, repair or optical checks.
    /// </summary>
    public static async Task<ReliefModelImportResult> ImportGrayscaleAsync(string filePath,
        double widthMm, double depthMm, bool invert, ReliefMarkPanelViewModel? viewModel = null,
        IProgress<ReliefModelImportProgress>? progress = null)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            return Failed(Tr.T("ReliefImport_Error_GrayscalePathRequired"));
        var expectedDocument = InteractiveContext.Current?.Document;
        if (expectedDocument is null)
            return Failed(Tr.T("ReliefImport_Error_DocumentNotReady"));

        string fullPath;
        try { fullPath = Path.GetFullPath(filePath); }
        catch (Exception ex) { return Failed(string.Format(Tr.T("ReliefImport_Error_GrayscalePathInvalid"), ex.Message)); }
        if (!File.Exists(fullPath))
            return Failed(string.Format(Tr.T("ReliefImport_Error_GrayscaleNotFound"), fullPath));

        try
        {
            Report(progress, 3, Tr.T("ReliefImport_Progress_ReadingGrayscale"));
            var prepared = await Task.Run(() =>
            {
                var loaded = ReliefImageMesher.BuildFromFile(fullPath, widthMm, depthMm, invert, 400);
                if (loaded.Count == 0)
                    return new PreparedImport { Triangles = loaded };
                double[]? imageBounds = CalculateBounds(loaded);
                Report(progress, 52, Tr.T("ReliefImport_Progress_BuildingHeightFieldMesh"));
                var imageMesh = MeshShape.CreatePrepared(loaded, fullPath,
                    (done, total) =>
                    {
                        // Height-field mesh building maps to 52 to 92 percent.
                        int percent = 52 + (int)Math.Round(done * 40.0 / Math.Max(1, total));
                        Report(progress, percent, Tr.T("ReliefImport_Progress_BuildingHeightFieldMesh"));
                    });
                return new PreparedImport
                {
                    Triangles = loaded,
                    Mesh = imageMesh,
                    Bounds = imageBounds
                };
            });
            if (prepared.Triangles is null || prepared.Triangles.Count == 0)
                return Failed(Tr.T("ReliefImport_Error_GrayscaleNoMesh"));
            if (prepared.Mesh is null)
                return Failed(Tr.T("ReliefImport_Error_GrayscaleMeshBuildFailed"));

            Report(progress, 94, Tr.T("ReliefImport_Progress_AttachingDocument"));
            await Task.Yield();
            // The import fails if another document became active while the mesh was being built.
            if (!ReferenceEquals(expectedDocument, InteractiveContext.Current?.Document))
                return Failed(Tr.T("SurfaceGuide_ImportDocumentChanged"));
            var result = AttachMesh(prepared.Triangles, fullPath, true, true, viewModel,
                widthMm, depthMm, invert, prepared.Mesh, prepared.Bounds);
            Report(progress, result.Success ? 100 : 0,
                Tr.T(result.Success ? "ThreeD_Status_ImportComplete" : "ThreeD_Status_ImportFailed"));
            return result;
        }
        catch (Exception ex) { return Failed(string.Format(Tr.T("ReliefImport_Error_GrayscaleReadFailed"), ex.Message)); }
    }

    /// <summary>
    /// Adds a triangle mesh to the current document as a body with relief settings and records it
    /// in the view model. The view model defaults to the shared instance. On any failure the view
    /// model's loaded triangles and linked body are cleared.
    /// </summary>
    public static ReliefModelImportResult AttachMesh(
        IReadOnlyList<(Pnt P1, Pnt P2, Pnt P3)> triangles, string sourcePath, bool grayscale,
        bool centerOnField, ReliefMarkPanelViewModel? viewModel = null,
        double imageWidthMm = 0, double imageDepthMm = 0, bool imageInvert = false,
        TELVIBEX.Core.Shapes.MeshShape? preparedMesh = null, double[]? knownBounds = null,
        int? requestedProcessModeIndex = null,
        bool isDeepEngravingSource = false)
    {
        viewModel ??= ReliefMarkPanelViewModel.Shared;
        // Empty input also clears the view model, so the panel does not keep a previous model
        // linked.
        if (triangles == null || triangles.Count == 0)
        {
            viewModel.SetLoadedTriangles(null, null);
            viewModel.SetLinkedBody(null);
            return Failed(grayscale
                ? Tr.T("ReliefImport_Error_GrayscaleNoMesh")
                : Tr.T("ReliefImport_Error_StlNoTriangles"));
        }

        var context = InteractiveContext.Current;
        var document = context?.Document;
        if (document is null)
            return Failed(Tr.T("ReliefImport_Error_DocumentNotReady"));

        try
        {
            // An explicit process mode overrides the view model's current mode.
            // ImportDeepEngravingAsync passes 0.
            int processMode = requestedProcessModeIndex ?? viewModel.ProcessModeIndex;
            // A List is reused as it is, and any other read-only list is copied into a new one.
            var triangleList = triangles as List<(Pnt P1, Pnt P2, Pnt P3)>
                ?? new List<(Pnt P1, Pnt P2, Pnt P3)>(triangles);
            // The mesh is built here only when the caller did not supply one. CreatePrepared may
            // return null, which is reported as a build failure.
            var mesh = preparedMesh ?? MeshShape.CreatePrepared(triangleList, sourcePath);
            if (mesh is null)
            {
                viewModel.SetLoadedTriangles(null, null);
                viewModel.SetLinkedBody(null);
                return Failed(Tr.T("ReliefImport_Error_ModelMeshBuildFailed"));
            }

            // The triangles are registered with the view model before the body exists, and the
            // body link is set only after the body was added.
            viewModel.SetLoadedTriangles(triangleList, Path.GetFileName(sourcePath), knownBounds);
            viewModel.ConfigureImportedModelSource(grayscale, processMode);
            if (grayscale)
            {
                // Image parameters are stored on the mesh only for grayscale sources.
                mesh.ImageWidthMm = imageWidthMm;
                mesh.ImageDepthMm = imageDepthMm;
                mesh.ImageInvert = imageInvert;
            }

            var body = Body.Create(mesh);
            var relief = new ReliefSettingsComponent
            {
                IsDeepEngravingSource = isDeepEngravingSource
            };
            // The second argument is true only for non-grayscale models in process mode 0.
            viewModel.SeedNewComponent(relief, !grayscale && processMode == 0);
            body.AddComponent(relief);

            var layers = document.Layers;
            // Deep-engraving bodies get a localized name and the active layer. All other bodies go
            // to the shared 3D model layer.
            if (isDeepEngravingSource)
            {
                body.Name = $"{Tr.T("Opt_Tree_Engrave")} {Path.GetFileNameWithoutExtension(sourcePath)}";
                body.Layer = layers.ActiveLayer;
            }
            else if (layers != null)
            {
                string localizedLayerName = Tr.T("ReliefImport_Layer_3DModel");
                // The layer is matched by its localized name or by either fixed name, so a layer
                // created under another UI language is reused.
                Layer? layer = layers.FirstOrDefault(layer =>
                    layer.Name == localizedLayerName
                    || layer.Name == "3D 模型"
                    || layer.Name == "3D Model");
                if (layer is null)
                {
                    layer = new Layer
                    {
                        Name = localizedLayerName,
                        PresentationMode = TELVIBEX.Core.PresentationMode.Full
                    };
                    layers.Add(layer);
                }
                else
                {
                    // A matched layer is renamed to the current localized name.
                    layer.Name = localizedLayerName;
                }
                // Full presentation is forced on the layer every time, even if it was changed
                // before.
                layer.PresentationMode = TELVIBEX.Core.PresentationMode.Full;
                body.Layer = layer;
            }

            if (centerOnField)
            {
                if (IsValidBounds(knownBounds))
                {
                    // The XY centre of the bounds is moved to the origin and Z is kept. For
                    // example, x from 10 to 30 and y from -4 to 6 give a position of (-20, -1, 0).
                    body.Position = new Pnt(
                        -(knownBounds![0] + knownBounds[1]) * 0.5,
                        -(knownBounds[2] + knownBounds[3]) * 0.5,
                        0);
                }
                else if (mesh.TryGetLocalBounds(out double xMin, out double xMax,
                    out double yMin, out double yMax, out _, out _))
                {
                    // Without valid known bounds, the mesh's own local bounds are used for the
                    // same centring.
                    body.Position = new Pnt(
                        -(xMin + xMax) * 0.5,
                        -(yMin + yMax) * 0.5,
                        0);
                }
            }

            // The body is added and the undo step committed before the view model is linked to it.
            document.Add(body);
            context!.UndoHandler?.Commit();
            document.MarkAsUnsaved();
            viewModel.SetLinkedBody(body);
            // Selection and zoom come last, once the body is already part of the document.
            ShowImportedBody(context, body);
            return new ReliefModelImportResult
            {
                Success = true,
                Body = body,
                TriangleCount = triangleList.Count
            };
        }
        catch (Exception ex)
        {
            viewModel.SetLoadedTriangles(null, null);
            viewModel.SetLinkedBody(null);
            return Failed(string.Format(Tr.T("ReliefImport_Error_AttachFailed"), ex.Message));
        }
    }

    /// <summary>
    /// Adds a point cloud as a body whose visible shape is the cloud's bounding box mesh, with the
    /// points held in a point-cloud component. Process mode 1 is always used and continuous dot
    /// scanning is turned off. Bounds, box and mesh prepared in the background are reused when
    /// supplied.
    /// </summary>
    public static ReliefModelImportResult AttachPointCloud(
        IReadOnlyList<Pnt> points, string sourcePath, bool centerOnField,
        ReliefMarkPanelViewModel? viewModel = null, double[]? knownBounds = null,
        MeshShape? preparedMesh = null, CrystalPointCloudComponent? preparedPointCloud = null,
        List<(Pnt P1, Pnt P2, Pnt P3)>? preparedBoxTriangles = null)
    {
        viewModel ??= ReliefMarkPanelViewModel.Shared;
        if (points == null || points.Count == 0)
            return Failed(Tr.T("ReliefImport_Error_StlNoTriangles"));
        var context = InteractiveContext.Current;
        var document = context?.Document;
        if (document is null)
            return Failed(Tr.T("ReliefImport_Error_DocumentNotReady"));
        try
        {
            var pointList = points as List<Pnt> ?? new List<Pnt>(points);
            // Missing bounds are computed from the points, so centring below always has bounds to
            // use.
            knownBounds ??= CrystalPointCloudComponent.Bounds(pointList);
            // Invalid bounds make CreateBoundingBoxTriangles throw, and the catch turns that into
            // an attach failure.
            var boxTriangles = preparedBoxTriangles ?? CreateBoundingBoxTriangles(knownBounds);
            var mesh = preparedMesh ?? MeshShape.CreatePrepared(boxTriangles, sourcePath);
            if (mesh is null)
                return Failed(Tr.T("ReliefImport_Error_ModelMeshBuildFailed"));
            var body = Body.Create(mesh);
            body.AddComponent(preparedPointCloud ?? CrystalPointCloudComponent.Create(pointList, sourcePath));
            var relief = new ReliefSettingsComponent();
            // Point clouds always configure process mode 1, whatever mode was requested.
            viewModel.ConfigureImportedModelSource(false, 1);
            viewModel.SeedComponent(relief);
            // Continuous dot scanning is set after seeding, so seeding cannot turn it back on.
            relief.DotScanContinuous = false;
            body.AddComponent(relief);
            // Layers come from the core context here, not from the document.
            var layers = CoreContext.Current?.Layers;
            if (layers != null)
            {
                string localizedLayerName = Tr.T("ReliefImport_Layer_3DModel");
                var layer = layers.FirstOrDefault(item => item.Name == localizedLayerName || item.Name == "3D 模型" || item.Name == "3D Model")
                    ?? new Layer { Name = localizedLayerName, PresentationMode = TELVIBEX.Core.PresentationMode.Full };
                // The search is repeated. A layer that already exists matches the same reference
                // and is not added again, while a newly created one differs and is added. Unlike
                // AttachMesh, an existing layer keeps its name and presentation mode.
                if (!ReferenceEquals(layers.FirstOrDefault(item => item.Name == localizedLayerName || item.Name == "3D 模型" || item.Name == "3D Model"), layer))
                    layers.Add(layer);
                body.Layer = layer;
            }
            // Centres the XY midpoint of the bounds on the origin and puts the body at Z 0.
            if (centerOnField)
                body.Position = new Pnt(-(knownBounds![0] + knownBounds[1]) * .5, -(knownBounds[2] + knownBounds[3]) * .5, 0);
            document.Add(body);
            context!.UndoHandler?.Commit();
            document.MarkAsUnsaved();
            // The view model receives the points, bounds and box triangles only after the body is
            // in the document.
            viewModel.SetLoadedPointCloud(pointList, Path.GetFileName(sourcePath), knownBounds, boxTriangles);
            viewModel.SetLinkedBody(body);
            ShowImportedBody(context, body);
            return new ReliefModelImportResult { Success = true, Body = body, TriangleCount = 0, PointCount = pointList.Count };
        }
        catch (Exception ex)
        {
            viewModel.SetLoadedTriangles(null, null);
            viewModel.SetLinkedBody(null);
            return Failed(string.Format(Tr.T("ReliefImport_Error_AttachFailed"), ex.Message));
        }
    }


    /// <summary>
    /// Refreshes the workspace, selects the new body on its own and zooms to fit. Each step has its
    /// own try block, so a failure in one does not stop the others or the import.
    /// </summary>
    private static void ShowImportedBody(InteractiveContext? context, Body? body)
    {
        var workspace = context?.WorkspaceController;
        if (workspace is null || body is null)
            return;
        try { workspace.Invalidate(false, false); } catch { }
        try { workspace.Selection?.SelectEntity(body, SelectionManager.SelectionMode.Exclusive); } catch { }
        try
        {
            // The context's viewport controller is preferred, and the workspace's active view is
            // used otherwise.
            var viewport = context!.ViewportController ?? workspace.ActiveViewControlller;
            if (viewport is null) return;
            viewport.ZoomFitAll();
        }
        catch { }
    }

    /// <summary>
    /// Stores the combined fit scale on the result and, when there is one, a localized summary of
    /// the crystal size, margin and scale as a percentage.
    /// </summary>
    private static void ApplyFitSummary(
        ReliefModelImportResult result, CrystalFitSettings? settings, double? scale)
    {
        result.CrystalFitScale = scale;
        // A non-null scale implies auto-fit was on, which in turn implies settings were supplied.
        // A scale of 0.4 is shown as 40.
        if (scale is not null)
            result.FitSummary = string.Format(
                Tr.T("CrystalFit_ImportSummary"),
                settings!.SizeX, settings.SizeY, settings.SizeZ,
                settings.Margin, scale.Value * 100);
    }

    /// <summary>
    /// Builds a failed result. A null message falls back to the localized unknown-error text.
    /// </summary>
    private static ReliefModelImportResult Failed(string error)
    {
        return new ReliefModelImportResult
        {
            Success = false,
            Error = error ?? Tr.T("ReliefImport_Error_Unknown")
        };
    }

    /// <summary>
    /// Clamps the percentage to the range 0 to 100 and replaces null text with an empty string
    /// before reporting. It does nothing when no progress sink was given.
    /// </summary>
    private static void Report(IProgress<ReliefModelImportProgress>? progress, int percent, string text)
    {
        progress?.Report(new ReliefModelImportProgress
        {
            Percent = Math.Max(0, Math.Min(100, percent)),
            Text = text ?? ""
        });
    }

    /// <summary>
    /// Returns axis-aligned bounds as xmin, xmax, ymin, ymax, zmin, zmax. It returns null for empty
    /// input or when any vertex has a non-finite coordinate.
    /// </summary>
    private static double[]? CalculateBounds(IReadOnlyList<(Pnt P1, Pnt P2, Pnt P3)> triangles)
    {
        if (triangles == null || triangles.Count == 0)
            return null;

        // The minima start at the largest double and the maxima at the smallest, so the first
        // vertex sets all six values.
        double xmin = double.MaxValue, ymin = double.MaxValue, zmin = double.MaxValue;
        double xmax = double.MinValue, ymax = double.MinValue, zmax = double.MinValue;
        foreach (var triangle in triangles)
        {
            Expand(triangle.P1, ref xmin, ref xmax, ref ymin, ref ymax, ref zmin, ref zmax);
            Expand(triangle.P2, ref xmin, ref xmax, ref ymin, ref ymax, ref zmin, ref zmax);
            Expand(triangle.P3, ref xmin, ref xmax, ref ymin, ref ymax, ref zmin, ref zmax);
        }
        // A non-finite vertex sets all six values to NaN. Later comparisons with NaN are always
        // false, so the NaN survives to this check.
        if (!double.IsFinite(xmin) || !double.IsFinite(xmax)
            || !double.IsFinite(ymin) || !double.IsFinite(ymax)
            || !double.IsFinite(zmin) || !double.IsFinite(zmax))
            return null;

        return new[] { xmin, xmax, ymin, ymax, zmin, zmax };
    }

    /// <summary>
    /// Builds a closed box of 12 triangles from valid bounds. It throws InvalidDataException for
    /// invalid bounds.
    /// </summary>
    private static List<(Pnt P1, Pnt P2, Pnt P3)> CreateBoundingBoxTriangles(double[] bounds)
    {
        if (!IsValidBounds(bounds))
            throw new InvalidDataException("Point-cloud bounds are invalid.");

        double xMin = bounds![0], xMax = bounds[1],
            yMin = bounds[2], yMax = bounds[3],
            zMin = bounds[4], zMax = bounds[5];
        // Any axis narrower than 1e-6 is widened to 0.001 so the box never has zero thickness. For
        // example, a flat cloud with every z at 5 gets zMax = 5.001.
        const double minimumSpan = 0.001;
        if (xMax - xMin < 1e-6) xMax = xMin + minimumSpan;
        if (yMax - yMin < 1e-6) yMax = yMin + minimumSpan;
        if (zMax - zMin < 1e-6) zMax = zMin + minimumSpan;

        var p000 = new Pnt(xMin, yMin, zMin);
        var p100 = new Pnt(xMax, yMin, zMin);
        var p010 = new Pnt(xMin, yMax, zMin);
        var p110 = new Pnt(xMax, yMax, zMin);
        var p001 = new Pnt(xMin, yMin, zMax);
        var p101 = new Pnt(xMax, yMin, zMax);
        var p011 = new Pnt(xMin, yMax, zMax);
        var p111 = new Pnt(xMax, yMax, zMax);
        // Two triangles per face: bottom, top, y-min, y-max, x-min and x-max. Each is wound
        // counter-clockwise as seen from outside, so its normal points out of the box.
        ReadOnlySpan<(Pnt, Pnt, Pnt)> box =
        [
            (p000, p110, p100), (p000, p010, p110),
            (p001, p101, p111), (p001, p111, p011),
            (p000, p100, p101), (p000, p101, p001),
            (p010, p011, p111), (p010, p111, p110),
            (p000, p001, p011), (p000, p011, p010),
            (p100, p110, p111), (p100, p111, p101)
        ];
        var list = new List<(Pnt P1, Pnt P2, Pnt P3)>(box.Length);
        // The list is sized first and then filled by copying the span into its backing storage,
        // without adding items one by one.
        CollectionsMarshal.SetCount(list, box.Length);
        box.CopyTo(CollectionsMarshal.AsSpan(list));
        return list;
    }
    /// <summary>
    /// Valid bounds have at least six finite values with each minimum no greater than its maximum.
    /// A null array makes the length comparison false.
    /// </summary>
    private static bool IsValidBounds(double[]? bounds)
        => bounds?.Length >= 6 && bounds!.All(double.IsFinite)
           && bounds[0] <= bounds[1] && bounds[2] <= bounds[3] && bounds[4] <= bounds[5];

    /// <summary>
    /// Widens the running bounds by one point. A non-finite point poisons all six values with NaN,
    /// so CalculateBounds returns null.
    /// </summary>
    private static void Expand(Pnt point, ref double xmin, ref double xmax,
        ref double ymin, ref double ymax, ref double zmin, ref double zmax)
    {
        // Checking all three coordinates means an infinite value on any single axis invalidates
        // the whole bounds.
        if (!double.IsFinite(point.X) || !double.IsFinite(point.Y) || !double.IsFinite(point.Z))
        {
            xmin = xmax = ymin = ymax = zmin = zmax = double.NaN;
            return;
        }
        if (point.X < xmin) xmin = point.X;
        if (point.X > xmax) xmax = point.X;
        if (point.Y < ymin) ymin = point.Y;
        if (point.Y > ymax) ymax = point.Y;
        if (point.Z < zmin) zmin = point.Z;
        if (point.Z > zmax) zmax = point.Z;
    }
}
