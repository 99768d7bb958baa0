/*
 * Rescales a linked relief mesh to fit a fitted optical surface, or back to its earlier bounds,
 * and builds a separate slice-stack body from a relief mesh. Each method captures the document,
 * body, shape and transform before its background work and checks them again afterwards. If
 * anything differs, the result is dropped and Status reports the change. The fitting path records
 * its before and after bounds in _opticalModelRestore so a later non-fit call can undo it.
 * _opticalModelChoiceStopRevision lets a call detect a stop request, and _cts and the previewing
 * flag are shared with the rest of the panel.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using TELVIBEX.Common;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core.Relief;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;
using TELVIBEX.Resources;
using TELVIBEX.Resources.Localization;
using Localization = TELVIBEX.Resources.Localization;
namespace TELVIBEX.Interaction.Panels.Relief;

public sealed partial class ReliefMarkPanelViewModel : BaseObject
{
    /// <summary>
    /// Returns false when the call is refused or fails. Returns true when the model was resized or
    /// when there is nothing to change, including when no model bounds can be read.
    /// </summary>
    public async Task<bool> ApplyOpticalModelAdjustmentAsync()
    {
        // Runs only in optical focus, dot mode and outside the photo panel; otherwise the call
        // does nothing and returns false.
        if (!IsOpticalFocus || !IsDotMode || IsPhotoPanel) return false;
        if (LaserOperationLaunchGate.IsHeld || IsOpticalFocusBusy ||
            IsSurfaceFocusMoving)
        {
            Status = OpticalFocusText.T("Busy");
            return false;
        }

        // Captured before the await and compared again after scaling; a different value means a
        // stop was requested meanwhile.
        int stopRevision =
            Volatile.Read(ref _opticalModelChoiceStopRevision);
        if (!TryGetOpticalModelBounds(
                out CrystalSurfaceFocusBox actualBox))
            return true;
        Body body = _linkedBody;
        var mesh = (MeshShape)body.Shape!;
        Model? sourceDocument = InteractiveContext.Current?.Document;
        var source = mesh.Triangles;
        bool fit = AutoFitOpticalHeight;
        // The fit context is captured now so that, after the await, IsOpticalImportFitCurrent can
        // tell whether the fit has changed.
        CrystalOpticalImportContext? fitContext =
            fit ? CaptureOpticalImportFit(GetCrystalFitSettings())
                : null;
        OpticalModelRestore? restore = _opticalModelRestore;
        // A restore is allowed only for the same body, mesh and triangle list, and only if the
        // current bounds still equal the bounds recorded after the last fit, meaning the model was
        // not edited since.
        bool canRestore = restore is
                              { } stored &&
                          ReferenceEquals(stored.Body, body) &&
                          ReferenceEquals(stored.Mesh, mesh) &&
                          ReferenceEquals(stored.Triangles,
                              source) &&
                          SameOpticalModelBounds(stored.After,
                              actualBox);
        CrystalSurfaceFocusBox target;
        double factor;
        if (fit)
        {
            if (fitContext?.Fit == null)
            {
                Status = fitContext?.UnavailableMessage ??
                         OpticalFocusText.T(
                             "ModelChoiceNeedSurface");
                return false;
            }
            // Only the two opposite corners of the current box are passed to the fit.
            var points = new List<Pnt>
            {
                new(actualBox.MinX, actualBox.MinY, actualBox.MinZ),
                new(actualBox.MaxX, actualBox.MaxY, actualBox.MaxZ)
            };
            CrystalOpticalImportAdjustment adjustment =
                fitContext.Fit.Apply(points);
            if (!adjustment.HasOverlap)
            {
                Status = OpticalFocusText.T(
                    "ModelChoiceCalibrationNeeded");
                return false;
            }

            // The fit reports no change, so the mesh is left alone and the call counts as done.
            if (!adjustment.Changed) return true;
            target = adjustment.After;
            factor = adjustment.Scale;
        }
        else
        {
            if (!canRestore)
            {
                Status = OpticalFocusText.T(
                    "ModelChoiceKept");
                return true;
            }

            target = restore!.Before;
            double actualHeight = actualBox.MaxZ - actualBox.MinZ;
            // The factor is the ratio of the stored height to the current height, e.g. 10 mm
            // stored and 20 mm now gives 0.5. A height near zero uses 1.0 to avoid dividing by
            // zero.
            factor = actualHeight > 1e-9
                ? (target.MaxZ - target.MinZ) / actualHeight
                : 1.0;
        }

        // NaN, infinite or non-positive factors are rejected before the import is started.
        // EndModelImport runs only in the finally below, so it is paired with a successful
        // TryBeginModelImport.
        if (!double.IsFinite(factor) || factor <= 0 ||
            !TryBeginModelImport(OpticalFocusText.T(
                "ModelChoicePreparing")))
            return false;
        _opticalModelChoiceBusy = true;
        RaisePropertyChanged(nameof(IsOpticalModelChoiceBusy));
        try
        {
            if (!mesh.TryGetLocalBounds(out double minX, out double maxX,
                    out double minY, out double maxY, out double minZ,
                    out double maxZ))
                return false;
            // The requested size is the factor times the largest local extent, e.g. extents 40, 30
            // and 20 with factor 0.5 request 20.
            double localSize = Math.Max(maxX - minX,
                Math.Max(maxY - minY, maxZ - minZ));
            (bool Ok, List<(Pnt, Pnt, Pnt)> Tri, double Scale) r =
                await Task.Run(
                    () => (ReliefMeshTransform.TryScaleUniform(
                        source, factor * localSize, ReliefModelScaleReference.Maximum,
                        out var scaled, out var scale), scaled, scale));
            // A stop requested during the background scaling cancels the call before any mesh is
            // changed.
            if (stopRevision !=
                Volatile.Read(ref _opticalModelChoiceStopRevision))
            {
                Status = OpticalFocusText.T(
                    "ModelChoiceCancelled");
                return false;
            }

            // Everything captured before the await is checked again. If any of it changed, the
            // scaled triangles are discarded instead of being applied to a different state.
            if (!r.Ok || LaserOperationLaunchGate.IsHeld ||
                !IsOpticalFocus || !IsDotMode || IsPhotoPanel ||
                !ReferenceEquals(sourceDocument,
                    InteractiveContext.Current?.Document) ||
                !ReferenceEquals(body, _linkedBody) ||
                !ReferenceEquals(source, mesh.Triangles) ||
                AutoFitOpticalHeight != fit ||
                !TryGetOpticalModelBounds(
                    out CrystalSurfaceFocusBox currentBox) ||
                !SameOpticalModelBounds(currentBox, actualBox) ||
                fit && !IsOpticalImportFitCurrent(fitContext))
            {
                Status = OpticalFocusText.T("ModelChoiceChanged");
                return false;
            }

            // Scaling uses the precomputed triangles about the center of the local box, so the
            // model's local center stays put.
            mesh.ApplyScale(r.Scale, r.Scale, r.Scale,
                new Pnt((minX + maxX) / 2.0, (minY + maxY) / 2.0,
                    (minZ + maxZ) / 2.0), r.Tri);
            // The cached triangle list is updated so it matches the mesh's new list.
            _triangles = mesh.Triangles;
            if (!CrystalModelPlacement.TryGetWorldBounds(body,
                    out Pnt minimum, out Pnt maximum))
                return false;
            // Shifts the body so its world Z center matches the target's Z center. For a target of
            // 0..10 and a world box of 2..6, the offset is (0+10-2-6)/2 = 1.
            double zOffset = (target.MinZ + target.MaxZ - minimum.Z -
                              maximum.Z) / 2.0;
            body.Position =
                body.Position.Translated(new Vec(0, 0, zOffset));
            UpdateModelSize();
            RefreshModelSizeFromLiveBody();
            _InvalidateOpticalPlan();
            sourceDocument?.MarkAsUnsaved();
            InteractiveContext.Current?.UndoHandler?.Commit();
            InteractiveContext.Current?.WorkspaceController
                ?.Invalidate(false, false);
            // A restore record is kept only after a fit. When a restore was already possible, its
            // original Before box is kept, so repeated fits still restore to the bounds from
            // before the first fit. A restore clears the record.
            _opticalModelRestore =
                fit && TryGetOpticalModelBounds(
                    out CrystalSurfaceFocusBox adjusted)
                    ? new OpticalModelRestore(body, mesh, mesh.Triangles,
                        canRestore ? restore!.Before : actualBox, adjusted)
                    : null;
            // The import summary is cleared and rebuilt so it describes the resized body.
            _opticalImportFitSummary = null;
            _opticalImportSummaryBody = null;
            _RefreshOpticalImportSummary();
            Status = string.Format(OpticalFocusText.T(
                    fit ? "ModelChoiceFitted" : "ModelChoiceRestored"),
                ModelHeightMm);
            return true;
        }
        finally
        {
            // Runs for every return inside the try: it clears the busy flag, ends the import
            // started above and refreshes the range hint.
            _opticalModelChoiceBusy = false;
            RaisePropertyChanged(nameof(IsOpticalModelChoiceBusy));
            EndModelImport();
            _RaiseOpticalImportRangeHint();
        }
    }

    /// <summary>
    /// Builds a slice-stack body from a relief mesh and returns it, or null on refusal, change,
    /// cancellation or failure. When installPreparedStack is given, the caller installs the body
    /// instead of it being added to the document, and cancellation and other exceptions reach the
    /// caller.
    /// </summary>
    public async Task<Body?> CreateReliefSliceObjectAsync(
        Body? sourceOverride = null,
        ReliefSettingsComponent? settingsOverride = null,
        double[][]? customStock = null,
        Body[]? stockSources = null,
        bool showProgress = true,
        Action<Body>? installPreparedStack = null)
    {
        if (!SliceCanEdit)
        {
            Status = Tr.T("ReliefStack_CreateBusy");
            return null;
        }

        InteractiveContext? context = InteractiveContext.Current;
        Model? doc = context?.Document;
        // An explicit source body takes precedence over the panel's target body.
        Body? body = sourceOverride ?? _TargetBody();
        var selection = context?.WorkspaceController?.Selection;
        // The selection is copied now so the check after the await can detect a changed selection.
        InteractiveEntity[]? selectedBefore =
            selection?.SelectedEntities?.ToArray();
        // The body must belong to the current document and hold a mesh.
        if (doc == null || body?.OwnerDocument != doc ||
            body.Shape is not MeshShape)
        {
            Status = "请先选中需要切片的浮雕模型。";
            return null;
        }

        ReliefSettingsComponent? existingSettings =
            body.FindComponent<ReliefSettingsComponent>(false);
        ReliefSettingsComponent? settings = settingsOverride;
        if (settings == null)
        {
            if (existingSettings != null)
            {
                // A serialize/deserialize round trip gives an independent copy, so the edits below
                // go onto the new body's settings and leave the source's component untouched. A
                // settings override, by contrast, is edited and attached as it is.
                string snapshot = Serializer.Serialize(existingSettings, null);
                settings = Serializer.Deserialize<ReliefSettingsComponent>(
                    new Reader(ref snapshot, ReadOptions.AllowComments,
                        int.MaxValue, int.MaxValue), null);
            }
            else
            {
                settings = new ReliefSettingsComponent();
            }
        }
        // Only a freshly created component is seeded; a copy or override keeps its values.
        if (existingSettings == null && settingsOverride == null)
            SeedNewComponent(settings, true);
        ReliefMarkRequest request = BuildRequestForTarget(
            null, null, body, false, false, settings);
        // Requests that use dot fill are refused.
        if (request.DotFill)
        {
            Status = "切片对象用于浮雕加工。";
            return null;
        }

        // Custom stock contours force a custom frame and relief mode, and set the stock top and
        // bottom to NaN.
        if (customStock != null)
        {
            request.CustomStockContours = customStock;
            request.FrameShape = ReliefFrameShape.Custom;
            request.Relief = true;
            request.StockTopZMm = request.StockBottomZMm = double.NaN;
        }

        (Body Body, Shape? Shape, Pnt Position, Quaternion Rotation,
            long? NativeId)[]?
            stockIdentities = stockSources?.Select(source =>
                (source, source.Shape, source.Position, source.Rotation,
                    source.GetBoundNativeBodyUid())).ToArray();
        // The snapshot is disposed in the outer finally on every path; a null snapshot is reported
        // as having no sections.
        ReliefGeometrySnapshot? geometry =
            ReliefGeometrySnapshot.Capture(body);
        try
        {
            if (geometry == null)
            {
                Status = Localization.Tr.T("ReliefStack_NoSections");
                return null;
            }

            Shape sourceShape = body.Shape!;
            Pnt sourcePosition = body.Position;
            Quaternion sourceRotation = body.Rotation;
            bool geometryChanged = false;
            // Flags any change on the source shape except collection additions, so edits made
            // during background slicing are caught before the result is used.
            PropertyChangedEventHandler invalidated =
                (_, e) =>
                {
                    if (e is not CollectionChangedEventArgs
                            c || c.Operation !=
                        CollectionOperationType.Addition)
                        geometryChanged = true;
                };
            sourceShape.PropertyChanged += invalidated;
            _previewing = true;
            RaisePropertyChanged(nameof(IsPreviewing));
            // The previous token source is disposed and replaced. The local copy keeps the
            // progress window's cancel tied to this run even if _cts is replaced later.
            _cts?.Dispose();
            _cts = new CancellationTokenSource();
            CancellationTokenSource cts = _cts;
            ReliefProgressWindow? progress = null;
            Body? created = null;
            try
            {
                if (showProgress)
                {
                    progress = new ReliefProgressWindow(
                        Localization.Tr.T("ReliefStack_Create"),
                        () => cts.Cancel());
                }

                progress?.Show();
                ReliefSliceOptions options =
                    ReliefRequestMapper.ToSliceOptions(request);
                options.Progress = (current, total) =>
                {
                    // A zero or negative total reports 0. Otherwise, e.g. current 3 of total 8
                    // gives 37.5, which Math.Round's default to-even rounding turns into 38.
                    int percentage = total <= 0
                        ? 0
                        : (int)Math.Round((double)current / total * 100.0);
                    progress?.Report(percentage, 100);
                };
                // The token only stops Task.Run from starting the work; the check below turns a
                // cancel during stack creation into an OperationCanceledException.
                ReliefSliceStackData data =
                    await Task.Run(() => geometry.CreateStack(options), cts.Token);
                cts.Token.ThrowIfCancellationRequested();
                // The result is dropped if the document, the body's owner, its shape, its
                // transform or the selection changed. It is also dropped if any stock body moved,
                // rotated, changed shape or changed its bound native id.
                if (doc != InteractiveContext.Current?.Document ||
                    body.OwnerDocument != doc || !ReferenceEquals(
                        body.Shape, sourceShape) || geometryChanged ||
                    !sourcePosition.Equals(body.Position) ||
                    !sourceRotation.Equals(body.Rotation) ||
                    selectedBefore != null && !selectedBefore.SequenceEqual(
                        selection!.SelectedEntities) ||
                    stockIdentities?.Any(identity =>
                        !identity.Body.Position.Equals(identity.Position) ||
                        !identity.Body.Rotation.Equals(identity.Rotation) ||
                        !ReferenceEquals(identity.Body.Shape, identity.Shape) ||
                        identity.Body.GetBoundNativeBodyUid() !=
                        identity.NativeId) == true)
                {
                    Status = Localization.Tr.T("ReliefStack_SourceChanged");
                    return null;
                }

                // An empty stack is not turned into a body.
                if (data.Sections.Length == 0)
                {
                    Status = Localization.Tr.T("ReliefStack_NoSections");
                    return null;
                }

                var stack = ReliefSliceShape.Create(data);
                // Stock bodies are linked only when custom stock contours were supplied.
                stack.SetStockLinks(body,
                    customStock == null ? null : stockSources);
                // 光斑随生成的切片对象一起保存。
                stack.SpotSizeMm = request.SpotSizeMm;
                // 模型的雕刻参数转为切片对象的独立参数；浮雕设置上只保留
                // MOPA/PRR 脉宽。
                var object_params =
                    settings.ModelEngravingParameters;
                ((VectorShape)stack).Engraving.InstallDetachedProcessOverrides(
                    object_params);
                // The engraving parameters move to the stack as detached overrides; the settings
                // keep only the MOPA/PRR pulse width.
                settings.ModelEngravingParameters =
                    new ObjectEngravingValues
                    {
                        MopaPrrPulseWidthUs =
                            object_params.MopaPrrPulseWidthUs
                    };
                // 切片对象沿用源模型的深雕标记。
                settings.IsDeepEngravingSource |=
                    WorkspaceController.IsDeepEngravingModel(body);
                // The body sits at the stack center plus the shape's base origin, with Z at the
                // world top or 0 when there is none.
                var position = new Pnt(
                    data.CenterX + stack.BaseOrigin.X,
                    data.CenterY + stack.BaseOrigin.Y,
                    data.WorldTopZMm ?? 0);
                var created2 = Body.CreateForOwnedTopologyTransfer((Shape)stack,
                    Localization.Tr.T("ReliefStack_Name"), body.Layer,
                    body.PenNumber, position, Quaternion.Identity, doc);
                // Stock shape index 3 goes with custom contours here, and the source gets index 2
                // further down. An existing settings override keeps its own contours.
                settings.ProcessModeIndex = 0;
                settings.LayerHeightMm = data.LayerHeight;
                if (customStock != null)
                {
                    settings.Relief = true;
                    settings.StockShapeIndex = 3;
                    if (settingsOverride == null)
                        settings.CustomStockContours = customStock;
                }
                created2.AddComponent(settings);
                // A caller that installs the body itself skips adding it to the document, editing
                // the source settings, committing undo and marking the document unsaved.
                if (installPreparedStack != null) installPreparedStack(created2);
                else
                {
                    doc.Add(created2);
                    // The source body's relief settings are disabled, and created if it had none.
                    // With custom stock, its contours are cleared and its stock index is set to 2.
                    if (existingSettings == null)
                    {
                        existingSettings = new ReliefSettingsComponent();
                        SeedNewComponent(existingSettings, true);
                        body.AddComponent(existingSettings);
                    }

                    existingSettings.Enabled = false;
                    if (customStock != null)
                    {
                        existingSettings.CustomStockContours = null;
                        existingSettings.StockShapeIndex = 2;
                    }

                    context!.UndoHandler?.Commit();
                    doc.MarkAsUnsaved();
                }

                created = created2;
                // Selecting the new body and binding its settings happen on both install paths.
                context!.WorkspaceController!.Selection
                    .SelectEntity(created, SelectionManager.SelectionMode.Exclusive);
                _BindComponent(settings);
                ReliefViewportPathPreview.Hide();
                Status = $"已生成 {stack.LayerCount} 层；阳刻轮廓和填充作用于整个切片对象。";
            }
            catch (OperationCanceledException)
            {
                Status = Localization.Tr.T("ReliefStack_CreateCancelled");
                // A caller that installs the body itself gets the cancellation rethrown after
                // Status is set.
                if (installPreparedStack != null) throw;
            }
            catch (Exception ex) when (installPreparedStack == null)
            {
                // This catch is active only without installPreparedStack; otherwise the exception
                // reaches the caller.
                Status = "切片失败：" + ex.Message;
            }
            finally
            {
                // The handler is removed, progress is closed and previewing is cleared whether
                // creation succeeded, was cancelled or threw.
                sourceShape.PropertyChanged -= invalidated;
                progress?.CloseSafe();
                _previewing = false;
                RaisePropertyChanged(nameof(IsPreviewing));
            }

            // The panel mode change, selection sync and event happen only on success, after
            // previewing has been cleared.
            if (created != null)
            {
                SetTransientPanelMode(0);
                SyncWithSelection();
                SliceObjectCreated?.Invoke();
            }

            return created;
        }
        finally
        {
            // The geometry snapshot is released on every path, including the early returns.
            geometry?.Dispose();
        }
    }
}
