/*
 * Shows a horizontal slice preview of the selected body in the viewport, places models inside the
 * crystal volume (optionally rescaling the model first), merges several selected bodies into one
 * mesh body also written as an STL file, and runs the optical focus check before marking. The
 * slice display and the merge both move their heavy work to the thread pool with Task.Run. After
 * that work returns, they re-check that the document, body and panel state are unchanged before
 * touching the viewport or the model. The merge holds the shared _modelOperationInProgress flag
 * from its compare-exchange until its finally block, so a second merge started while the flag is
 * set is refused.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using TELVIBEX.Common;
using TELVIBEX.Core.Relief;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction.Visual;
using TELVIBEX.Occt;
using TELVIBEX.Resources;
using Localization = TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Panels.Relief
{
    public sealed partial class ReliefMarkPanelViewModel : BaseObject
    {
        /// <summary>
        /// Captures the body's position, rotation, display layer and the preview generation before
        /// awaiting, so that after the background read any change made meanwhile can be detected
        /// and the stale result thrown away.
        /// </summary>
        private async Task ApplyCurrentSliceDisplayAsync(Body body, ReliefSliceShape shape)
        {
            CancelSelectedWorldSlice();
            InteractiveContext? ctx = InteractiveContext.Current;
            WorkspaceController? wc = ctx?.WorkspaceController;
            ViewportController? vc = ctx?.ViewportController ?? wc?.ActiveViewControlller;
            // Nothing is shown when there is no viewport, when the view is locked to a plane, or
            // when the AIS context is missing or disposed.
            if (vc is null || vc.LockedToPlane || wc?.AisContext is null || wc.AisContext.IsDisposed())
                return;

            // ctx cannot be null here: if it were, wc and therefore vc would also be null, and the
            // guard above would already have returned.
            Model? model = ctx!.Document;
            Pnt position = body.Position;
            Quaternion rotation = body.Rotation;
            int displayLayer = shape.DisplayLayer;
            long generation = ReliefViewportPathPreview.Generation;
            using var cancel = new CancellationTokenSource();
            // Publishing this source in the field lets a newer call replace it; this call then
            // fails its ReferenceEquals check and drops its own result, and the finally block
            // clears the field only if it still points at this source.
            _sliceDisplayCancellation = cancel;
            try
            {
                ReliefSliceOptions options = ReliefRequestMapper.ToSliceOptions(
                    BuildRequestForTarget(null, null, body));
                options.HonorWorldXY = true;
                // CapturePlan receives one less than DisplayLayer, so a DisplayLayer of 3 is
                // passed as 2.
                var plan = shape.CapturePlan(options, displayLayer - 1);
                var preview = BuildScreenPreviewOutlines(null, body);
                // ReadLayers is given CancellationToken.None, so once it starts it runs to the
                // end; the token only stops Task.Run from starting, and aborting is handled by the
                // checks below.
                var slices = await Task.Run(() => plan.ReadLayers(CancellationToken.None).ToArray(), cancel.Token);
                // Any change during the await discards the slices silently: a cancelled or
                // superseded call, a newer preview generation, a mark or preview that has started,
                // a different document, selection or shape, a moved layer, position or rotation,
                // or an empty read.
                if (cancel.IsCancellationRequested ||
                    !ReferenceEquals(_sliceDisplayCancellation, cancel) ||
                    generation != ReliefViewportPathPreview.Generation ||
                    IsMarking || IsPreviewing || IsRedLightPreviewing ||
                    !ReferenceEquals(body.OwnerDocument, model) ||
                    !ReferenceEquals(model, InteractiveContext.Current?.Document) ||
                    !ReferenceEquals(SelectedSliceBody, body) ||
                    !ReferenceEquals(body.Shape, shape) ||
                    shape.DisplayLayer != displayLayer ||
                    !position.Equals(body.Position) ||
                    !rotation.Equals(body.Rotation) ||
                    slices.Length == 0)
                    return;
                // A plan without a world top Z loads the preview at 0.0.
                ReliefViewportPathPreview.Load(slices, plan.WorldTopZMm ?? 0.0, 0.0, 0.0, preview);
                // Records the generation produced by this Load, so other code can tell whether the
                // preview on screen came from this slice display.
                _sliceDisplayGeneration = ReliefViewportPathPreview.Generation;
                ReliefViewportPathPreview.SetCursor(0, false);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Failures are traced and their message is shown in Status; an
                // OperationCanceledException is swallowed without any status.
                Trace.TraceError($"Relief horizontal slice display failed: {ex}");
                Status = ex.Message;
            }
            finally { if (ReferenceEquals(_sliceDisplayCancellation, cancel)) _sliceDisplayCancellation = null; }
        }


        /// <summary>
        /// Returns false when there are no bodies, the first body has no world bounds, the resize
        /// fails, or centering fails; the resize runs only for a single mesh body while triangles
        /// are loaded.
        /// </summary>
        public async Task<bool> CenterSelectedCrystalAsync(bool resize)
        {
            CrystalFitSettings settings = GetCrystalFitSettings();
            settings.Validate();
            List<Body> bodies = IsCrystalWorkspaceActive
                ? CrystalArtworkBodies()
                : new List<Body> { LinkedBody ?? _SelectedStandaloneSolidBody()! };
            // Only the first body's world bounds feed the scale computation below.
            if (bodies.Count == 0 ||
                !CrystalModelPlacement.TryGetWorldBounds(bodies[0], out Pnt bedMin, out Pnt bedMax))
                return false;
            if (resize && bodies.Count == 1 && bodies[0].Shape is MeshShape mesh &&
                HasLoadedTriangles &&
                mesh.TryGetLocalBounds(out double minX, out double maxX,
                    out double minY, out double maxY, out double minZ, out double maxZ))
            {
                // Takes the smallest of the three per-axis FitScale results; each gets the usable
                // size, which is the crystal size minus the margin on both sides, together with
                // the current world extent. For example, SizeX 50 with Margin 2 gives 46 usable.
                double scale = Math.Min(
                    FitScale(settings.SizeX - 2 * settings.Margin, bedMax.X - bedMin.X),
                    Math.Min(
                        FitScale(settings.SizeY - 2 * settings.Margin, bedMax.Y - bedMin.Y),
                        FitScale(settings.SizeZ - 2 * settings.Margin, bedMax.Z - bedMin.Z)));
                // The new size is the largest local dimension times the scale: a maxExtent of 20
                // with a scale of 1.5 asks ResizeModelAsync for 30 against the Maximum reference.
                double maxExtent = Math.Max(maxX - minX,
                    Math.Max(maxY - minY, maxZ - minZ));
                // Rejects a non-finite or non-positive scale and a mesh that is flat in every
                // direction before any resize happens.
                if (!double.IsFinite(scale) || scale <= 0 || maxExtent <= 1e-9 ||
                    !await ResizeModelAsync(maxExtent * scale, ReliefModelScaleReference.Maximum))
                    return false;
            }
            // Centering runs after the resize, so it places the model at its new size.
            if (!CrystalModelPlacement.TryCenter(bodies, settings,
                    out CrystalModelPlacementResult placement))
                return false;

            // Marks the document unsaved, commits the undo step and redraws without a full
            // rebuild, then refreshes the displayed model size from the live body.
            InteractiveContext.Current?.Document?.MarkAsUnsaved();
            InteractiveContext.Current?.UndoHandler?.Commit();
            InteractiveContext.Current?.WorkspaceController?.Invalidate(false, false);
            RefreshModelSizeFromLiveBody();
            Status = placement.FitsUsableVolume
                ? TELVIBEX.Resources.Localization.Tr.T("Wizard_CenterInCrystalDone")
                : string.Format(TELVIBEX.Resources.Localization.Tr.T(
                    "Wizard_CenterInCrystalOversize"),
                    placement.SizeX, placement.SizeY, placement.SizeZ);
            return true;
        }


        /// <summary>
        /// Checks the selection, blocks the merge while marking, preview or focus finding runs, and
        /// then claims the model-operation flag. It then picks an output folder, gathers the
        /// triangles, builds the mesh and writes the STL on the thread pool. Once the document is
        /// confirmed unchanged, it adds the merged body, removes the sources and commits.
        /// </summary>
        public async Task<bool> MergeSelectedLinkedModelsToOneModelAsync()
        {
            List<Body>? sourceBodies = _SelectedMergeBodies();
            if (sourceBodies is null)
            {
                Status = Localization.Tr.T("ReliefVm_Status_SelectModelsToMerge");
                return false;
            }
            if (IsMarking || IsPreviewing || IsFocusFinding)
            {
                Status = Localization.Tr.T("ReliefVm_Status_MergeBlockedByTask");
                return false;
            }
            // Sets the flag to 1 only if it was 0; when another operation already holds it, this
            // call leaves it alone and returns.
            if (Interlocked.CompareExchange(ref _modelOperationInProgress, 1, 0) != 0)
            {
                Status = Localization.Tr.T("ReliefVm_Status_ModelOperationAlreadyRunning");
                return false;
            }
            _RaiseModelOperationStateChanged();
            _SetMergeProgress(0, Localization.Tr.T("ReliefVm_Progress_PreparingMerge"));
            Status = string.Format(Localization.Tr.T("ReliefVm_Status_MergingModels"), sourceBodies.Count);

            SynchronizationContext? progressContext = SynchronizationContext.Current;
            int callerThreadId = Environment.CurrentManagedThreadId;

            try
            {
                // Yields so the UI can show the progress state before the geometry work starts.
                await _YieldMergeUiAsync();
                InteractiveContext? ctx = InteractiveContext.Current;
                Model? targetModel = ctx?.Document;
                if (targetModel is null)
                {
                    _SetMergeProgress(0, Localization.Tr.T("ReliefVm_Progress_MergeFailed"));
                    Status = Localization.Tr.T("ReliefVm_Status_MergeNoActiveDocument");
                    return false;
                }

                // Prefer the open document's folder; fall back to the directory
                // of a loaded source STL; last resort MyDocuments dated filename.
                string? mergeDir = null;
                // Errors from path parsing are swallowed here; the fallbacks below choose a folder
                // instead.
                try
                {
                    string? activeDocPath = InteractiveContext.Current?.Document?.FilePath;
                    if (!string.IsNullOrEmpty(activeDocPath))
                        mergeDir = Path.GetDirectoryName(activeDocPath);
                }
                catch { }
                if (string.IsNullOrEmpty(mergeDir) || !Directory.Exists(mergeDir))
                {
                    // Stops at the first mesh whose SourcePath yields a non-empty directory, even
                    // if that directory no longer exists; the existence check that follows then
                    // falls through to MyDocuments.
                    foreach (Body body in sourceBodies)
                    {
                        if (body.Shape is MeshShape mesh && !string.IsNullOrEmpty(mesh.SourcePath))
                        {
                            try { mergeDir = Path.GetDirectoryName(mesh.SourcePath); }
                            catch { }
                            if (!string.IsNullOrEmpty(mergeDir)) break;
                        }
                    }
                }
                if (string.IsNullOrEmpty(mergeDir) || !Directory.Exists(mergeDir))
                    mergeDir = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                // The file name comes from a localized format filled with the source count and the
                // current local time.
                string stlPath = Path.Combine(mergeDir, string.Format(
                    Localization.Tr.T("ReliefVm_MergedStlFileName"),
                    sourceBodies.Count, DateTime.Now));
                _SetMergeProgress(4, Localization.Tr.T("ReliefVm_Progress_CollectingGeometry"));

                var preparedBoxes = new List<(string, double[])>();
                // Collection and extraction run on the calling thread, and the per-part boxes are
                // filled alongside the triangles; a null result counts as no geometry.
                List<(Pnt p1, Pnt p2, Pnt p3)> preparedTriangles = _ExtractMergedTriangles(_CollectMergeParts(sourceBodies), preparedBoxes) ?? new();
                if (preparedTriangles.Count == 0)
                {
                    _SetMergeProgress(0, Localization.Tr.T("ReliefVm_Progress_MergeFailed"));
                    Status = Localization.Tr.T("ReliefVm_Status_SelectedModelsNoGeometry");
                    return false;
                }

                // The box union, the STL write and the mesh build run off the UI thread.
                var buildResult = await Task.Run(
                    () => CreateMergedBody(preparedTriangles, preparedBoxes, stlPath));

                var displayParts = buildResult.DisplayTriangles;
                if (displayParts.Count == 0)
                {
                    _SetMergeProgress(0, Localization.Tr.T("ReliefVm_Progress_MergeFailed"));
                    Status = Localization.Tr.T("ReliefVm_Status_SelectedModelsNoGeometry");
                    return false;
                }
                if (buildResult.DisplayMesh is null)
                {
                    _SetMergeProgress(0, Localization.Tr.T("ReliefVm_Progress_MergeFailed"));
                    Status = Localization.Tr.T("ReliefVm_Status_MergeDisplayMeshFailed");
                    return false;
                }
                // The active document may have changed during the background build; the merged
                // body is only added to the document captured at the start.
                if (!ReferenceEquals(InteractiveContext.Current?.Document, targetModel))
                {
                    _SetMergeProgress(0, Localization.Tr.T("ReliefVm_Progress_MergeCancelled"));
                    Status = Localization.Tr.T("ReliefVm_Status_MergeCancelledDocumentChanged");
                    return false;
                }

                _SetMergeProgress(96, Localization.Tr.T("ReliefVm_Progress_UpdatingDocumentViewport"));
                await _YieldMergeUiAsync();

                string mergedName = string.Format(
                    Localization.Tr.T("ReliefVm_MergedModelName"), sourceBodies.Count);
                // The merged body sits at the origin with identity rotation and takes the layer
                // and pen number of the first source body.
                var mergedBody = TELVIBEX.Core.Topology.Body.CreateForTopologyTransfer(
                    buildResult.DisplayMesh,
                    mergedName, sourceBodies[0].Layer,
                    sourceBodies[0].PenNumber,
                    TELVIBEX.Occt.Pnt.Origin,
                    TELVIBEX.Occt.Quaternion.Identity);
                var settings = new ReliefSettingsComponent();
                // Passes true only when the process mode index is 0 and this is not the grayscale
                // panel.
                SeedNewComponent(settings, _processModeIndex == 0 && !IsGrayscalePanel);
                mergedBody.AddComponent(settings);

                VisualObjectManager? visual = ctx!.WorkspaceController?.VisualObjects;
                targetModel.Add(mergedBody, true);
                visual?.UpdateInvalidatedEntities();

                _SetMergeProgress(98, Localization.Tr.T("ReliefVm_Progress_ReplacingOriginalModels"));
                await _YieldMergeUiAsync();

                // The sources are removed only after the merged body has been added, and Commit is
                // called once after both steps.
                foreach (Body body in sourceBodies)
                    targetModel.Remove(body, true);

                ctx.UndoHandler?.Commit();
                targetModel.MarkAsUnsaved();
                ctx.WorkspaceController?.Invalidate(false, false);
                ctx.WorkspaceController?.Selection?.SelectEntity(
                    mergedBody, SelectionManager.SelectionMode.Exclusive);
                // Links the panel to the merged body and loads its display triangles and union
                // box, so the size text read below describes the new model.
                SetLinkedBody(mergedBody);
                SetLoadedTriangles(displayParts, mergedBody.Name,
                    buildResult.BoundingBox);

                _SetMergeProgress(100, Localization.Tr.T(buildResult.StlWritten
                    ? "ReliefVm_Progress_MergeComplete"
                    : "ReliefVm_Progress_MergedButStlFailed"));
                Status = buildResult.StlWritten
                    ? string.Format(Localization.Tr.T("ReliefVm_Status_MergeComplete"),
                        sourceBodies.Count, mergedBody.Name, displayParts.Count,
                        ModelSizeText, stlPath)
                    : string.Format(Localization.Tr.T("ReliefVm_Status_MergeStlWriteFailed"),
                        mergedBody.Name, displayParts.Count);
                // A failed STL write still returns true, because the merged body is already in the
                // document; the user gets an error dialog that names the path.
                if (!buildResult.StlWritten)
                {
                    TELVIBEX.Core.Messages.Error(
                        Localization.Tr.T("ReliefVm_Dialog_MergeStlWriteFailedTitle"),
                        string.Format(Localization.Tr.T("ReliefVm_Dialog_MergeStlWriteFailedBody"),
                            stlPath), null);
                }
                return true;
            }
            catch (Exception ex)
            {
                _SetMergeProgress(0, Localization.Tr.T("ReliefVm_Progress_MergeFailed"));
                Status = string.Format(Localization.Tr.T(
                    "ReliefVm_Status_MergeFailed"), ex.Message);
                return false;
            }
            finally
            {
                // Releases the flag only if it is still 1, then notifies listeners that the
                // operation state has changed.
                Interlocked.CompareExchange(ref _modelOperationInProgress, 0, 1);
                _RaiseModelOperationStateChanged();
            }
        }


        /// <summary>
        /// Returns true at once when the focus drive is not optical. Without DotFill it just
        /// captures optical focus. With DotFill the current lease must be authorized for the
        /// preflight capability; the first layer is then prepared and positioned, and the focus is
        /// checked before marking.
        /// </summary>
        private async Task<bool> _PreflightOpticalFocusTargetAsync(ReliefMarkRequest request,
            CrystalSurfaceFocusModelExtent extent, CancellationToken ct)
        {
            ArgumentNullException.ThrowIfNull(request);
            if (request.FocusDrive != ReliefFocusDrive.Optical) return true;
            ct.ThrowIfCancellationRequested();
            if (!request.DotFill)
                return await _CaptureOpticalFocusAsync(request, null, ct);
            if (!LaserOperationLaunchGate.TryAuthorizeCurrentLease(
                    request.OpticalOperationLease,
                    LaserOperationCapability.OpticalFocusPreflight,
                    out _))
            {
                _SetOpticalStatus("Busy");
                return false;
            }
            if (!await _PrepareAndPositionOpticalFirstLayerAsync(request, extent, ct))
                return false;
            return CheckOpticalFocusBeforeMark(request);
        }

        /// <summary>What the background merge step hands back to the UI thread.</summary>
        private sealed record MergedBodyBuild(
            List<(Pnt p1, Pnt p2, Pnt p3)> DisplayTriangles, MeshShape? DisplayMesh,
            double[]? BoundingBox, bool StlWritten);

        /// <summary>
        /// Builds the merged mesh from the gathered triangles and writes them to stlPath. The box is
        /// the union of the parts' boxes ([minX, maxX, minY, maxY, minZ, maxZ]), or null without
        /// parts. A failed STL write is reported as StlWritten = false; the mesh is built anyway.
        /// </summary>
        private static MergedBodyBuild CreateMergedBody(List<(Pnt p1, Pnt p2, Pnt p3)> triangles,
            List<(string Name, double[] Box)> boxes, string stlPath)
        {
            // Unions the boxes by interleaved min/max per axis: parts [0,10,0,5,0,2] and
            // [-3,4,1,8,0,6] give [-3,10,0,8,0,6]. The first box is cloned so that no input array
            // is changed.
            double[]? box = null;
            foreach (var (_, part) in boxes)
            {
                if (box == null) { box = (double[])part.Clone(); continue; }
                for (int axis = 0; axis < 6; axis += 2)
                {
                    box[axis] = Math.Min(box[axis], part[axis]);
                    box[axis + 1] = Math.Max(box[axis + 1], part[axis + 1]);
                }
            }
            bool written;
            try
            {
                // Creates the target folder first, so a folder missing at write time does not fail
                // the write.
                Directory.CreateDirectory(Path.GetDirectoryName(stlPath)!);
                StlWriter.WriteBinary(stlPath, triangles);
                written = true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                Trace.TraceError("Relief merge STL write: " + ex);
                written = false;
            }
            // When the write failed, the mesh gets an empty source path instead of the path that
            // was never written.
            var mesh = MeshShape.CreatePrepared(triangles, written ? stlPath : string.Empty);
            return new MergedBodyBuild(triangles, mesh, box, written);
        }
    }
}
