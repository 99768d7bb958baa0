/*
 * Builds relief slice objects from the current model and manages them afterwards: it creates slice
 * bodies, steps the displayed layer, and applies or clears a custom stock outline. It also turns
 * stored slice stacks and live meshes into an ordinary relief layer plan. Panel commands are
 * SliceAction instances whose enablement depends on SliceCanEdit and SelectedSliceBody, and the
 * panel's own PropertyChanged events refresh them. Custom stock flows from SetCustomStockFor or
 * ApplyPickedStock to one of two paths: SetSliceStock for an existing slice body, or
 * BeginSliceCreation for a model body. CaptureStoredLayers and AddLiveLayers feed one
 * OrdinaryReliefLayerPlan, which ReadStoredPreview completes and samples.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Components;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Resources.Localization;
using TELVIBEX.Core.Relief;
using TELVIBEX.Occt;

namespace TELVIBEX.Interaction.Panels.Relief
{
    /// <summary>浮雕面板视图模型</summary>
    public sealed partial class ReliefMarkPanelViewModel : BaseObject
    {
        /// <summary>
        /// Forwards to RegenerateStackAsync with the arguments reordered so replacementPath comes
        /// before thickness, and null passed between invert and count.
        /// </summary>
        internal Task<bool> ResizeSliceObjectAsync(TELVIBEX.Core.Topology.Body body, double thickness, int count,
            string? replacementPath = null, bool invert = false, bool showProgress = true)
            => RegenerateStackAsync(body, replacementPath, thickness, invert, null, count, showProgress);

        private void CancelSelectedWorldSlice()
        {
            // The stored source is taken and the field nulled before Cancel runs, so exactly the
            // stored source is cancelled and the field no longer refers to it.
            var previous = _sliceDisplayCancellation;
            _sliceDisplayCancellation = null;
            previous?.Cancel();
            // The preview is hidden using the current generation before that generation is reset
            // to 0.
            ReliefViewportPathPreview.HideOwnedPreview(_sliceDisplayGeneration);
            _sliceDisplayGeneration = 0;
        }

        /// <summary>
        /// Takes ownership of every geometry snapshot in parts: the finally block disposes each one
        /// whether reading completes, is cancelled or throws.
        /// </summary>
        internal static StoredPreview ReadStoredPreview(OrdinaryReliefLayerPlan plan,
            List<(string Path, ReliefGeometrySnapshot Geometry)> parts, ReliefMarkRequest request,
            CancellationToken ct, Action<int, int>? progress = null)
        {
            try
            {
                // All triangles from all parts are merged into a single live source, so the parts
                // share one transient slice stack rather than adding one source each.
                if (parts.Count > 0)
                {
                    var triangles = new List<(Pnt A, Pnt B, Pnt C)>();
                    foreach ((string _, ReliefGeometrySnapshot geometry) in parts)
                    {
                        ct.ThrowIfCancellationRequested();
                        triangles.AddRange(geometry.ExtractTriangles());
                    }
                    AddLiveLayers(plan, triangles, request);
                }
                // The plan must be completed before OutputCount and Read are used.
                plan.Complete(false);
                int total = plan.OutputCount;
                // Samples the output down to about 140 kept layers. Example: total 300 gives
                // stride 3, so non-empty layers 0, 3, 6 and so on are kept, for 100 layers. Total
                // 0 gives stride 1 and an empty list.
                int stride = Math.Max(1, (int)Math.Ceiling(total / 140.0));
                var layers = new List<TELVIBEX.Core.Relief.ReliefLayer>(Math.Min(141, total));
                int emitted = 0;
                TELVIBEX.Core.Relief.ReliefLayer? last = null;
                foreach (TELVIBEX.Core.Relief.ReliefLayer layer in plan.Read(ct))
                {
                    ct.ThrowIfCancellationRequested();
                    // Null layers and layers without tracks are skipped entirely and count toward
                    // neither sampling nor progress, so progress may end below total.
                    if (layer?.Tracks?.Count > 0)
                    {
                        last = layer;
                        // Post-increment means the first non-empty layer gets index 0 and is
                        // always kept.
                        if (emitted++ % stride == 0)
                            layers.Add(layer);
                        progress?.Invoke(emitted, total);
                    }
                }
                // Appends the last non-empty layer when sampling skipped it. If last is set, the
                // first non-empty layer was already added, so layers[^1] exists.
                if (last is not null && !ReferenceEquals(last, layers[^1]))
                    layers.Add(last);
                // The third argument is true only when sampling dropped layers.
                return new StoredPreview(layers, total, stride > 1);
            }
            finally
            {
                foreach ((string _, ReliefGeometrySnapshot geometry) in parts)
                    geometry.Dispose();
            }
        }

        // ----- 创建浮雕切片 Body -------------------------------------------

        /// <summary>用当前模型、参数和自定义工件创建独立且已完成的浮雕切片对象。</summary>
        public ICommand? CreateSliceObjectCommand { get; private set; }
        /// <summary>
        /// Holds only the most recent creation started by BeginSliceCreation; each call replaces
        /// it.
        /// </summary>
        internal Task<TELVIBEX.Core.Topology.Body?>? SliceCreationTask { get; private set; }
        public event Action? SliceObjectCreated;

        private Task<TELVIBEX.Core.Topology.Body?> BeginSliceCreation(double[][]? customStock = null,
            TELVIBEX.Core.Topology.Body[]? stockSources = null, TELVIBEX.Core.Topology.Body? sourceOverride = null)
            => SliceCreationTask = ObserveSliceCreationAsync(customStock, stockSources, sourceOverride);

        private async Task<TELVIBEX.Core.Topology.Body?> ObserveSliceCreationAsync(double[][]? stock,
            TELVIBEX.Core.Topology.Body[]? sources, TELVIBEX.Core.Topology.Body? sourceOverride)
        {
            // Every exception, cancellation included, becomes a failure status and a null result,
            // so the stored task never faults.
            try { return await CreateReliefSliceObjectAsync(customStock: stock, stockSources: sources, sourceOverride: sourceOverride); }
            catch (Exception ex)
            {
                Status = "切片失败：" + ex.Message;
                return null;
            }
        }

        public bool IsSliceJob { get; private set; }
        /// <summary>
        /// With a non-empty selection, this returns the first selected slice body or null, and
        /// never looks at the document. Only when nothing is selected does it fall back to the
        /// document's single entity, if that entity is a slice body.
        /// </summary>
        public static TELVIBEX.Core.Topology.Body? SelectedSliceBody
        {
            get
            {
                InteractiveContext? context = InteractiveContext.Current;
                IReadOnlyList<TELVIBEX.Core.Topology.InteractiveEntity>? selected = context?.WorkspaceController?.Selection?.SelectedEntities;
                if (selected is { Count: > 0 })
                    return selected.OfType<TELVIBEX.Core.Topology.Body>().FirstOrDefault(static b => b.Shape is TELVIBEX.Core.Shapes.ReliefSliceShape);
                TELVIBEX.Core.Topology.Model? document = context?.Document;
                return document?.EntityCount == 1 && document.FirstOrDefault() is TELVIBEX.Core.Topology.Body body && body.Shape is TELVIBEX.Core.Shapes.ReliefSliceShape ? body : null;
            }
        }
        public ICommand? SliceDimensionsCommand { get; private set; }
        public ICommand? SlicePreviousCommand { get; private set; }
        public ICommand? SliceNextCommand { get; private set; }
        public ICommand? SliceStockCommand { get; private set; }
        public bool HasSelectedSlice { get { return SelectedSliceBody?.Shape is TELVIBEX.Core.Shapes.ReliefSliceShape; } }
        /// <summary>
        /// Shows the displayed layer number and the preview layer count, or an empty string when no
        /// slice body is selected.
        /// </summary>
        public string SliceLayerText { get { return SelectedSliceBody?.Shape is TELVIBEX.Core.Shapes.ReliefSliceShape shape ? Tr.F("ReliefStack_LayerNumber", shape.DisplayLayer, shape.PreviewLayerCount) : ""; } }
        /// <summary>
        /// Editing is blocked while marking, previewing, a model operation, or focus finding is in
        /// progress.
        /// </summary>
        private bool SliceCanEdit { get { return !IsMarking && !IsPreviewing && !IsModelOperationBusy && !IsFocusFinding; } }
        private void RefreshSliceCommands()
        {
            (CreateSliceObjectCommand as SliceAction)?.Refresh(); (SliceDimensionsCommand as SliceAction)?.Refresh(); (SliceStockCommand as SliceAction)?.Refresh();
            (SlicePreviousCommand as SliceAction)?.Refresh(); (SliceNextCommand as SliceAction)?.Refresh();
        }

        /// <summary>
        /// Picks a target in priority order: the selected slice body; then, outside the grayscale
        /// panel, the first selected model body from the current document that is not on the
        /// workpiece frame layer; then _linkedBody if it belongs to the current document.
        /// </summary>
        private TELVIBEX.Core.Topology.Body? QuerySliceCommandTarget()
        {
            InteractiveContext? context = InteractiveContext.Current;
            TELVIBEX.Core.Topology.Model? document = context?.Document;
            if (document is null) return null;
            TELVIBEX.Core.Topology.Body? selected = SelectedSliceBody;
            if (selected is not null) return selected;
            if (!IsGrayscalePanel)
            {
                IEnumerable<TELVIBEX.Core.Topology.InteractiveEntity>? selection = context?.WorkspaceController?.Selection?.SelectedEntities;
                if (selection is not null)
                    foreach (TELVIBEX.Core.Topology.InteractiveEntity raw in selection)
                        if (raw is TELVIBEX.Core.Topology.Body body && body.OwnerDocument == document &&
                            body.Shape?.ShapeType == TELVIBEX.Core.Shapes.ShapeType.Model && !_IsWorkpieceFrameLayer(body.Layer?.Name))
                            return body;
            }
            return _linkedBody?.OwnerDocument == document ? _linkedBody : null;
        }

        /// <summary>初始化切片对象操作命令。</summary>
        private void InitializeSliceCommands()
        {
            // The panel listens to its own property changes so command enablement follows the busy
            // flags and the slice selection.
            PropertyChanged += SliceCommandChanged;
            CreateSliceObjectCommand = new SliceAction(async () => await BeginSliceCreation(), () => SliceCanEdit);
            SliceDimensionsCommand = new SliceAction(() => ShowSliceDimensions(null), () => SliceCanEdit && HasSelectedSlice);
            SliceStockCommand = new SliceAction(() => SetCustomStockFor(SelectedSliceBody), () => SliceCanEdit);
            // The null-forgiving access relies on HasSelectedSlice being evaluated first through
            // short-circuit &&. Stepping needs at least two preview layers.
            SlicePreviousCommand = new SliceAction(() => ChangeShownSlice(-1), () => SliceCanEdit && HasSelectedSlice && (SelectedSliceBody!.Shape as TELVIBEX.Core.Shapes.ReliefSliceShape)!.PreviewLayerCount > 1);
            SliceNextCommand = new SliceAction(() => ChangeShownSlice(+1), () => SliceCanEdit && HasSelectedSlice && (SelectedSliceBody!.Shape as TELVIBEX.Core.Shapes.ReliefSliceShape)!.PreviewLayerCount > 1);
        }

        /// <summary>
        /// Only these property names trigger a refresh; they match the inputs of SliceCanEdit,
        /// HasSelectedSlice and SliceLayerText.
        /// </summary>
        private void SliceCommandChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) { if (e.PropertyName is "IsMarking" or "IsPreviewing" or "IsModelOperationBusy" or "IsFocusFinding" or "SliceLayerText" or "HasSelectedSlice" or "Relief") RefreshSliceCommands(); }
        private void ChangeShownSlice(int delta)
        {
            // The guard is checked again here and binds both the body and its slice shape for the
            // steps below.
            if (!SliceCanEdit || SelectedSliceBody is not { Shape: TELVIBEX.Core.Shapes.ReliefSliceShape shape } body) return;
            // The layer is kept within 1 to PreviewLayerCount. Example: layer 5 of 5 plus one
            // stays 5, and layer 1 minus one stays 1. A count of 0 still gives an upper bound of
            // 1.
            shape.DisplayLayer = Math.Clamp(shape.DisplayLayer + delta, 1, Math.Max(1, shape.PreviewLayerCount));
            InteractiveContext.Current?.WorkspaceController?.Invalidate(false, false);
            RaisePropertyChanged(nameof(SliceLayerText));
            // The display update is started without awaiting it; the layer text has already been
            // raised.
            _ = ApplyCurrentSliceDisplayAsync(body, shape);
        }

        public void ClearSliceStockFor(TELVIBEX.Core.Topology.Body target)
        {
            // Accepts only a slice body in the current document while no busy flag is set;
            // otherwise nothing happens.
            if (target?.Shape is not TELVIBEX.Core.Shapes.ReliefSliceShape shape
                || target.OwnerDocument != InteractiveContext.Current?.Document
                || IsMarking || IsPreviewing || IsModelOperationBusy || IsFocusFinding)
                return;
            // The status is reported only when ClearCustomStock actually applied an edit.
            if (ClearCustomStock(target))
                Status = $"已恢复全部 {shape.LayerCount} 层的模型外轮廓。";
        }

        internal static bool ClearCustomStock(TELVIBEX.Core.Topology.Body target)
        {
            TELVIBEX.Core.Relief.ReliefSettingsComponent? settings = target.FindComponent<TELVIBEX.Core.Relief.ReliefSettingsComponent>(false);
            // Returns false when there is no settings component, or when there is nothing to
            // clear: StockShapeIndex is not 3 and the outline has no contours.
            if (settings is null || (settings.StockShapeIndex != 3
                && !settings.StockOutline.HasContours))
                return false;
            TELVIBEX.Core.Topology.Model model = target.Model!;
            // Resets the outline to Empty and StockShapeIndex to 2.
            TELVIBEX.Core.PreparedObjectEditPart componentEdit = settings.PrepareObjectEdit(model, target,
                new Dictionary<TELVIBEX.Core.Relief.ReliefSettingsComponent.EditField, object?>
                {
                    [TELVIBEX.Core.Relief.ReliefSettingsComponent.EditField.StockOutline] = TELVIBEX.Core.Relief.ReliefStockOutline.Empty,
                    [TELVIBEX.Core.Relief.ReliefSettingsComponent.EditField.StockShapeIndex] = 2,
                });
            // For slice bodies, the shape's stock reset joins the component edit in one
            // transaction so both change together. Other bodies only get the component edit.
            TELVIBEX.Core.PreparedObjectEditPart[] parts = target.Shape is TELVIBEX.Core.Shapes.ReliefSliceShape shape
                ? [componentEdit, shape.PrepareStockReset(model)]
                : [componentEdit];
            return TELVIBEX.Core.ObjectEditTransaction.Apply(model, parts);
        }

        internal void SetSliceStock(TELVIBEX.Core.Topology.Body target, double[][] rings, TELVIBEX.Core.Topology.Body[] sources)
        {
            // Returns silently for a non-slice target, a target outside the current document, null
            // or empty rings, or while editing is blocked.
            if (!SliceCanEdit || target?.Shape is not TELVIBEX.Core.Shapes.ReliefSliceShape shape
                || target.OwnerDocument != InteractiveContext.Current?.Document || rings is null || rings.Length == 0)
                return;
            InteractiveContext context = InteractiveContext.Current!;
            TELVIBEX.Core.Relief.ReliefSettingsComponent? settings = target.FindComponent<TELVIBEX.Core.Relief.ReliefSettingsComponent>(false);
            if (settings is null)
                return;
            // Sets StockShapeIndex to 3, the value ClearCustomStock treats as custom stock being
            // present.
            var outline = new TELVIBEX.Core.Relief.ReliefStockOutline(string.Empty, rings);
            var componentEdit = settings.PrepareObjectEdit(target.Model!, target,
                new Dictionary<TELVIBEX.Core.Relief.ReliefSettingsComponent.EditField, object?>
                {
                    [TELVIBEX.Core.Relief.ReliefSettingsComponent.EditField.StockOutline] = outline,
                    [TELVIBEX.Core.Relief.ReliefSettingsComponent.EditField.StockShapeIndex] = 3,
                });
            // The component edit and the shape's stock edit go through one transaction; the shape
            // receives a copy of the outline's contours and the source bodies.
            TELVIBEX.Core.ObjectEditTransaction.Apply(target.Model!,
                [componentEdit,
                shape.PrepareDxfStockEdit(target.Model!, outline.CopyContours(), sources)]);
            // Selecting the body exclusively and rebinding the settings component make the panel
            // show the edited slice.
            context.WorkspaceController.Selection.SelectEntity(target, SelectionManager.SelectionMode.Exclusive);
            _BindComponent(settings);
            context.WorkspaceController.Invalidate(false, false);
            Status = $"工件轮廓已应用到全部 {shape.LayerCount} 层。";
        }
        internal void ReportStockSelectionStatus(string message) => Status = message;

        internal void ApplyPickedStock(TELVIBEX.Core.Topology.Body target, double[][] rings, TELVIBEX.Core.Topology.Body[] drawings)
        {
            // Ignores picks for bodies outside the current document or while editing is blocked.
            if (target?.OwnerDocument != InteractiveContext.Current?.Document || !SliceCanEdit)
                return;
            // A slice body gets its stock replaced. A model body starts a new slice creation with
            // the picked stock, using the body as the source override. Any other shape is ignored.
            if (target!.Shape is TELVIBEX.Core.Shapes.ReliefSliceShape)
                SetSliceStock(target, rings, drawings);
            else if (target.Shape?.ShapeType == TELVIBEX.Core.Shapes.ShapeType.Model)
                BeginSliceCreation(rings, drawings, target);
        }

        public void SetCustomStockFor(TELVIBEX.Core.Topology.Body target)
        {
            if (IsMarking || IsPreviewing || IsModelOperationBusy || IsFocusFinding) return;
            InteractiveContext? context = InteractiveContext.Current;
            TELVIBEX.Core.Topology.Model? model = context?.Document;
            SelectionManager? selection = context?.WorkspaceController?.Selection;
            // A null target falls back to _TargetBody().
            target ??= _TargetBody();
            if (target?.Shape is not TELVIBEX.Core.Shapes.ReliefSliceShape
                && target?.Shape?.ShapeType != TELVIBEX.Core.Shapes.ShapeType.Model)
            {
                var active = _syncedComponent?.Owner as TELVIBEX.Core.Topology.Body;
                // When the target is neither a slice nor a model, this uses the synced component's
                // owner if it is a slice in this document, otherwise _liveSolidBody.
                target = active is { Shape: TELVIBEX.Core.Shapes.ReliefSliceShape } && active.OwnerDocument == model ? active : _liveSolidBody;
            }
            if (model is null || target?.OwnerDocument != model
                || (target.Shape is not TELVIBEX.Core.Shapes.ReliefSliceShape
                    && target.Shape?.ShapeType != TELVIBEX.Core.Shapes.ShapeType.Model)
                || _IsWorkpieceFrameLayer(target.Layer?.Name))
            {
                Status = TELVIBEX.Resources.Localization.Tr.T("ReliefStack_SelectModel");
                return;
            }
            // Requires the Relief flag of the target's settings component, or the panel's own
            // Relief when the target has no such component; otherwise it returns without a status.
            if (!(target.FindComponent<TELVIBEX.Core.Relief.ReliefSettingsComponent>(false)?.Relief ?? Relief))
                return;
            // Every other selected body is a stock source; the target itself is excluded.
            TELVIBEX.Core.Topology.Body[] sources = selection?.SelectedEntities?
                .OfType<TELVIBEX.Core.Topology.Body>().Where(b => b != target).ToArray() ?? [];
            // With no sources selected, an interactive picking tool is started and the method ends
            // here.
            if (sources.Length == 0)
            {
                Status = "请在画布中选择闭合的工件轮廓；Esc 取消。";
                context!.WorkspaceController.StartTool(new SelectReliefStockTool(target, this)); return;
            }
            List<CompactPolylinePath>? regions = null;
            ManagedVectorUnionTool.Failure failure = default;
            // The selected sources must combine into a closed stock area; on failure the reason
            // goes to the trace output.
            if (!ManagedVectorUnionTool.TryCaptureStockArea(sources, out regions, out failure))
            {
                Status = TELVIBEX.Resources.Localization.Tr.T("ReliefStack_SelectClosed");
                Trace.WriteLine(failure.Message);
                return;
            }
            // Each captured region's coordinates become one stock ring.
            if (target.Shape is TELVIBEX.Core.Shapes.ReliefSliceShape)
                SetSliceStock(target, [.. regions!.Select(r => r.Coordinates)], sources);
            else
                BeginSliceCreation([.. regions!.Select(r => r.Coordinates)], sources, target);
        }

        internal static OrdinaryReliefLayerPlan? CaptureStoredLayers(ReliefExecutionSources sources, ReliefMarkRequest request)
        {
            // Returns null when there are no sources, or when dot fill is requested without any
            // slice body.
            if (sources is null || (request.DotFill && !sources.Bodies.Any(static body => body.Shape is TELVIBEX.Core.Shapes.ReliefSliceShape)))
                return null;
            // Dot fill with slice bodies present is rejected, so a dot-fill request never gets a
            // plan.
            if (request.DotFill)
                throw new InvalidOperationException("已存浮雕切片需要使用普通浮雕加工。");
            var plan = new OrdinaryReliefLayerPlan(request);
            foreach (var polishing in sources.PolishingSources)
                plan.AddPolishing(polishing);
            // Only the first polishing source per owner slot registers a surface mesh, captured
            // from its slice shape.
            foreach (var polishing in sources.PolishingSources.Where(static p => p.Owner.Shape is TELVIBEX.Core.Shapes.ReliefSliceShape).DistinctBy(static p => p.OwnerSlot))
                if (polishing.Owner.Shape is TELVIBEX.Core.Shapes.ReliefSliceShape live)
                    plan.RegisterPolishingMesh(polishing.OwnerSlot, TELVIBEX.Core.Relief.ReliefPolishingGeometry.CaptureSurfaceMesh(live));
            // Non-slice bodies are skipped, but index still counts every body, so slots match
            // positions in Bodies and in OrdinarySourceRequests.
            for (int index = 0; index < sources.Bodies.Count; index++)
            {
                if (sources.Bodies[index].Shape is not TELVIBEX.Core.Shapes.ReliefSliceShape live)
                    continue;
                var layerRequest = SourceRequest(request, index);
                var liveSourceOptions = ReliefRequestMapper.ToSliceOptions(layerRequest);
                liveSourceOptions.SourceSlot = index;
                liveSourceOptions.HonorWorldXY = true;
                // With one shared request and several bodies, each source reads its full layer
                // range. Cleaning is deferred to the merged plane when a cleaning interval is set.
                if (request.OrdinarySourceRequests is null && sources.Bodies.Count > 1)
                {
                    liveSourceOptions.LayerStart = 0; liveSourceOptions.LayerEnd = int.MaxValue;
                    liveSourceOptions.DeferCleaningToMergedPlane = request.CleaningEveryNLayers > 0;
                }
                var capture = live.CapturePlan(liveSourceOptions);
                var readRun = live.CaptureRunReader(liveSourceOptions);
                // Captures without a world top Z get a datum placed from the body's transformation
                // when the plan includes polishing.
                if (plan.HasPolishing && capture.WorldTopZMm is null)
                    capture = PlaceLegacyPolishingDatum(capture,
                        sources.Bodies[index].GetTransformation());
                AddSliceSource(plan, capture, readRun, layerRequest, liveSourceOptions, index, live.SliceHeight);

            }
            return plan;
        }
        /// <summary>
        /// Live relief meshes (bodies not yet cut into a stored stack) join the plan as one more
        /// source: their world triangles are cut into a transient slice stack, as a slice object
        /// is built, and that stack's plan is read with the request's options like a stored one.
        /// </summary>
        internal static void AddLiveLayers(OrdinaryReliefLayerPlan plan,
            IReadOnlyList<(Pnt A, Pnt B, Pnt C)> triangles, ReliefMarkRequest request)
        {
            // No triangles means no live source is added.
            if (triangles is null || triangles.Count == 0)
                return;
            var options = ReliefRequestMapper.ToSliceOptions(request);
            options.HonorWorldXY = true;
            var live = TELVIBEX.Core.Shapes.ReliefSliceShape.Create(
                TELVIBEX.Core.Relief.ReliefSlicer.CaptureStack(triangles, options));
            // The live source uses slot -1, which lies outside the Bodies indices used for stored
            // sources.
            AddSliceSource(plan, live.CapturePlan(options), live.CaptureRunReader(options), request, options, -1, live.SliceHeight);
        }

        /// <summary>
        /// Adds one captured slice stack to the plan. A null list of eligible planes means every
        /// plane is eligible: filtering applies only with an own ordinary policy or a non-legacy program.
        /// </summary>
        private static void AddSliceSource(OrdinaryReliefLayerPlan plan, TELVIBEX.Core.Relief.ReliefSlicePlan capture,
            Func<TELVIBEX.Core.Relief.ReliefProcessingRun, CancellationToken, IEnumerable<TELVIBEX.Core.Relief.ReliefLayer>> readRun,
            ReliefMarkRequest request, TELVIBEX.Core.Relief.ReliefSliceOptions options, int index, double sliceHeight)
        {
            // Example: a legacy program without an own ordinary policy yields null, so every plane
            // stays eligible.
            int[]? eligiblePlanes = request.OwnOrdinaryPolicy || !options.Program.IsLegacy
                ? EligibleSourceLayers(capture.RelativePlanesMm, capture.WorldPlanesMm, options)
                : null;
            // The cleaning interval is passed only with an own ordinary policy; otherwise it is
            // null.
            plan.Add(new OrdinaryReliefLayerPlan.Source(capture.WorldPlanesMm,
                    capture.RelativePlanesMm,
                    capture.WorldTopZMm, capture.WorldBottomZMm, capture.ReadLayers,
                    (capture.MinX, capture.MaxX, capture.MinY, capture.MaxY),
                    eligiblePlanes,
                    request.OwnOrdinaryPolicy ? request.CleaningEveryNLayers : null,
                    index, sliceHeight, options.Program,
                    readRun));
        }

        private static ReliefMarkRequest SourceRequest(ReliefMarkRequest request, int slot)
        {
            // Without per-source requests, every slot shares the main request; otherwise the slot
            // must index that list or the call throws.
            if (request.OrdinarySourceRequests is null) return request;
            if (slot < 0 || slot >= request.OrdinarySourceRequests.Count)
                throw new InvalidOperationException("浮雕来源与加工计划不一致。");
            return request.OrdinarySourceRequests[slot];
        }

        /// <summary>
        /// Keeps the indexes of the planes that IsPlaneInLayerRange accepts, passing each plane's
        /// world value for both world arguments. world is indexed with the same indexes as
        /// relative.
        /// </summary>
        private static int[] EligibleSourceLayers(
            IReadOnlyList<double> relative, IReadOnlyList<double> world,
            TELVIBEX.Core.Relief.ReliefSliceOptions options)
            => [.. Enumerable.Range(0, relative.Count).Where(i => ReliefSliceGeometry.IsPlaneInLayerRange(
                new ReliefZPlanes(i, relative[i], world[i], world[i]), options))];
    }
}
