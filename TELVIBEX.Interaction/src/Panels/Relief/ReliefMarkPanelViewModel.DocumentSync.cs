/*
 * Keeps the relief panel's view-model in step with the open document, the current selection, and
 * the ReliefSettingsComponent on the bound mesh body. SyncWithDocument rescans the document after
 * a document switch, or when a linked body no longer belongs to it, and picks a mesh body, a
 * workpiece-frame body and a photo-engraving body. SyncWithSelection reacts to selection changes:
 * it restores a photo body, binds a newly selected mesh, or rebinds the target's component.
 * Binding subscribes to the component's PropertyChanged so later component edits flow into panel
 * properties, while the Seed methods push panel values the other way. Every bulk copy saves the
 * shared _restoring flag, sets it, and restores the saved value in finally; _OnComponentChanged
 * ignores events while the flag is set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;
using Microsoft.Win32;
using OpenCvSharp;
using OpenCvSharp.WpfExtensions;
using TELVIBEX.Common;
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Core.Relief;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;
using TELVIBEX.Resources;
using Localization = TELVIBEX.Resources.Localization;


namespace TELVIBEX.Interaction.Panels.Relief
{
    public sealed partial class ReliefMarkPanelViewModel : BaseObject
    {
        /// <summary>
        /// Reloads photo-engraving panel values from a body whose shape is ImageGeneratedShape and
        /// that carries a PhotoEngravingComponent, and returns silently for any other body. With
        /// switchPanel it also selects panel mode 3, then either reports a status or starts a
        /// document preview when no usable cached preview exists.
        /// </summary>
        private void _RestorePhotoBody(Body body, bool switchPanel)
        {
            if (body?.Shape is not ImageGeneratedShape image)
                return;
            var photo = body.FindComponent<PhotoEngravingComponent>();
            if (photo == null)
                return;

            // The previous value is restored rather than false, so a call made from inside
            // SyncWithDocument, which has already set the flag, leaves it set when this method
            // returns.
            bool prevRestoring = _restoring;
            _restoring = true;
            try
            {
                _photoBody = body;
                // The component's stored SourcePath wins, and the shape's ImagePath is used only
                // when that is null or blank.
                string? sourcePath = !string.IsNullOrWhiteSpace(photo.SourcePath)
                    ? photo.SourcePath
                    : image.ImagePath;
                PhotoPath = sourcePath;
                if (!string.IsNullOrWhiteSpace(sourcePath) && File.Exists(sourcePath))
                {
                    (int w, int h) size = PhotoPointCloudSlicer.ReadEncodedImageSize(sourcePath);
                    // The aspect ratio comes from the encoded image's pixel size, for example 3000
                    // x 2000 gives 2000 / 3000 ≈ 0.667.
                    _photoHeightPerWidth = (double)size.h / size.w;
                }
                else
                {
                    // Without a readable source file, the ratio falls back to the stored physical
                    // size; the 1e-9 guard avoids dividing by zero and yields a square ratio of 1.
                    _photoHeightPerWidth = image.PhysicalWidth > 1e-9
                        ? image.PhysicalHeight / image.PhysicalWidth
                        : 1;
                }

                // A zero or negative stored width is replaced by 60 mm, so the panel never shows a
                // zero photo width.
                PhotoWidthMm = image.PhysicalWidth > 1e-9 ? image.PhysicalWidth : 60;
                PhotoDotPitchMm = photo.DotPitchMm;
                PhotoDotDurationMs = photo.DotDurationMs;
                PhotoInvert = photo.InvertGray;
                PhotoBlackPoint = photo.BlackPoint;
                PhotoWhitePoint = photo.WhitePoint;
                PhotoGamma = photo.Gamma;
                PhotoMinInkThreshold = photo.MinInkThreshold;
                PhotoDensityGain = photo.DensityGain;
                PhotoDotOrderIndex = photo.DotOrderMode;
                // The height is not assigned here, so its change notification is raised by hand
                // after the width and ratio have been updated.
                RaisePropertyChanged(nameof(PhotoHeightMm));

                string previewPath = photo.PreviewTexturePath;
                // A missing or blank cached preview texture is replaced by the placeholder path,
                // so the shape always gets some override texture.
                if (string.IsNullOrWhiteSpace(previewPath) || !File.Exists(previewPath))
                    previewPath = PhotoPointCloudPreviewRenderer.GetPlaceholderPath();
                image.TextureOverridePath = previewPath;

                if (switchPanel)
                {
                    // The backing field is written and the panel-mode notification is raised
                    // explicitly, instead of going through a property setter.
                    _panelModeIndex = 3;
                    _RaisePanelMode();
                }
            }
            catch (Exception ex)
            {
                // A failure during restore is only reported in Status; the finally block still
                // restores the flag, and the code after it still runs.
                Status = string.Format(Localization.Tr.T("ReliefVm_Status_PhotoRestoreFailed"), ex.Message);
            }
            finally { _restoring = prevRestoring; }

            // The status and preview work below runs only after _restoring has been put back, and
            // only when the panel was switched.
            if (!switchPanel)
                return;
            if (HasPhoto)
            {
                // A cached preview counts only when it has a positive point count and its texture
                // file still exists. Otherwise an async preview is started and this method sets no
                // status itself.
                bool hasVisibleCachedPreview = photo.PreviewPointCount > 0
                    && !string.IsNullOrWhiteSpace(photo.PreviewTexturePath)
                    && File.Exists(photo.PreviewTexturePath);
                if (!hasVisibleCachedPreview)
                {
                    _TriggerPhotoDocumentPreviewAsync(true);
                    return;
                }
                Status = string.Format(Localization.Tr.T("ReliefVm_Status_PhotoRestored"), body.Name, photo.PreviewPointCount);
            }
            else
            {
                Status = string.Format(Localization.Tr.T("ReliefVm_Status_PhotoRestoredMissingSource"),
                    body.Name, PhotoPath);
            }
        }

        /// <summary>
        /// Returns false when the panel state is kept as it is, and true after it has reset its
        /// links and rebound them to the bodies of the current document.
        /// </summary>
        public bool SyncWithDocument()
        {
            Model? doc = InteractiveContext.Current?.Document;
            // A collected weak target reads as null, so with no current document this also counts
            // as the same document.
            bool sameDocument = _syncedDocRef != null && _syncedDocRef.Target == doc;
            // A linked body is invalid once its OwnerDocument is not the current document, for
            // example after it was removed or the document was replaced.
            bool invalidLinkedBody = _linkedBody != null && !ReferenceEquals(_linkedBody.OwnerDocument, doc);
            bool invalidStockBody = _stockBody != null && !ReferenceEquals(_stockBody.OwnerDocument, doc);
            bool invalidPhotoBody = _photoBody != null && !ReferenceEquals(_photoBody.OwnerDocument, doc);
            // Any document change or stale link cancels a pending red-light mark handoff before
            // the links are reset.
            if (!sameDocument
                || invalidLinkedBody
                || invalidStockBody
                || invalidPhotoBody)
                CancelRedLightMarkHandoff();
            if (sameDocument
                && !invalidLinkedBody
                && !invalidStockBody
                && !invalidPhotoBody)
            {
                // In the same document with valid links, nothing is rebuilt while a mesh or photo
                // body is already linked, or when there is no document at all.
                if (_linkedBody != null
                    || _photoBody != null
                    || doc == null)
                    return false;
                // With nothing linked, a rescan happens only if the document contains a mesh or
                // photo-engraving body; a document holding only boxes returns false and keeps the
                // panel untouched.
                bool hasRelatedBody = false;
                foreach (Body candidate in doc.OfType<Body>())
                {
                    if (candidate.Shape is MeshShape
                        || candidate.FindComponent<PhotoEngravingComponent>() != null)
                    {
                        hasRelatedBody = true;
                        break;
                    }
                }
                if (!hasRelatedBody)
                    return false;
            }
            // The document is recorded before the reset, so the next call sees it as the same
            // document.
            _syncedDocRef = new WeakReference(doc);
            bool prevRestoring = _restoring;
            _restoring = true;
            try
            {
                // The component is unbound first, so events from the old component no longer reach
                // the panel while the fields are cleared.
                _BindComponent(null);
                _linkedBody = null;
                _RaiseModelSourceCapabilities();
                _photoBody = null;
                _stockBody = null;
                _triangles = null;
                // A pending photo preview is cancelled; ObjectDisposedException is swallowed
                // because the token source may already be disposed.
                try { _photoDocumentPreviewCts?.Cancel(); }
                catch (ObjectDisposedException) { }
                PhotoPath = null;
                LoadedModelName = null;
                _liveSizeSig = default;
                StockSizeMm = 0;
                StockXMm = 0;
                StockYMm = 0;
                StockZMm = 0;
                // The stock shape goes back to 2 only for a new document; in the same document the
                // user's current choice is kept.
                if (!sameDocument)
                    StockShapeIndex = 2;
                _modelCx = _modelCy = _modelCz = 0;
                // Failures while hiding the viewport path preview are ignored, so they cannot
                // abort the rescan.
                try { ReliefViewportPathPreview.Hide(); } catch { }

                Body? fallbackMesh = null;
                MeshShape? fallbackMeshShape = null;
                Body? activePhoto = null;

                // The user edits one operation, but documents can contain several
                // reusable frames.  Prefer the selected mesh when its panel data
                // already exists; otherwise we would reconstruct that mesh's old
                // stock/process values and make the 3D frame feel unrelated.
                Body? selectedBody = InteractiveContext.Current?.WorkspaceController?.Selection?.SelectedEntities
                    ?.OfType<Body>().FirstOrDefault();
                // A single pass picks the first photo-engraving body, one mesh body, and the first
                // Box or Sphere on a workpiece-frame layer.
                if (doc != null)
                {
                    foreach (Body candidate in doc.OfType<Body>())
                    {
                        if (activePhoto == null
                            && candidate.Shape is ImageGeneratedShape
                            && candidate.FindComponent<PhotoEngravingComponent>() != null)
                        {
                            activePhoto = candidate;
                        }
                        if (candidate.Shape is MeshShape mesh)
                        {
                            // A candidate replaces the chosen mesh when none is chosen yet, when
                            // the candidate is the selected body, or when the chosen mesh is not
                            // selected and has no settings while the candidate has them. With
                            // meshes A (no settings), B (settings) and C (selected), A is taken,
                            // then B, then C; a later D with settings does not replace C.
                            if (fallbackMesh == null || candidate == selectedBody
                                || (!ReferenceEquals(fallbackMesh, selectedBody)
                                    && fallbackMesh.FindComponent<ReliefSettingsComponent>() == null
                                    && candidate.FindComponent<ReliefSettingsComponent>() != null))
                            {
                                fallbackMesh = candidate;
                                fallbackMeshShape = mesh;
                            }
                            // Mesh bodies skip the stock check, so a mesh is never used as the
                            // workpiece frame.
                            continue;
                        }
                        // _stockBody was cleared above, so the first matching frame body wins.
                        if (_stockBody == null
                            && _IsWorkpieceFrameLayer(candidate.Layer?.Name)
                            && candidate.Shape is Box or Sphere)
                        {
                            _stockBody = candidate;
                        }
                    }
                }
                RaisePropertyChanged(nameof(HasLoadedTriangles));
                _photoBody = activePhoto;

                // The photo is restored only when it is the selected body or when no mesh exists.
                // The mesh is still bound first, so _linkedBody is set even when the photo panel
                // ends up active.
                bool restorePhoto = activePhoto != null
                    && (ReferenceEquals(selectedBody, activePhoto) || fallbackMesh == null);
                if (fallbackMesh != null)
                    _BindBody(fallbackMesh, fallbackMeshShape!);
                if (restorePhoto)
                {
                    // Returning inside try still runs the finally block that restores _restoring.
                    _RestorePhotoBody(activePhoto!, switchPanel: true);
                    return true;
                }
                // With neither a mesh nor a photo body, the model size is cleared and the user is
                // prompted to choose material and process.
                if (fallbackMesh == null)
                {
                    UpdateModelSize(null);
                    Status = Localization.Tr.T("ReliefVm_Status_SelectMaterialAndProcess");
                    return true;
                }
            }
            finally { _restoring = prevRestoring; }

            return true;
        }

        /// <summary>
        /// Returns true when the selection caused a rebind or a restore of panel values, and false
        /// when the panel already matches the selection.
        /// </summary>
        public bool SyncWithSelection()
        {
            WorkspaceController? ws = InteractiveContext.Current?.WorkspaceController;

            Body? selectedBody = ws?.Selection?.SelectedEntities?.OfType<Body>().FirstOrDefault();
            // Without a selected body, the linked mesh becomes the command target.
            Body? targetBody = selectedBody ?? _linkedBody;
            // Slice commands are refreshed only when the command target actually changes.
            if (!ReferenceEquals(targetBody, _commandTarget))
            {
                _commandTarget = targetBody;
                RefreshSliceCommands();
            }

            // While a slice body with a ReliefSliceShape is selected, only the component is synced
            // and its geometry is observed; the photo and mesh branches below are skipped.
            if (SelectedSliceBody?.Shape is ReliefSliceShape selectedSlice)
            {
                bool changed = _SyncTargetComponent();
                if (!ReferenceEquals(selectedSlice, _observedSliceGeometry))
                    ObserveSliceGeometry(selectedSlice);
                return changed;
            }
            // Geometry observation stops as soon as no slice is selected.
            if (_observedSliceGeometry != null)
                ObserveSliceGeometry(null);

            // With nothing selected, the component of _TargetBody is synced instead.
            if (selectedBody == null)
                return _SyncTargetComponent();

            if (selectedBody.Shape is ImageGeneratedShape
                && selectedBody.FindComponent<PhotoEngravingComponent>() != null)
            {
                // Selecting the photo body that the photo panel already shows is a no-op and
                // returns false.
                if (ReferenceEquals(selectedBody, _photoBody)
                    && IsPhotoPanel
                    && HasPhoto)
                    return false;
                _RestorePhotoBody(selectedBody, switchPanel: true);
                return true;
            }

            // Only a different mesh is rebound; reselecting the linked mesh falls through to the
            // component sync.
            if (!ReferenceEquals(selectedBody, _linkedBody)
                && selectedBody.Shape is MeshShape mesh)
            {
                _BindBody(selectedBody, mesh);
                return true;
            }
            return _SyncTargetComponent();
        }

        private void _RestoreZRange(ReliefSettingsComponent rs)
        {
            UseZRange = rs.UseZRange;
            ZStartMm = rs.ZStartMm;
            ZEndMm = rs.ZEndMm;
        }

        /// <summary>
        /// Rebinds the panel to the ReliefSettingsComponent of the current target body and copies
        /// its values. Returns false when the same component is already bound and the process mode
        /// already agrees.
        /// </summary>
        private bool _SyncTargetComponent()
        {
            Body? targetBody = _TargetBody();
            Body? selectedBody = InteractiveContext.Current?.WorkspaceController
                ?.Selection?.SelectedEntities?.OfType<Body>().FirstOrDefault();
            // The whole model counts as selected only when the target body is also the first
            // selected body.
            bool wholeModelSelected = targetBody != null && ReferenceEquals(targetBody, selectedBody);
            ReliefSettingsComponent? rs = targetBody?.FindComponent<ReliefSettingsComponent>();
            // The skip test: with a component, its ProcessModeIndex must match the panel; without
            // one, the whole model must not be selected or the panel must already be in mode 0. No
            // component, target selected and panel in mode 1 therefore proceeds and resets to mode
            // 0.
            if (ReferenceEquals(rs, _syncedComponent)
                && (rs != null
                    ? rs.ProcessModeIndex == _processModeIndex
                    : !wholeModelSelected || _processModeIndex == 0))
                return false;
            bool prevRestoring = _restoring;
            _restoring = true;
            try
            {
                _BindComponent(rs);   // 绑定后续参数的自动同步
                if (rs != null)
                    _RestoreComponentSettings(rs, preserveAutomaticDimensions: false);
                else if (wholeModelSelected)
                {
                    // A selected body without a component gets the default stock shape 2, and
                    // process mode 1 is dropped back to 0 with BottomUp cleared.
                    StockShapeIndex = 2;
                    if (_processModeIndex == 1)
                    {
                        ProcessModeIndex = 0;
                        BottomUp = false;
                    }
                }
            }
            finally { _restoring = prevRestoring; }
            return true;
        }

        /// <summary>把组件的工艺/材料参数复制进面板属性（切换目标模型时使用）。</summary>
        private void _RestoreComponentSettings(ReliefSettingsComponent rs, bool preserveAutomaticDimensions = true)
        {
            ProcessModeIndex = rs.ProcessModeIndex;
            LayerHeightMm = rs.LayerHeightMm;
            PassesPerLayer = rs.PassesPerLayer;
            MoveEveryNLayers = rs.MoveEveryNLayers;
            MechanicalZStepModeIndex = rs.MechanicalZStepModeIndex;
            MechanicalZStepMm = rs.MechanicalZStepMm;
            ContourEnabled = rs.ContourEnabled;
            CleaningContourEnabled = rs.CleaningContourEnabled;
            FillPatternIndex = rs.FillPatternIndex;
            HatchMm = rs.HatchMm;
            AngleIncDeg = rs.AngleIncDeg;
            UseAutoConnect = rs.UseAutoConnect;
            CleaningEnabled = rs.CleaningEnabled;
            CleaningAutoSize = rs.CleaningAutoSize;
            CleaningWholeArea = rs.CleaningWholeArea;
            CleaningEveryNLayers = rs.CleaningEveryNLayers;
            CleaningPasses = rs.CleaningPasses;
            CleaningAngleDeg = rs.CleaningAngleDeg;
            CleaningShapeIndex = rs.CleaningShapeIndex;
            CleaningRadiusMm = rs.CleaningRadiusMm;
            CleaningHatchMm = rs.CleaningHatchMm;
            CleaningPenIndex = rs.CleaningPenIndex;
            LayerStartN = rs.LayerStartN;
            LayerEndN = rs.LayerEndN;
            _RestoreZRange(rs);
            DotPitchMm = rs.DotPitchMm;
            DotDurationMs = rs.DotDurationMs;
            DotSurfaceIndex = rs.DotSurfaceIndex;
            DotScanContinuous = rs.DotScanContinuous;
            DotOrderIndex = rs.DotOrderIndex;
            RefractionIndex = rs.RefractionIndex;
            Relief = rs.Relief;

            BottomUp = rs.BottomUp;

            StockShapeIndex = rs.StockShapeIndex;
            // When preserving, a stored size at or below SurfaceFocusMatchToleranceMm is skipped,
            // so a stored StockXMm of 0 keeps the panel's current X value; every other field is
            // always copied.
            if (!preserveAutomaticDimensions
                || rs.StockSizeMm > SurfaceFocusMatchToleranceMm)
                StockSizeMm = rs.StockSizeMm;
            if (!preserveAutomaticDimensions
                || rs.StockXMm > SurfaceFocusMatchToleranceMm)
                StockXMm = rs.StockXMm;
            if (!preserveAutomaticDimensions
                || rs.StockYMm > SurfaceFocusMatchToleranceMm)
                StockYMm = rs.StockYMm;
            if (!preserveAutomaticDimensions
                || rs.StockZMm > SurfaceFocusMatchToleranceMm)
                StockZMm = rs.StockZMm;
            CutStockBottom = rs.CutStockBottom;
            if (!preserveAutomaticDimensions
                || rs.CrystalSizeXMm > SurfaceFocusMatchToleranceMm)
                CrystalSizeXMm = rs.CrystalSizeXMm;
            if (!preserveAutomaticDimensions
                || rs.CrystalSizeYMm > SurfaceFocusMatchToleranceMm)
                CrystalSizeYMm = rs.CrystalSizeYMm;
        }

        /// <summary>绑定网格 Body，并从其组件恢复面板参数。</summary>
        private void _BindBody(Body meshBody, MeshShape mesh)
        {
            // The stopwatch splits the bind time into three parts that are logged in the finally
            // block.
            Stopwatch bindStopwatch = Stopwatch.StartNew();
            long pointCloudLoadMs = 0;
            long boundsAndEstimateQueueMs = 0;
            // Captured before anything is rebound, so a user already in the photo panel stays
            // there after the mesh is bound.
            bool wasInPhotoPanel = _panelModeIndex == 3 && HasPhoto;
            bool prevRestoring = _restoring;
            _restoring = true;
            try
            {
                _linkedBody = meshBody;
                _RaiseModelSourceCapabilities();
                _RefreshCleaningPenOptions();

                IReadOnlyList<(Pnt, Pnt, Pnt)>? tris = mesh.Triangles;
                // pointCloudLoadMs measures only the time taken to fetch mesh.Triangles.
                pointCloudLoadMs = bindStopwatch.ElapsedMilliseconds;
                // 恢复模组的全部参数
                ReliefSettingsComponent? rs = meshBody.FindComponent<ReliefSettingsComponent>();
                _BindComponent(rs);
                // A null or empty triangle list is treated as a missing source: no triangles are
                // kept, and the status names the body and its source path.
                if (tris != null && tris.Count > 0)
                {
                    _triangles = tris;
                    // The size and transform signatures of the bound mesh are stored in fields.
                    _liveSizeSig = _SizeSig(tris);
                    _liveTransformSig = _TransformSig(meshBody);
                    string? loadedName = Path.GetFileName(mesh.SourcePath);
                    // The file name of the source path is preferred; the body name is used when
                    // that name is null or empty.
                    LoadedModelName = loadedName is { Length: > 0 } ? loadedName : meshBody.Name;
                    UpdateModelSize(_MeshLocalBounds(mesh));
                    // This interval covers the bounds computation and UpdateModelSize.
                    boundsAndEstimateQueueMs = bindStopwatch.ElapsedMilliseconds - pointCloudLoadMs;
                }
                else
                {
                    _triangles = null;
                    LoadedModelName = meshBody.Name;
                    UpdateModelSize(null);
                    Status = string.Format(Localization.Tr.T("ReliefVm_Status_ModelSourceMissing"),
                        meshBody.Name, mesh.SourcePath);
                }
                // For a mesh with a positive ImageWidthMm, its image width, depth and invert flag
                // are copied into the panel.
                if (mesh.ImageWidthMm > 1e-9)
                {
                    ImageWidthMm = mesh.ImageWidthMm;
                    TotalDepthMm = mesh.ImageDepthMm;
                    InvertGray = mesh.ImageInvert;
                }
                if (rs != null)
                    _RestoreComponentSettings(rs, preserveAutomaticDimensions: true);
                else
                {
                    // A generic BodyMeshShape has no material/process data.
                    // Initialize only the persistent defaults so another
                    // STL/STEP file cannot inherit the previous model's
                    // workpiece or laser settings.
                    StockShapeIndex = 2;
                    if (_processModeIndex == 1)
                    {
                        ProcessModeIndex = 0;
                        BottomUp = false;
                    }
                }
                // Restore the panel that belongs to the selected mesh.
                _panelModeIndex = wasInPhotoPanel
                    ? 3
                    : _processModeIndex == 1
                    ? 1
                    : mesh.ImageWidthMm > 1e-9 ? 2 : 0;
                _RaisePanelMode();

                // The restored-model status is set only when triangles were loaded; the
                // missing-source status was set earlier.
                if (_triangles != null)
                    Status = string.Format(
                        Localization.Tr.T("ReliefVm_Status_ModelRestored"),
                        LoadedModelName, _triangles.Count, ModelSizeText,
                        Localization.Tr.T(rs?.ProcessModeIndex == 1
                            ? "ReliefVm_Process_DeepPointCloud"
                            : "ReliefVm_Process_Relief"),
                        rs?.Relief == true ? Localization.Tr.T("ReliefVm_Qualifier_PositiveRelief") : "",
                        _stockBody != null ? Localization.Tr.T("ReliefVm_Qualifier_FrameLinked") : "");
                RaisePropertyChanged(nameof(HasLoadedTriangles));
            } finally {
                _restoring = prevRestoring;
                // Logged in finally, so timings are written even when binding throws.
                // componentAndNotificationsMs is the remainder: 120 ms total, 10 ms geometry and
                // 30 ms bounds give 80 ms.
                HardwareRuntimeLog.Write("UI.25D.WizardModelBound", null,
                    new Dictionary<string, object?>
                    {
                        ["geometryMs"] = pointCloudLoadMs,
                        ["boundsAndEstimateQueueMs"] = boundsAndEstimateQueueMs,
                        ["componentAndNotificationsMs"] = bindStopwatch.ElapsedMilliseconds
                            - pointCloudLoadMs
                            - boundsAndEstimateQueueMs,
                        ["triangleCount"] = _triangles?.Count ?? 0
                    }, null);
            }
        }

        /// <summary>
        /// Keeps at most one subscribed component: binding the same instance again does nothing,
        /// and the old subscription is removed before the new one is added.
        /// </summary>
        private void _BindComponent(ReliefSettingsComponent? rs)
        {
            if (ReferenceEquals(_syncedComponent, rs)) return;
            if (_syncedComponent != null)
                _syncedComponent.PropertyChanged -= _OnComponentChanged;
            _syncedComponent = rs;
            if (rs != null)
                rs.PropertyChanged += _OnComponentChanged;
        }

        private void _OnComponentChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Events are ignored while restoring, as well as events from any component that is no
            // longer the bound one.
            if (_restoring || sender is not ReliefSettingsComponent rs
                || !ReferenceEquals(rs, _syncedComponent))
                return;
            // 组件已不属于当前目标：重新绑定当前目标的组件。
            if (!ReferenceEquals(rs, _TargetBody()?.FindComponent<ReliefSettingsComponent>()))
            {
                _SyncTargetComponent();
                return;
            }
            // The flag stays set during the copy, as in the other restore paths, so any component
            // event raised in the meantime is dropped by the check above.
            bool prevRestoring = _restoring;
            _restoring = true;
            try
            {
                switch (e.PropertyName)
                {
                    case nameof(ReliefSettingsComponent.ProcessModeIndex): ProcessModeIndex = rs.ProcessModeIndex; break;
                    case nameof(ReliefSettingsComponent.LayerHeightMm): LayerHeightMm = rs.LayerHeightMm; break;
                    case nameof(ReliefSettingsComponent.PassesPerLayer): PassesPerLayer = rs.PassesPerLayer; break;
                    case nameof(ReliefSettingsComponent.MoveEveryNLayers): MoveEveryNLayers = rs.MoveEveryNLayers; break;
                    case nameof(ReliefSettingsComponent.MechanicalZStepModeIndex):
                        MechanicalZStepModeIndex = rs.MechanicalZStepModeIndex; break;
                    case nameof(ReliefSettingsComponent.MechanicalZStepMm): MechanicalZStepMm = rs.MechanicalZStepMm; break;
                    case nameof(ReliefSettingsComponent.ContourEnabled): ContourEnabled = rs.ContourEnabled; break;
                    case nameof(ReliefSettingsComponent.CleaningContourEnabled): CleaningContourEnabled = rs.CleaningContourEnabled; break;
                    case nameof(ReliefSettingsComponent.FillPatternIndex): FillPatternIndex = rs.FillPatternIndex; break;
                    case nameof(ReliefSettingsComponent.HatchMm): HatchMm = rs.HatchMm; break;
                    case nameof(ReliefSettingsComponent.AngleIncDeg): AngleIncDeg = rs.AngleIncDeg; break;
                    case nameof(ReliefSettingsComponent.UseAutoConnect): UseAutoConnect = rs.UseAutoConnect; break;
                    case nameof(ReliefSettingsComponent.CleaningEnabled): CleaningEnabled = rs.CleaningEnabled; break;
                    case nameof(ReliefSettingsComponent.CleaningAutoSize): CleaningAutoSize = rs.CleaningAutoSize; break;
                    case nameof(ReliefSettingsComponent.CleaningWholeArea): CleaningWholeArea = rs.CleaningWholeArea; break;
                    case nameof(ReliefSettingsComponent.CleaningEveryNLayers): CleaningEveryNLayers = rs.CleaningEveryNLayers; break;
                    case nameof(ReliefSettingsComponent.CleaningPasses): CleaningPasses = rs.CleaningPasses; break;
                    case nameof(ReliefSettingsComponent.CleaningAngleDeg): CleaningAngleDeg = rs.CleaningAngleDeg; break;
                    case nameof(ReliefSettingsComponent.CleaningShapeIndex): CleaningShapeIndex = rs.CleaningShapeIndex; break;
                    case nameof(ReliefSettingsComponent.CleaningRadiusMm): CleaningRadiusMm = rs.CleaningRadiusMm; break;
                    case nameof(ReliefSettingsComponent.CleaningHatchMm): CleaningHatchMm = rs.CleaningHatchMm; break;
                    case nameof(ReliefSettingsComponent.CleaningPenIndex): CleaningPenIndex = rs.CleaningPenIndex; break;
                    case nameof(ReliefSettingsComponent.LayerStartN): LayerStartN = rs.LayerStartN; break;
                    case nameof(ReliefSettingsComponent.LayerEndN): LayerEndN = rs.LayerEndN; break;
                    case nameof(ReliefSettingsComponent.UseZRange): UseZRange = rs.UseZRange; break;
                    case nameof(ReliefSettingsComponent.ZStartMm): ZStartMm = rs.ZStartMm; break;
                    case nameof(ReliefSettingsComponent.ZEndMm): ZEndMm = rs.ZEndMm; break;
                    case nameof(ReliefSettingsComponent.DotPitchMm): DotPitchMm = rs.DotPitchMm; break;
                    case nameof(ReliefSettingsComponent.DotDurationMs): DotDurationMs = rs.DotDurationMs; break;
                    case nameof(ReliefSettingsComponent.DotSurfaceIndex): DotSurfaceIndex = rs.DotSurfaceIndex; break;
                    case nameof(ReliefSettingsComponent.DotScanContinuous): DotScanContinuous = rs.DotScanContinuous; break;
                    case nameof(ReliefSettingsComponent.DotOrderIndex): DotOrderIndex = rs.DotOrderIndex; break;
                    case nameof(ReliefSettingsComponent.RefractionIndex): RefractionIndex = rs.RefractionIndex; break;
                    case nameof(ReliefSettingsComponent.Relief): Relief = rs.Relief; break;
                    case nameof(ReliefSettingsComponent.BottomUp): BottomUp = rs.BottomUp; break;
                    case nameof(ReliefSettingsComponent.StockShapeIndex): StockShapeIndex = rs.StockShapeIndex; break;
                    // As with the preserving restore, a size at or below
                    // SurfaceFocusMatchToleranceMm is ignored here and the panel value is kept.
                    case nameof(ReliefSettingsComponent.StockSizeMm):
                        if (rs.StockSizeMm > SurfaceFocusMatchToleranceMm)
                            StockSizeMm = rs.StockSizeMm;
                        break;
                    case nameof(ReliefSettingsComponent.StockXMm):
                        if (rs.StockXMm > SurfaceFocusMatchToleranceMm)
                            StockXMm = rs.StockXMm;
                        break;
                    case nameof(ReliefSettingsComponent.StockYMm):
                        if (rs.StockYMm > SurfaceFocusMatchToleranceMm)
                            StockYMm = rs.StockYMm;
                        break;
                    case nameof(ReliefSettingsComponent.StockZMm):
                        if (rs.StockZMm > SurfaceFocusMatchToleranceMm)
                            StockZMm = rs.StockZMm;
                        break;
                    case nameof(ReliefSettingsComponent.CutStockBottom): CutStockBottom = rs.CutStockBottom; break;
                    case nameof(ReliefSettingsComponent.CrystalSizeXMm):
                        if (rs.CrystalSizeXMm > SurfaceFocusMatchToleranceMm)
                            CrystalSizeXMm = rs.CrystalSizeXMm;
                        break;
                    case nameof(ReliefSettingsComponent.CrystalSizeYMm):
                        if (rs.CrystalSizeYMm > SurfaceFocusMatchToleranceMm)
                            CrystalSizeYMm = rs.CrystalSizeYMm;
                        break;
                }
            }
            finally { _restoring = prevRestoring; }
        }

        /// <summary>
        /// A cheap fingerprint of the mesh: the triangle count plus the coordinate sums of the
        /// first triangle's first vertex, the middle triangle's first vertex and the last
        /// triangle's third vertex. It indexes tris[0], so the list must not be empty; _BindBody
        /// calls it only when Count &gt; 0.
        /// </summary>
        private static (int, double, double, double) _SizeSig(IReadOnlyList<(Pnt, Pnt, Pnt)> tris)
        {
            Pnt first = tris[0].Item1;
            Pnt mid = tris[tris.Count / 2].Item1;
            Pnt last = tris[^1].Item3;
            return (tris.Count,
                first.X + first.Y + first.Z,
                mid.X + mid.Y + mid.Z,
                last.X + last.Y + last.Z);
        }

        /// <summary>将当前面板参数下发到一个组件。</summary>
        public void SeedComponent(ReliefSettingsComponent? rs)
        {
            if (rs == null) return;
            rs.ProcessModeIndex = _processModeIndex;
            rs.LayerHeightMm = _layerHeightMm;
            rs.PassesPerLayer = _passesPerLayer;
            rs.MoveEveryNLayers = _moveEveryNLayers;
            rs.MechanicalZStepModeIndex = _mechanicalZStepModeIndex;
            rs.MechanicalZStepMm = _mechanicalZStepMm;
            rs.ContourEnabled = ContourEnabled;
            rs.CleaningContourEnabled = CleaningContourEnabled;
            rs.FillPatternIndex = _fillPatternIndex;
            rs.HatchMm = _hatchMm;
            rs.AngleIncDeg = _angleIncDeg;
            rs.UseAutoConnect = _useAutoConnect;
            rs.CleaningEnabled = _cleaningEnabled;
            rs.CleaningAutoSize = _cleaningAutoSize;
            rs.CleaningWholeArea = _cleaningWholeArea;
            rs.CleaningEveryNLayers = _cleaningEveryNLayers;
            rs.CleaningPasses = _cleaningPasses;
            rs.CleaningAngleDeg = _cleaningAngleDeg;
            rs.CleaningShapeIndex = _cleaningShapeIndex;
            rs.CleaningRadiusMm = _cleaningRadiusMm;
            rs.CleaningHatchMm = _cleaningHatchMm;
            rs.CleaningPenIndex = _cleaningPenIndex;
            rs.LayerStartN = _layerStartN;
            rs.LayerEndN = _layerEndN;
            rs.UseZRange = _useZRange;
            rs.ZStartMm = _zStartMm;
            rs.ZEndMm = _zEndMm;
            rs.DotPitchMm = _dotPitchMm;
            rs.DotDurationMs = _dotDurationMs;
            rs.DotSurfaceIndex = _dotSurfaceIndex;
            rs.DotScanContinuous = _dotScanContinuous;
            rs.DotOrderIndex = _dotOrderIndex;
            rs.RefractionIndex = _refractionIndex;
            rs.Relief = _relief;
            rs.BottomUp = _bottomUp;
            rs.StockShapeIndex = _stockShapeIndex;
            rs.StockSizeMm = _stockSizeMm;
            rs.StockXMm = _stockXMm;
            rs.StockYMm = _stockYMm;
            rs.StockZMm = _stockZMm;
            rs.CutStockBottom = _cutStockBottom;
            rs.CrystalSizeXMm = _crystalSizeXMm;
            rs.CrystalSizeYMm = _crystalSizeYMm;
        }

        /// <summary>材料预设必须成为当前导入模型的持久组件。创建 3D 模型时再按
        /// 尺寸补齐 Box/宝石尺寸；恢复时仍优先采用文件已保存的完整配方。</summary>
        public void SeedComponentForBody(Body? body, ReliefSettingsComponent? rs,
            bool useStoredDefaults = false)
        {
            if (rs == null) return;

            if (useStoredDefaults)
                SeedNewComponent(rs, true);
            else
            {
                SeedComponent(rs);
                // 加工类型属于当前 3D 需求，只在初始种子中归零，避免复制成另一种模式。
                if (_processModeIndex == 1)
                {
                    rs.ProcessModeIndex = 0;
                    rs.BottomUp = false;
                }
            }
            // The component is bound and the panel's stock shape is changed only when the body is
            // the current target, so seeding another body leaves the panel alone.
            if (ReferenceEquals(_TargetBody(), body))
            {
                _BindComponent(rs);
                StockShapeIndex = 2;
            }
            rs.StockShapeIndex = 2;
            if (body?.Shape is not IResizable3DShape shape)
                return;

            shape.GetDimensions3D(out double x, out double y, out double z);
            // Non-finite or near-zero dimensions leave the component's sizes as they were seeded,
            // and the method returns early.
            if (!double.IsFinite(x) || !double.IsFinite(y) || !double.IsFinite(z)
                || x <= 1e-9 || y <= 1e-9 || z <= 1e-9)
                return;
            // The overall stock size uses the largest dimension, so a 30 x 20 x 10 shape passes 30
            // to _StockPrefill for StockSizeMm.
            double size = Math.Max(x, Math.Max(y, z));
            rs.StockSizeMm = _StockPrefill(size);
            rs.StockXMm = _StockPrefill(x);
            rs.StockYMm = _StockPrefill(y);
            rs.StockZMm = _StockPrefill(z);
        }
    }
}
