/*
 * Turns the relief panel's state and the document selection into laser marking requests. Guard
 * methods first check that a task still has a usable source or enabled objects, and they set
 * Status when they refuse. The request builders read each value from the target body's
 * ReliefSettingsComponent when one exists and fall back to the panel property otherwise. The
 * optical focus fields are then filled in. Multi-source jobs get one primary request plus an
 * ordered list of per-body and polishing sub-requests, and IsMarking and IsPreviewing expose the
 * running-task flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Media3D;
using TELVIBEX.Common;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Relief;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;
using Pnt = TELVIBEX.Occt.Pnt;

namespace TELVIBEX.Interaction.Panels.Relief
{
    public sealed partial class ReliefMarkPanelViewModel : BaseObject
    {
        /// <summary>
        /// Ordinary model panels decide only by the captured selection when it is not null: a
        /// non-empty capture passes and an empty one fails. A null capture falls through to the
        /// slice check and then to the loaded-source check. Photo, dot and grayscale panels skip
        /// the first branch. On failure the operation name is formatted into the status text.
        /// </summary>
        private bool _RevalidateTaskSource(bool grayscaleTask, string operation)
        {
            if (!grayscaleTask && !IsPhotoPanel && !IsDotMode && !IsGrayscalePanel)
            {
                // The capture is disposed at method exit, including the early returns inside this
                // block.
                using var final = CaptureOrdinarySelection();
                if (final != null)
                {
                    if (!final.IsEmpty)
                        return true;
                    Status = Tr.T("ReliefProperty_NoEnabledObjects");
                    return false;
                }
            }
            if (!IsPhotoPanel && !IsDotMode && HasSelectedSlice)
                return true;
            // A grayscale task only needs a loaded grayscale image; a model task needs, outside
            // the photo panel, a loaded model or a selected solid body.
            if ((grayscaleTask ? HasLoadedGrayscaleSource
                 : !IsPhotoPanel && (HasLoadedModelSource || _SelectedSolidBody() != null)))
                return true;
            Status = grayscaleTask
                ? string.Format(Tr.T("ReliefVm_Status_OperationBlockedGrayscaleSourceLost"), operation)
                : string.Format(Tr.T("ReliefVm_Status_OperationBlockedNoModel"), operation);
            return false;
        }

        /// <summary>
        /// Set and cleared only by _PreviewAsync, which raises the change notification both times
        /// so bindings can disable preview controls.
        /// </summary>
        public bool IsPreviewing => _previewing;

        /// <summary>
        /// Preview is refused while a model operation, marking or focus finding is running, or
        /// while another preview is already running. The flag is set before the await and cleared
        /// in finally, so a failing PreviewAsync does not leave preview blocked.
        /// </summary>
        private async Task _PreviewAsync()
        {
            if (IsModelOperationBusy)
            {
                Status = Tr.T("ReliefVm_Status_PreviewBlockedModelOperation");
                return;
            }
            if (IsMarking || IsFocusFinding) { Status = Tr.T("ReliefVm_Status_PreviewBlockedByTask"); return; }
            if (_previewing) { Status = Tr.T("ReliefVm_Status_PreviewAlreadyRunning"); return; } // 防重入
            _previewing = true;
            RaisePropertyChanged(nameof(IsPreviewing));
            try { await PreviewAsync(); }
            finally
            {
                _previewing = false;
                RaisePropertyChanged(nameof(IsPreviewing));
            }
        }

                    /// <summary>
                    /// Syncs with the document first. It skips the selection sync when a grayscale
                    /// panel already has a loaded image, so that image is not replaced. Crystal,
                    /// photo and dot modes have no ordinary sources and yield null. The returned
                    /// object is disposable and belongs to the caller, as the using in
                    /// HasEnabledOrdinaryReliefSources shows.
                    /// </summary>
                    internal ReliefExecutionSources CaptureOrdinaryReliefSources(bool respectLayerOutput = false)
        {
            SyncWithDocument();
            if (!IsGrayscalePanel || !HasLoadedGrayscaleSource)
                SyncWithSelection();
            if (IsCrystalWorkspaceActive || IsPhotoPanel || IsDotPanel || IsDotMode)
                return null;
            if (!IsGrayscalePanel)
                return CaptureOrdinarySelection(respectLayerOutput);
            // From here on the panel is a grayscale panel, so the selection is used only when it
            // holds at least one body whose shape is a ReliefSliceShape.
            var controller = InteractiveContext.Current;
            var selected = controller?.WorkspaceController?.Selection?.SelectedEntities.ToArray();
            if (selected != null && selected.Length > 0
                && (!IsGrayscalePanel || selected.OfType<Body>().Any(b => b.Shape is ReliefSliceShape)))
            {
                // Every selected body with a shape is captured, not only the slices, but bodies on
                // the workpiece frame layer are excluded.
                var bodies = selected.OfType<Body>().Where(body => body.Shape != null
                    && !_IsWorkpieceFrameLayer(body.Layer?.Name));
                return ReliefExecutionSources.Capture(controller.Document, bodies, respectLayerOutput, true);
            }
            // Falls back to the single target body; for a grayscale panel that is the linked body,
            // which may be null and then yields null.
            var target = _TargetBody();
            return target == null ? null
                : ReliefExecutionSources.Capture(controller?.Document, new[] { target }, respectLayerOutput, true);
        }
        /// <summary>
        /// A null source capture counts as not empty here, because only IsEmpty == true fails. For
        /// example, a photo panel whose photo body is enabled by LayerOutputPolicy passes even
        /// though sources is null. Any photo or dot body must also be output-enabled.
        /// </summary>
        private bool HasEnabledOrdinaryReliefSources()
        {
            using var sources = CaptureOrdinaryReliefSources(respectLayerOutput: true);
            var photoBody = IsPhotoPanel ? _photoBody : (IsDotPanel || IsDotMode) ? _TargetBody() : null;
            if (sources?.IsEmpty != true
                && (photoBody == null || LayerOutputPolicy.IsEnabled(photoBody)))
            {
                return true;
            }
            Status = Tr.T("ReliefProperty_NoEnabledObjects");
            return false;
        }

        /// <summary>确定加工目标 Body。
        /// 优先级：① 当前选中的切片 Body
        ///        ② 灰度图面板只用联动的 _linkedBody（已卸载则忽略）
        ///        ③ 选中的浮雕切片（非工件边框层），否则 _linkedBody，再否则首个选中的 Body。</summary>
        private Body? _TargetBody()
        {
            // The selection is read before the slice check, though it is only used in the
            // non-grayscale branch.
            Body? selBody = (InteractiveContext.Current)?.WorkspaceController?.Selection?.SelectedEntities?
                .OfType<Body>().FirstOrDefault();
            if (SelectedSliceBody is Body active) return active;
            // 文档切换后丢弃上一文档的目标
            if (_linkedBody is Body cached && cached.OwnerDocument == null) _linkedBody = null;
            if (IsGrayscalePanel) return _linkedBody;
            return (selBody != null && selBody.Shape is ReliefSliceShape &&
                    !_IsWorkpieceFrameLayer(selBody.Layer?.Name))
                ? selBody
                : (_linkedBody ?? selBody);
        }

        /// <summary>
        /// The body out value is set even when the method returns false. True requires both a
        /// CrystalPointCloudComponent on the target and a MeshShape.
        /// </summary>
        private bool _TryGetCrystalPointCloudTarget(out Body? body, out TELVIBEX.Core.Relief.CrystalPointCloudComponent? pointCloud)
        {
            body = _TargetBody();
            pointCloud = body?.FindComponent<TELVIBEX.Core.Relief.CrystalPointCloudComponent>(false);
            return pointCloud != null && body.Shape is TELVIBEX.Core.Shapes.MeshShape;
        }

        /// <summary>图片：构造一个独立点阵 Photo 请求。</summary>
        internal PhotoEngravingRequest BuildPhotoRequest(IDisposable operationLease = null)
        {
            var pen = _CurrentPen();
            double? fieldMm = null;
            // A failing or absent hardware service leaves fieldMm null instead of aborting the
            // request.
            try
            {
                var hw = LaserHardwareServiceFactory.InstanceOrNull;
                if (hw != null && hw.FieldSize > 0) fieldMm = hw.FieldSize;
            }
            catch { }
            double power = Power, speed = SpeedMmPerS, freq = FreqKHz;
            // With FollowPen the pen's displayed power, speed and frequency replace the panel
            // values, but only when the pen yields a display value.
            if (FollowPen && _PenDisplay(pen) is var pd && pd.HasValue)
            { power = pd.Value.Power; speed = pd.Value.Speed; freq = pd.Value.Freq; }

            // Keeps 0 <= black < white <= 1 with a gap of at least 0.001. For example, black 0.8
            // and white 0.5 give nb = 0.499 and nw = 0.5; black 0 and white 0 give nb = 0 and nw =
            // 0.001; white 1.3 is clamped to 1.0.
            double nb = Math.Min(PhotoBlackPoint, PhotoWhitePoint - 0.001);
            if (nb < 0) nb = 0;
            double nw = Math.Max(PhotoWhitePoint, nb + 0.001); if (nw > 1.0) nw = 1.0;

            var request = new PhotoEngravingRequest
            {
                ImageWidthMm = PhotoWidthMm,
                DotPitchMm = PhotoDotPitchMm,
                DotDurationMs = PhotoDotDurationMs,
                InvertGray = PhotoInvert, BlackPoint = nb, WhitePoint = nw,
                Gamma = PhotoGamma, MinInkThreshold = PhotoMinInkThreshold,
                DensityGain = PhotoDensityGain, DotOrderMode = PhotoDotOrderIndex, DotSeed = 12345,
                Power = power, SpeedMmPerS = speed, FreqKHz = freq,
                FieldMm = fieldMm, EngravePen = pen, OverrideLaserParams = !FollowPen,
            };
            // A throwaway ReliefMarkRequest is used only so that _PopulateOpticalRequest can fill
            // the focus fields, which are then copied onto the photo request together with the
            // lease.
            var focus = new ReliefMarkRequest { DotFill = false };
            _PopulateOpticalRequest(focus, operationLease);
            request.FocusDrive = focus.FocusDrive;
            request.OpticalAnchorHeightMm = focus.OpticalAnchorHeightMm;
            request.ExpectedOpticalIdentity = focus.ExpectedOpticalIdentity;
            request.OpticalCommandRevision = focus.OpticalCommandRevision;
            request.OpticalOperationLease = operationLease;
            return request;
        }

        /// <summary>光学聚焦时先准备光学焦点并回填确认的光学命令，再做加工前校验；
        /// 非光学聚焦直接通过。</summary>
        internal async Task<bool> PreparePhotoFocusForMarkAsync(PhotoEngravingRequest request, CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(request);
            if (request.FocusDrive != ReliefFocusDrive.Optical) return true;
            // The temporary request carries the drive and lease into
            // PrepareOpticalFocusForMarkAsync. The anchor height, identity and revision it
            // confirms are copied back, and then the copied values are checked once more.
            var focus = new ReliefMarkRequest
            {
                DotFill = false,
                FocusDrive = request.FocusDrive,
                OpticalOperationLease = request.OpticalOperationLease,
            };
            if (!await PrepareOpticalFocusForMarkAsync(focus, ct))
                return false;
            request.OpticalAnchorHeightMm = focus.OpticalAnchorHeightMm;
            request.ExpectedOpticalIdentity = focus.ExpectedOpticalIdentity;
            request.OpticalCommandRevision = focus.OpticalCommandRevision;
            return CheckPhotoFocusBeforeMark(request);
        }

        /// <summary>
        /// A null request fails and a non-optical request always passes. An optical request needs
        /// both an anchor height and an expected identity; otherwise the NeedConfirmedCommand
        /// status is shown. It is wrapped in a ReliefMarkRequest so that
        /// _RequireOpticalRequestCurrent can judge it.
        /// </summary>
        internal bool CheckPhotoFocusBeforeMark(PhotoEngravingRequest request)
        {
            if (request == null) return false;
            if (request.FocusDrive != ReliefFocusDrive.Optical) return true;
            if (!request.OpticalAnchorHeightMm.HasValue
                || request.ExpectedOpticalIdentity == null)
            {
                _SetOpticalStatus("NeedConfirmedCommand", Array.Empty<object>());
                return false;
            }
            return _RequireOpticalRequestCurrent(new ReliefMarkRequest
            {
                FocusDrive = request.FocusDrive,
                DotFill = false,
                OpticalAnchorHeightMm = request.OpticalAnchorHeightMm,
                ExpectedOpticalIdentity = request.ExpectedOpticalIdentity,
                OpticalCommandRevision = request.OpticalCommandRevision,
                OpticalOperationLease = request.OpticalOperationLease,
            });
        }

        /// <summary>构造 <see cref="ReliefMarkRequest"/>。</summary>
        internal ReliefMarkRequest BuildRequest(IDisposable operationLease = null)
            => BuildRequestCore(operationLease, null);

        /// <summary>
        /// Freezes the process parameters onto the request. Dot fill captures them from the request
        /// alone; ordinary jobs capture them only when the sources are frozen, together with every
        /// sub-request. In all other cases FrozenProcessParameters is left as it was built.
        /// </summary>
        private ReliefMarkRequest BuildOutputRequestCore(IDisposable operationLease,
            ReliefExecutionSources sources)
        {
            var request = BuildRequestCore(operationLease, sources);
            if (request.DotFill)
                request.FrozenProcessParameters = ReliefFrozenProcessParameters.Capture(request);
            else if (request.HasFrozenOrdinarySources)
                request.FrozenProcessParameters = ReliefFrozenProcessParameters.Capture(
                    request, request.OrdinarySourceRequests);
            return request;
        }

        private ReliefMarkRequest BuildRequestCore(IDisposable operationLease,
            ReliefExecutionSources sources)
        {
            // The primary request is polishing-only when the sources hold no bodies but at least
            // one polishing source. A null sources makes the comparison false.
            var request = BuildRequestForTarget(operationLease, sources, null, true,
                sources?.Bodies.Count == 0 && sources.PolishingSources.Count > 0);
            // Sub-requests are built only for ordinary (non-dot) jobs that have captured sources.
            // A null sources leaves OrdinarySourceRequests unset.
            if (sources != null && !request.DotFill)
            {
                var requests = new List<ReliefMarkRequest>(sources.Bodies.Count);
                for (int i = 0; i < sources.Bodies.Count; i++)
                {
                    // Keep the primary source first.
                    var current = i == 0 ? request
                        : BuildRequestForTarget(operationLease, sources, sources.Bodies[i]);
                    current.SourceSlot = i;
                    current.OwnOrdinaryPolicy = true;
                    // Cleaning is deferred whenever more than one body is processed. All entries
                    // copy the primary's BottomUp so the layer order matches.
                    current.DeferOrdinaryCleaning = sources.Bodies.Count > 1;
                    current.BottomUp = request.BottomUp;
                    requests.Add(current);
                }
                // Polishing requests come after all body requests. Each one is built
                // polishing-only for its owner body and then adapted by BuildPolishingRequest.
                foreach (var polishing in sources.PolishingSources)
                {
                    var polishingRequest = BuildRequestForTarget(operationLease, sources, polishing.Owner, true, true);
                    requests.Add(BuildPolishingRequest(polishingRequest, polishing));
                }
                request.OrdinarySourceRequests = requests.AsReadOnly();
            }
            return request;
        }

        private ReliefMarkRequest BuildRequestForTarget(IDisposable operationLease,
            ReliefExecutionSources sources, Body geometryTarget, bool inspectDevice = true,
            bool polishingOnly = false, TELVIBEX.Core.Relief.ReliefSettingsComponent settingsOverride = null)
        {
            // keepImage is computed once before the selection sync and again after it. A grayscale
            // image that is already loaded is therefore kept without letting the selection replace
            // the panel state.
            SyncWithDocument();
            // 灰度图：只有检查设备、没有选中切片时才保留当前联动的图片来源。
            bool keepImage = inspectDevice && SelectedSliceBody == null && IsGrayscalePanel && HasLoadedGrayscaleSource;
            if (!keepImage)
            {
                SyncWithSelection();
                keepImage = inspectDevice && SelectedSliceBody == null && IsGrayscalePanel && HasLoadedGrayscaleSource;
            }

            // For a crystal point cloud target outside the crystal workspace, the continuous-scan
            // setting is checked by ValidateExecutionMode. The body's own setting takes precedence
            // over the panel's.
            if (inspectDevice && !IsCrystalWorkspaceActive && !polishingOnly && SelectedSliceBody == null
                && _TryGetCrystalPointCloudTarget(out var cloudBody, out _))
            {
                TELVIBEX.Core.Relief.CrystalPointCloudComponent.ValidateExecutionMode(
                    cloudBody.FindComponent<ReliefSettingsComponent>(false)?.DotScanContinuous
                    ?? DotScanContinuous);
            }
            var pen = ResolveReliefPen(-1);
            double power = Power, speed = SpeedMmPerS, freq = FreqKHz;
            double? fieldMm = null;
            try
            {
                var hw = LaserHardwareServiceFactory.InstanceOrNull;
                // The field size is read only when inspectDevice is set, and hardware errors are
                // swallowed so fieldMm stays null.
                if (inspectDevice && hw != null && hw.FieldSize > 0) fieldMm = hw.FieldSize;
            }
            catch { }
            if (FollowPen && _PenDisplay(pen) is var pd && pd.HasValue)
            { power = pd.Value.Power; speed = pd.Value.Speed; freq = pd.Value.Freq; }

            // Sources are validated before use, and an empty capture aborts with the
            // no-enabled-objects message instead of building an empty job.
            sources?.Validate();
            if (sources?.IsEmpty == true)
                throw new InvalidOperationException(Tr.T("ReliefProperty_NoEnabledObjects"));
            // The target is, in order, the explicit geometry target, the primary source, then the
            // resolved panel target. Settings come from the override, otherwise from the sources
            // or from the target's own component.
            var target = geometryTarget ?? sources?.Primary ?? _TargetBody();
            var settings = settingsOverride ?? (sources == null
                ? target?.FindComponent<TELVIBEX.Core.Relief.ReliefSettingsComponent>(false)
                : sources.SettingsFor(target));
            // 点阵模式 = ProcessModeIndex 1
            bool dotFill = !polishingOnly && (IsCrystalWorkspaceActive || (!keepImage && (settings?.ProcessModeIndex ?? ProcessModeIndex) == 1));
            bool relief = !polishingOnly && !dotFill && (settings?.Relief ?? Relief);
            // A plain relief is a relief that does not come from a kept image or the photo panel.
            // It drops program contours, contour passes, the cleaning pen and layer cleaning.
            bool plainRelief = relief && !keepImage && !IsPhotoPanel;
            var program = settings?.Program ?? TELVIBEX.Core.Relief.ReliefProcessingProgram.Legacy;
            bool cutStockBottom = settings?.CutStockBottom ?? CutStockBottom;
            int currentPen = plainRelief ? -1 : settings?.CleaningPenIndex ?? CleaningPenIndex;
            var cleaningPen = currentPen >= 0 ? _Pen(currentPen) : null;
            var cleaningDisplay = _PenDisplay(cleaningPen);

            // Stock shape index 1 is a circle, 2 has no stock, 3 is a custom contour, and any
            // other value becomes a rectangle or a square depending on whether the resolved
            // dimensions are valid.
            int stockShape = settings?.StockShapeIndex ?? StockShapeIndex;
            bool customStock = stockShape == 3;
            bool noStockDims = stockShape == 2 || customStock;
            // With no override this is always true. With an override, the slice's own stock
            // contours are used only when the override's contours equal the target's stored ones;
            // otherwise the settings' contours are used.
            bool sameContours = settingsOverride == null || SamePolishingDraftContours(
                settingsOverride.CustomStockContours,
                target?.FindComponent<TELVIBEX.Core.Relief.ReliefSettingsComponent>(false)?.CustomStockContours);
            double[][] contours = null;
            if (customStock)
            {
                var stockSlice = target?.Shape as ReliefSliceShape;
                contours = stockSlice != null && sameContours
                    ? stockSlice.GetStockContours(true)
                    : settings?.CustomStockContours;
            }
            // A relief with custom stock needs at least one closed contour and throws otherwise.
            if (relief && customStock && (contours == null || contours.Length == 0))
                throw new InvalidOperationException(Tr.T("ReliefStack_SelectClosed"));
            bool circle = stockShape == 1;

            double frX, frY, frZ;
            Pnt frCenter;
            if (!noStockDims)
            {
                (frX, frY, frZ, frCenter) = ResolveStockDimensions(
                    geometryTarget ?? sources?.Primary, circle, settings, settingsOverride);
            }
            else
            {
                frCenter = Pnt.Origin;
                frX = frY = frZ = 0.0;
            }
            // All three dimensions must exceed the focus match tolerance for the frame and stock Z
            // values to be taken from them.
            bool frValid = frX > SurfaceFocusMatchToleranceMm && frY > SurfaceFocusMatchToleranceMm
                && frZ > SurfaceFocusMatchToleranceMm;

            var modelEngravingProcess = CaptureModelEngravingParameters(settings, pen);
            var sourceSlice = target?.Shape as ReliefSliceShape;
            // Deep-engraving source slices replace the captured parameters with the slice's own
            // snapshot, restricted to the fields of the current device type and pen. This can be
            // null when no snapshot exists.
            if (sourceSlice != null && settings?.IsDeepEngravingSource == true)
            {
                modelEngravingProcess = TELVIBEX.Core.Laser.ObjectProcessSnapshot.Capture(sourceSlice)
                    ?.RestrictTo(ModelEngravingFields(LaserDeviceState.CurrentType, pen));
            }

            var req = new ReliefMarkRequest
            {
                Program = plainRelief ? program.WithoutContours() : program,
                LayerHeightMm = settings?.LayerHeightMm ?? LayerHeightMm,
                SpotSizeMm = SpotSizeMm,
                HatchMm = settings?.HatchMm ?? HatchMm,
                AngleIncDeg = settings?.AngleIncDeg ?? AngleIncDeg,
                FillPattern = (TELVIBEX.Core.Relief.ReliefFillPattern)(settings?.FillPatternIndex ?? FillPatternIndex),
                ContourEnabled = !plainRelief && (settings?.ContourEnabled ?? ContourEnabled),
                CleaningContourEnabled = !plainRelief && (settings?.CleaningContourEnabled ?? CleaningContourEnabled),
                CustomStockContours = contours,   // 自定义边框 XY 轮廓
            };
            // Auto connect is on/off only: enabled gives 0.1 mm, disabled gives 0.
            req.AutoConnectMm = (settings?.UseAutoConnect ?? UseAutoConnect) ? 0.1 : 0.0;
            // 0 disables layer cleaning. When cleaning is enabled the interval is at least 1, so
            // an interval of 0 becomes 1. A plain relief always gets 0.
            req.CleaningEveryNLayers = plainRelief ? 0 : (settings != null
                ? (settings.CleaningEnabled ? Math.Max(1, settings.CleaningEveryNLayers) : 0)
                : (CleaningEnabled ? Math.Max(1, CleaningEveryNLayers) : 0));
            req.CleaningAutoSize = settings?.CleaningAutoSize ?? CleaningAutoSize;
            req.CleaningWholeArea = settings?.CleaningWholeArea ?? CleaningWholeArea;
            req.CleaningPasses = settings?.CleaningPasses ?? CleaningPasses;
            req.CleaningAngleDeg = settings?.CleaningAngleDeg ?? CleaningAngleDeg;
            req.CleaningShape = (settings?.CleaningShapeIndex ?? CleaningShapeIndex) == 1
                ? TELVIBEX.Core.Relief.ReliefFrameShape.Square
                : TELVIBEX.Core.Relief.ReliefFrameShape.Circle;
            req.CleaningRadiusMm = settings?.CleaningRadiusMm ?? CleaningRadiusMm;
            req.CleaningHatchMm = settings?.CleaningHatchMm ?? CleaningHatchMm;
            req.CleaningPowerPercent = cleaningDisplay?.Power;
            req.CleaningSpeedMmPerS = cleaningDisplay?.Speed;
            req.CleaningFreqKHz = cleaningDisplay?.Freq;
            req.LayerStart = settings?.LayerStartN ?? LayerStartN;
            // An end layer of 0 or below means no upper limit (int.MaxValue).
            req.LayerEnd = (settings?.LayerEndN ?? LayerEndN) <= 0 ? int.MaxValue : (settings?.LayerEndN ?? LayerEndN);
            req.Relief = relief;
            req.FrameShape = customStock ? TELVIBEX.Core.Relief.ReliefFrameShape.Custom
                : noStockDims ? TELVIBEX.Core.Relief.ReliefFrameShape.None
                : circle ? TELVIBEX.Core.Relief.ReliefFrameShape.Circle
                : frValid ? TELVIBEX.Core.Relief.ReliefFrameShape.Rectangle
                : TELVIBEX.Core.Relief.ReliefFrameShape.Square;
            // For example, valid dimensions with frX = 40 give a radius and half-X of 20. Invalid
            // dimensions fall back to the panel's FrameRadiusMm, and the rectangle halves become
            // 0.
            req.FrameRadiusMm = noStockDims ? 0.0 : frValid ? frX / 2.0 : FrameRadiusMm;
            req.FrameRectHalfXMm = !circle && frValid ? frX / 2.0 : 0.0;
            req.FrameRectHalfYMm = !circle && frValid ? frY / 2.0 : 0.0;
            req.FrameCenterXMm = frValid ? frCenter.X : double.NaN;
            req.FrameCenterYMm = frValid ? frCenter.Y : double.NaN;
            // Only reliefs get a stock top, and only reliefs that cut the bottom get a stock
            // bottom. For example, center Z = 5 and height 10 give top 10 and bottom 0; otherwise
            // the value is NaN.
            req.StockTopZMm = relief && frValid ? frCenter.Z + frZ / 2.0 : double.NaN;
            req.StockBottomZMm = relief && cutStockBottom && frValid ? frCenter.Z - frZ / 2.0 : double.NaN;
            // NaN marks an unused Z range.
            req.ZStartMm = (settings?.UseZRange ?? UseZRange) ? (settings?.ZStartMm ?? ZStartMm) : double.NaN;
            req.ZEndMm = (settings?.UseZRange ?? UseZRange) ? (settings?.ZEndMm ?? ZEndMm) : double.NaN;
            req.Power = power;
            req.SpeedMmPerS = speed;
            req.FreqKHz = freq;
            req.PulseWidthUs = PulseWidthUs;
            req.DotJumpSpeedMmPerS = DotJumpSpeedMmPerS;
            req.DotJumpDelayUs = DotJumpDelayUs;
            req.DotJumpDistanceDelayUsPerMm = DotJumpDistanceDelayUsPerMm;
            req.FieldMm = fieldMm;
            req.MoveEveryNLayers = settings?.MoveEveryNLayers ?? MoveEveryNLayers;
            req.MechanicalZStepMode = (ReliefMechanicalZStepMode)(settings?.MechanicalZStepModeIndex ?? MechanicalZStepModeIndex);
            req.MechanicalZStepMm = settings?.MechanicalZStepMm ?? MechanicalZStepMm;
            req.PassesPerLayer = settings?.PassesPerLayer ?? PassesPerLayer;
            req.InterLayerDelayMs = InterLayerDelayMs;
            req.InterLayerDelayTopMs = InterLayerDelayTopMs;
            req.ZSettleMs = ZSettleMs;
            req.ParkBetweenLayers = ParkBetweenLayers;
            req.ReturnToStart = ReturnToStart;
            req.WorkpieceHeightMm = WorkpieceHeightMm;
            req.PrePositionZ = PrePositionZ;
            req.MarkAtCurrentZ = MarkAtCurrentZ;
            req.DotFill = dotFill;
            req.DotPitchMm = settings?.DotPitchMm ?? DotPitchMm;
            req.DotDurationMs = settings?.DotDurationMs ?? DotDurationMs;
            req.DotSurfaceOnly = dotFill;
            req.DotOrderMode = settings?.DotOrderIndex ?? DotOrderIndex;
            // Continuous scan applies only to dot fill and reuses the marking speed as the scan
            // speed.
            req.DotScanContinuous = dotFill && (settings?.DotScanContinuous ?? DotScanContinuous);
            req.DotScanSpeedMmPerS = speed;
            // The refraction index matters only for dot fill; other modes use 1.0. Dot fill also
            // always runs bottom-up.
            req.ZRefractionIndex = dotFill ? (settings?.RefractionIndex ?? RefractionIndex) : 1.0;
            req.BottomUp = dotFill || (settings?.BottomUp ?? BottomUp);
            req.SourceBody = target;
            req.ModelEngravingProcess = modelEngravingProcess;
            req.HasFrozenOrdinarySources = sources?.IsFrozen == true;
            // Dot fill, image and photo sources, and the case with no target and no loaded
            // triangles focus on the current plane. Every other case uses model world heights.
            req.OpticalHeightMode = (dotFill || keepImage || IsPhotoPanel || (target == null && !HasLoadedTriangles))
                ? ReliefOpticalHeightMode.CurrentPlane
                : ReliefOpticalHeightMode.ModelWorld;
            req.EngravePen = pen;
            req.CleaningPen = cleaningPen;
            req.OverrideLaserParams = !FollowPen;

            // 晶体点云：固定使用面板参数、光学聚焦并在当前 Z 加工
            if (IsCrystalWorkspaceActive)
            {
                // This overrides the values taken from settings above, so body settings never
                // change crystal jobs. It also drops the expected mechanical start.
                req.LayerHeightMm = LayerHeightMm;
                req.DotPitchMm = DotPitchMm;
                req.DotDurationMs = DotDurationMs;
                req.ZRefractionIndex = RefractionIndex;
                req.LayerStart = 0;
                req.LayerEnd = int.MaxValue;
                req.ZStartMm = req.ZEndMm = double.NaN;
                req.PassesPerLayer = 1;
                req.CleaningEveryNLayers = 0;
                req.ContourEnabled = req.CleaningContourEnabled = false;
                req.FocusDrive = ReliefFocusDrive.Optical;
                req.MarkAtCurrentZ = true;
                req.PrePositionZ = false;
                req.ExpectedMechanicalStartMm = null;
            }
            // Optical focus fields are filled only when inspectDevice is set; the crystal block
            // above has already forced the optical drive.
            if (inspectDevice)
                _PopulateOpticalRequest(req, operationLease);
            return req;
        }

        /// <summary>
        /// Thins a layer for display by keeping every step-th point of each track. For example,
        /// 25,000 points with maxPts 10,000 give step 3. Layer metadata is copied, empty tracks are
        /// dropped and thinned tracks are marked open. A layer within the limit, or any exception,
        /// returns the original layer unchanged.
        /// </summary>
        private static TELVIBEX.Core.Relief.ReliefLayer _DecimateForView(TELVIBEX.Core.Relief.ReliefLayer L, int maxPts)
        {
            try
            {
                int total = 0;
                foreach (var t in L.Tracks) total += t?.Points?.Count ?? 0;
                if (total <= maxPts) return L;
                int step = (int)Math.Ceiling(total / (double)maxPts);
                var compact = new TELVIBEX.Core.Relief.ReliefLayer
                {
                    Index = L.Index, ZMm = L.ZMm, WorldZMm = L.WorldZMm,
                    PolishingObjectId = L.PolishingObjectId, PolishingName = L.PolishingName,
                    OutputIndex = L.OutputIndex };
                foreach (var t in L.Tracks)
                {
                    if (t?.Points == null || t.Points.Count == 0) continue;
                    var ct = new LaserTrack { IsDotMode = t.IsDotMode, IsPointCloud = t.IsPointCloud, IsCleaning = t.IsCleaning, MarkSpeed = t.MarkSpeed, IsClosed = false,
                        Points = new List<Pnt>(Math.Min(t.Points.Count, t.Points.Count / step + 2)) };
                    for (int i = 0; i < t.Points.Count; i += step) ct.Points.Add(t.Points[i]);
                    if (ct.Points.Count > 0) compact.Tracks.Add(ct);
                }
                return compact;
            }
            catch { return L; }
        }

        /// <summary>
        /// True during either a normal mark or a frame mark.
        /// </summary>
        public bool IsMarking => _marking || _frameMarking;
        private Task _MarkAsync() => ExecuteMarkAsync();
    }
}
