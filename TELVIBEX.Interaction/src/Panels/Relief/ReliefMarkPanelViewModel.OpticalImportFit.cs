/*
 * Computes and reports how an imported relief model fits the recorded optical focus surface, and
 * runs the related selection, polishing and preview handoff steps for the relief mark panel.
 * Before an import, CaptureOpticalImportFit snapshots a CrystalOpticalImportFit built from the
 * surface record, crystal settings and RefractionIndex. IsOpticalImportFitCurrent later checks
 * that snapshot against the live state, and PublishOpticalImportFit turns the adjustment into a
 * summary stored with the body it belongs to. _RefreshOpticalImportSummary drops that summary and
 * the restore snapshot once _linkedBody changes. The calibration request flag is an int changed
 * through Interlocked, so reading and clearing it is one atomic step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Relief;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Panels.Relief;

public sealed partial class ReliefMarkPanelViewModel : BaseObject
{
    /// <summary>
    /// Builds a fresh CrystalOpticalImportFit on every read. Any exception while building it falls
    /// back to the same text as a missing surface record.
    /// </summary>
    public string? OpticalImportRangeHint
    {
        get
        {
            if (!HasOpticalImportRangeHint) return null;
            if (_opticalSurface.Record is null)
                return OpticalFocusText.T("ImportFitBeforeSurface");
            try
            {
                var fit = new CrystalOpticalImportFit(
                    _opticalSurface.Record, GetCrystalFitSettings(), RefractionIndex);
                // An empty or inverted world Z range means the surface and the crystal settings
                // leave no usable depth, so no numbers are shown.
                if (fit.MinimumWorldZMm >= fit.MaximumWorldZMm)
                    return OpticalFocusText.T("ImportFitNoOverlap");
                return string.Format(
                    OpticalFocusText.T("ImportFitBeforeReady"),
                    fit.MinimumWorldZMm,
                    fit.MaximumWorldZMm,
                    fit.MaximumWorldZMm - fit.MinimumWorldZMm);
            }
            catch { return OpticalFocusText.T("ImportFitBeforeSurface"); }
        }
    }

    /// <summary>
    /// Returns null when the optical fit does not apply at all. Returns a context with a null Fit
    /// and a message when it applies but cannot be computed now: a mark, focus job or launch gate
    /// is active, there is no surface record, the surface fails validation, or building the fit
    /// throws.
    /// </summary>
    internal CrystalOpticalImportContext? CaptureOpticalImportFit(CrystalFitSettings? crystal)
    {
        if (crystal is null || !IsOpticalFocus || !IsDotMode || IsPhotoPanel)
            return null;
        if (IsMarking || IsOpticalFocusBusy || IsFocusFinding ||
            LaserOperationLaunchGate.IsHeld)
        {
            return new CrystalOpticalImportContext(
                null, OpticalFocusText.T("ImportFitUnavailable"));
        }
        if (!_opticalSurface.HasRecord)
        {
            return new CrystalOpticalImportContext(
                null, OpticalFocusText.T("ImportFitNeedSurface"));
        }
        try
        {
            // The surface is inspected in non-model coordinates. A failed validation is reported
            // the same way as a missing surface.
            var inspection = _InspectOptical(
                null, modelCoordinates: false);
            if (!_ValidateOpticalSurfaceCommand(inspection))
            {
                return new CrystalOpticalImportContext(
                    null, OpticalFocusText.T("ImportFitNeedSurface"));
            }
            // The null-forgiving Record relies on HasRecord having been true just above.
            return new CrystalOpticalImportContext(new CrystalOpticalImportFit(
                _opticalSurface.Record!, crystal, RefractionIndex), null);
        }
        catch
        {
            return new CrystalOpticalImportContext(
                null, OpticalFocusText.T("ImportFitUnavailable"));
        }
    }

    /// <summary>
    /// A context without a Fit has nothing that can go stale, so it counts as current. Otherwise
    /// the fit is stale if the mode changed, the surface record was replaced (compared by
    /// reference), or the crystal settings or refraction index no longer match. The surface is then
    /// validated again, and any exception counts as stale.
    /// </summary>
    internal bool IsOpticalImportFitCurrent(CrystalOpticalImportContext? context)
    {
        if (context?.Fit is null) return true;
        var fit = context.Fit;
        if (!IsOpticalFocus || !IsDotMode || IsPhotoPanel ||
            !ReferenceEquals(fit.Surface, _opticalSurface.Record) ||
            !fit.Matches(GetCrystalFitSettings(), RefractionIndex))
        {
            return false;
        }
        try
        {
            return _ValidateOpticalSurfaceCommand(_InspectOptical(
                null, modelCoordinates: false));
        }
        catch
        {
            return false;
        }
    }

    internal void PublishOpticalImportFit(
        ReliefModelImportResult result, CrystalOpticalImportContext? context,
        CrystalOpticalImportAdjustment? adjustment)
    {
        // A failed import changes no stored summary or restore state.
        if (!result.Success) return;
        string? summary = null;
        // With a null context the summary stays null, which clears any earlier summary for this
        // body.
        if (context is not null)
        {
            if (context.Fit is not { } fit)
            {
                summary = context.UnavailableMessage;
            }
            else if (adjustment is null)
            {
                summary = OpticalFocusText.T("ImportFitUnavailable");
            }
            else
            {
                string coverage = string.Format(
                        OpticalFocusText.T("ImportFitCoverage"),
                        fit.Surface.MinimumCalibratedZMm,
                        fit.Surface.MaximumCalibratedZMm,
                        fit.Surface.SurfaceCalibratedZMm,
                        fit.RefractionIndex);
                // Picks one of four messages. No overlap gives NoOverlap. Overlap that does not
                // fit the height range gives Disabled with the fit's world range. A fit that
                // changed gives Adjusted. A fit that did not change gives AlreadyFits. Example:
                // Before Z 0..10, After Z 2..7 and Scale 0.5 report heights 10 and 5, 50 percent,
                // and range 2..7.
                string change =
                    adjustment.HasOverlap
                    ? adjustment.FitsHeightRange
                        ? adjustment.Changed
                            ? string.Format(
                                OpticalFocusText.T("ImportFitAdjusted"),
                                adjustment.Before.MaxZ - adjustment.Before.MinZ,
                                adjustment.After.MaxZ - adjustment.After.MinZ,
                                adjustment.Scale * 100.0,
                                adjustment.After.MinZ,
                                adjustment.After.MaxZ)
                            : OpticalFocusText.T(
                                "ImportFitAlreadyFits")
                        : string.Format(
                            OpticalFocusText.T("ImportFitDisabled"),
                            fit.MinimumWorldZMm,
                            fit.MaximumWorldZMm)
                    : OpticalFocusText.T("ImportFitNoOverlap");
                summary = coverage + Environment.NewLine + change;
            }
        }
        // This runs even when the summary is null. It always clears the previous restore snapshot
        // first.
        RememberOpticalImportTransform(result.Body, adjustment);
        result.OpticalFitSummary = summary;
        // The summary is stored together with its body so that _RefreshOpticalImportSummary can
        // discard it once a different body is linked.
        _opticalImportSummaryBody = result.Body;
        _opticalImportFitSummary = summary;
        _RefreshOpticalImportSummary();
    }

    /// <summary>
    /// Raises change notifications for every property derived from the mode, the surface record,
    /// the model bounds or the fit preference, so bound views recompute them together.
    /// </summary>
    void _RaiseOpticalImportRangeHint()
    {
        RaisePropertyChanged(nameof(ShowsOpticalModelChoice));
        RaisePropertyChanged(nameof(OpticalAxisCoverageText));
        RaisePropertyChanged(nameof(HasOpticalModelRangeIssue));
        RaisePropertyChanged(nameof(OpticalModelChoiceHint));
        RaisePropertyChanged(nameof(HasOpticalImportRangeHint));
        RaisePropertyChanged(nameof(OpticalImportRangeHint));
    }

    void _RefreshOpticalImportSummary()
    {
        // The restore snapshot and the summary are kept only while they belong to the currently
        // linked body, compared by reference.
        if (!ReferenceEquals(_opticalModelRestore?.Body, _linkedBody))
            _opticalModelRestore = null;
        if (!ReferenceEquals(_linkedBody, _opticalImportSummaryBody))
        {
            _opticalImportFitSummary = null;
            _opticalImportSummaryBody = null;
        }
        RaisePropertyChanged(nameof(OpticalImportFitSummary));
        RaisePropertyChanged(nameof(HasOpticalImportFitSummary));
        _RaiseOpticalImportRangeHint();
    }

    /// <summary>
    /// Any nonzero value means a calibration request is pending. Volatile.Read makes the flag safe
    /// to read from another thread.
    /// </summary>
    public bool HasOpticalCalibrationRequest =>
        Volatile.Read(ref _opticalCalibrationRequested) != 0;

    /// <summary>
    /// Reads and clears the flag in one atomic exchange, so only one caller can take a given
    /// request.
    /// </summary>
    public bool TryTakeOpticalCalibrationRequest() =>
        Interlocked.Exchange(ref _opticalCalibrationRequested, 0) != 0;

    /// <summary>
    /// No request is made while auto-fit is on. Repeated requests just set the same flag to 1
    /// again.
    /// </summary>
    void RequestOpticalHeightCalibration()
    {
        if (AutoFitOpticalHeight)
            return;
        Interlocked.Exchange(ref _opticalCalibrationRequested, 1);
        RaisePropertyChanged(nameof(HasOpticalCalibrationRequest));
    }

    /// <summary>
    /// Cancels by atomically incrementing _opticalModelChoiceStopRevision, so each call produces a
    /// new revision value.
    /// </summary>
    internal void CancelOpticalModelSizeAdjustment() =>
        Interlocked.Increment(ref _opticalModelChoiceStopRevision);

    public bool AutoFitOpticalHeight
    {
        // A null backing field means no explicit choice, so the value follows AutoFitCrystal.
        get => _autoFitOpticalHeight ?? AutoFitCrystal;
        set
        {
            // The comparison is with the nullable field. An explicit value is therefore stored
            // even when it equals the inherited AutoFitCrystal value.
            if (_autoFitOpticalHeight == value) return;
            _autoFitOpticalHeight = value;
            // Turning auto-fit on discards any pending manual calibration request.
            if (value)
                TryTakeOpticalCalibrationRequest();
            RaisePropertyChanged(nameof(AutoFitOpticalHeight));
            RaisePropertyChanged(nameof(KeepOpticalModelSize));
            RaisePropertyChanged(nameof(UseAutoOpticalModelFit));
            RaisePropertyChanged(nameof(OpticalModelChoiceHint));
            _RaiseOpticalImportRangeHint();
            // The preference is saved as part of the crystal fit settings. An ArgumentException
            // from validation or saving skips the save, and the in-memory value is kept.
            try
            {
                var settings = GetCrystalFitSettings();
                settings.Validate();
                CoreContext.Current?.SaveLocalSettings("ReliefCrystalFit", settings);
            }
            catch (ArgumentException)
            {
            }
        }
    }

    /// <summary>
    /// UseAutoOpticalModelFit and KeepOpticalModelSize act as a radio pair. Only assigning true has
    /// an effect, so the false written to the other option cannot undo the choice.
    /// </summary>
    public bool UseAutoOpticalModelFit
    {
        get => AutoFitOpticalHeight;
        set
        {
            if (value)
                AutoFitOpticalHeight = true;
        }
    }

    public bool KeepOpticalModelSize
    {
        get => !AutoFitOpticalHeight;
        set
        {
            if (value)
                AutoFitOpticalHeight = false;
        }
    }

    public bool IsOpticalModelChoiceBusy => _opticalModelChoiceBusy;

    public bool ShowsOpticalModelChoice =>
        IsOpticalFocus && IsDotMode && !IsPhotoPanel;

    public string OpticalModelChoiceHint =>
        OpticalFocusText.T(AutoFitOpticalHeight
            ? "ModelChoiceAutoHint"
            : "ModelChoiceKeepHint");

    /// <summary>
    /// Maps the model's Z bounds into calibrated focus Z as SurfaceCalibratedZMm + (modelZ -
    /// CrystalSizeZMm) / RefractionIndex. Example: surface 5, crystal 20, index 1.5 and model Z
    /// 5..17 give bottom 5 + (-15)/1.5 = -5 and top 5 + (-3)/1.5 = 3. There is an issue if -5 is
    /// below MinimumCalibratedZMm or 3 is above MaximumCalibratedZMm.
    /// </summary>
    public bool HasOpticalModelRangeIssue
    {
        get
        {
            var surface = _opticalSurface.Record;
            if (!IsOpticalFocus || !IsDotMode || IsPhotoPanel ||
                surface is null || !double.IsFinite(RefractionIndex) ||
                !TryGetOpticalModelBounds(out var bounds))
            {
                return false;
            }
            double effectiveBottom = surface.SurfaceCalibratedZMm +
                (bounds.MinZ - CrystalSizeZMm) / RefractionIndex;
            double effectiveTop = surface.SurfaceCalibratedZMm +
                (bounds.MaxZ - CrystalSizeZMm) / RefractionIndex;
            return effectiveBottom < surface.MinimumCalibratedZMm ||
                effectiveTop > surface.MaximumCalibratedZMm;
        }
    }

    /// <summary>
    /// Always includes the surface's current range. The required range is appended only when the
    /// index is finite and at least 1 and model bounds are available, using the same mapping as
    /// HasOpticalModelRangeIssue.
    /// </summary>
    public string OpticalAxisCoverageText
    {
        get
        {
            var surface = _opticalSurface.Record;
            if (surface is null)
                return OpticalFocusText.T("ModelChoiceNeedSurface");
            string text = string.Format(
                OpticalFocusText.T("ModelChoiceCurrentRange"),
                surface.MinimumCalibratedZMm,
                surface.MaximumCalibratedZMm,
                surface.SurfaceCalibratedZMm,
                RefractionIndex);
            if (double.IsFinite(RefractionIndex) && RefractionIndex >= 1.0 &&
                TryGetOpticalModelBounds(out var bounds))
            {
                double effectiveBottom = surface.SurfaceCalibratedZMm +
                    (bounds.MinZ - CrystalSizeZMm) / RefractionIndex;
                double effectiveTop = surface.SurfaceCalibratedZMm +
                    (bounds.MaxZ - CrystalSizeZMm) / RefractionIndex;
                text += Environment.NewLine +
                    string.Format(
                        OpticalFocusText.T("ModelChoiceRequiredRange"),
                        bounds.MaxZ - bounds.MinZ,
                        effectiveBottom,
                        effectiveTop);
            }
            return text;
        }
    }

    /// <summary>
    /// Sets the backing field directly, with no equality check, no save and no change to the
    /// calibration request. Null restores the follow-AutoFitCrystal behaviour.
    /// </summary>
    public void RestoreOpticalFitPreference(bool? value)
    {
        _autoFitOpticalHeight = value;
        RaisePropertyChanged(nameof(AutoFitOpticalHeight));
        RaisePropertyChanged(nameof(KeepOpticalModelSize));
        RaisePropertyChanged(nameof(UseAutoOpticalModelFit));
        RaisePropertyChanged(nameof(OpticalModelChoiceHint));
        _RaiseOpticalImportRangeHint();
    }

    /// <summary>
    /// Needs loaded triangles, a linked body with a MeshShape, and readable world bounds. If the
    /// bounds are built but any coordinate is not finite, it returns false while leaving those
    /// bounds in the out value.
    /// </summary>
    internal bool TryGetOpticalModelBounds(out CrystalSurfaceFocusBox bounds)
    {
        bounds = default;
        if (!HasLoadedTriangles ||
            _linkedBody?.Shape is not MeshShape meshShape ||
            !CrystalModelPlacement.TryGetWorldBounds(
                _linkedBody, out var minimum, out var maximum))
            return false;
        bounds = new CrystalSurfaceFocusBox(
            minimum.X, maximum.X, minimum.Y, maximum.Y, minimum.Z, maximum.Z);
        return bounds.IsFinite;
    }

    /// <summary>
    /// All six box coordinates must each differ by strictly less than SurfaceFocusMatchToleranceMm.
    /// </summary>
    static bool SameOpticalModelBounds(
        CrystalSurfaceFocusBox first, CrystalSurfaceFocusBox second) =>
        Math.Abs(first.MinX - second.MinX) < SurfaceFocusMatchToleranceMm &&
        Math.Abs(first.MaxX - second.MaxX) < SurfaceFocusMatchToleranceMm &&
        Math.Abs(first.MinY - second.MinY) < SurfaceFocusMatchToleranceMm &&
        Math.Abs(first.MaxY - second.MaxY) < SurfaceFocusMatchToleranceMm &&
        Math.Abs(first.MinZ - second.MinZ) < SurfaceFocusMatchToleranceMm &&
        Math.Abs(first.MaxZ - second.MaxZ) < SurfaceFocusMatchToleranceMm;

    /// <summary>
    /// Keeps restore data only for a changed adjustment on a mesh body. The pre-adjustment box is
    /// transformed into world space here, and the restore snapshot is cleared first so an unchanged
    /// import leaves none.
    /// </summary>
    internal void RememberOpticalImportTransform(
        Body? body, CrystalOpticalImportAdjustment? adjustment)
    {
        _opticalModelRestore = null;
        if (adjustment?.Changed != true ||
            body?.Shape is not MeshShape meshShape)
        {
            return;
        }
        var transformation = body.GetTransformation();
        var before = adjustment.Before;
        var corners = new List<Pnt>(8);
        // The bits of i choose each corner: bit 0 picks X, bit 1 picks Y and bit 2 picks Z. For
        // example i = 5 (binary 101) gives MaxX, MinY, MaxZ. All eight corners are transformed
        // because a rotated box is no longer axis-aligned.
        for (int i = 0; i < 8; i++)
        {
            corners.Add(new Pnt(
                (i & 1) == 0 ? before.MinX : before.MaxX,
                (i & 2) == 0 ? before.MinY : before.MaxY,
                (i & 4) == 0 ? before.MinZ : before.MaxZ)
                .Transformed(transformation));
        }
        // Recomputes the axis-aligned world box that encloses the transformed corners.
        double minX = double.PositiveInfinity,
            minY = double.PositiveInfinity,
            minZ = double.PositiveInfinity;
        double maxX = double.NegativeInfinity,
            maxY = double.NegativeInfinity,
            maxZ = double.NegativeInfinity;
        foreach (var corner in corners)
        {
            minX = Math.Min(minX, corner.X);
            maxX = Math.Max(maxX, corner.X);
            minY = Math.Min(minY, corner.Y);
            maxY = Math.Max(maxY, corner.Y);
            minZ = Math.Min(minZ, corner.Z);
            maxZ = Math.Max(maxZ, corner.Z);
        }
        // The baked bounds come from _linkedBody, not from the body parameter. With no readable
        // bounds, no restore snapshot is kept.
        if (TryGetOpticalModelBounds(out var baked))
        {
            _opticalModelRestore = new OpticalModelRestore(
                body, meshShape, meshShape.Triangles,
                new CrystalSurfaceFocusBox(
                    minX, maxX, minY, maxY, minZ, maxZ), baked);
        }
    }

    public bool SelectMark
    {
        get => _selectMark;
        set
        {
            if (_selectMark == value) return;
            _selectMark = value;
            RaisePropertyChanged(nameof(SelectMark));
        }
    }

    /// <summary>
    /// Ordinary machining applies only when the grayscale, photo and dot panels are all inactive
    /// and dot mode is off.
    /// </summary>
    internal bool UsesOrdinaryMachiningScope =>
        !IsGrayscalePanel && !IsPhotoPanel && !IsDotPanel && !IsDotMode;

    bool TryGetPolishingBrowserSelection(out ReliefBrowserSelectionToken token)
    {
        // The token is null when this returns false. Callers use it only after a true result.
        token = null!;
        return InteractiveContext.Current?.PropertyPanelManager is
                PropertiesPanelModel properties &&
            properties.TryGetReliefSelection(out token);
    }

    /// <summary>
    /// A null body fails the first check, so the null-forgiving Layer access is never reached.
    /// Bodies on the workpiece frame layer are excluded even when their shape qualifies.
    /// </summary>
    internal static bool IsOrdinaryReliefBody(Core.Topology.Body? body) =>
        (body?.Shape is ReliefSliceShape ||
            body?.Shape?.ShapeType == ShapeType.Model) &&
        !_IsWorkpieceFrameLayer(((Core.Topology.Entity?)body!.Layer)?.Name);

    ReliefExecutionSources? CaptureOrdinarySelection(bool respectLayerOutput = false)
    {
        var context = InteractiveContext.Current;
        var document = context?.Document;
        if (document is null) return null;
        // In select mode, a relief selection from the property browser takes priority. Its owner
        // must still be the same instance in the same document, found by Guid and by Contains, or
        // the call throws.
        if (SelectMark && TryGetPolishingBrowserSelection(out var browserSelection))
        {
            if (!ReferenceEquals(browserSelection.Document, document) ||
                browserSelection.Owner is null ||
                !ReferenceEquals(document.FindInstance(browserSelection.Owner.Guid),
                    browserSelection.Owner) ||
                !document.Contains(browserSelection.Owner))
            {
                throw new InvalidOperationException("所选对象已不在当前图纸。");
            }
            // An ordinary-object browser selection passes an empty body list with selection
            // tracking on. Any other kind captures the owner's polishing child.
            return browserSelection.Kind == ReliefBrowserSelectionKind.OrdinaryObject
                ? ReliefExecutionSources.Capture(document, [], respectLayerOutput,
                    trackSelection: true)
                : ReliefExecutionSources.CapturePolishing(
                    document, browserSelection.Owner, browserSelection.ChildId, respectLayerOutput);
        }
        // In select mode the bodies come from the workspace selection. Otherwise they are all
        // visible bodies whose relief settings use process mode 0, and bodies with no settings
        // component are skipped.
        var source = SelectMark
            ? context!.WorkspaceController.Selection.SelectedEntities
                .OfType<Core.Topology.Body>()
            : document.OfType<Core.Topology.Body>()
                .Where(body => body.IsVisible &&
                    body.FindComponent<TELVIBEX.Core.Relief.ReliefSettingsComponent>()is { ProcessModeIndex: 0 });
        // This is a lazy query, so the Any check below and Capture each enumerate the source
        // again.
        var bodies = source
            .Where(IsOrdinaryReliefBody);
        // Returns null only in select mode with nothing selected, no linked body and triangles
        // already loaded. In every other case Capture runs, even with no bodies.
        if (SelectMark && !bodies.Any() &&
            !context!.WorkspaceController.Selection.SelectedEntities.Any() &&
            _linkedBody is null && HasLoadedTriangles)
        {
            return null;
        }
        return ReliefExecutionSources.Capture(
            document, bodies, respectLayerOutput, trackSelection: SelectMark);
    }

    void _PromptPhaseResume(
        ReliefMarkController? controller, int lastLayerNo, ResumeContext? context)
    {
        // An ordered-output stop ends with a status line only and offers no layer resume.
        if (context?.OrderedOutput == true)
        {
            Status = Status + Environment.NewLine
                + Tr.F("ReliefTree_OrderedStop", lastLayerNo);
            MarkingOperationFeedback.Publish(Status, success: true);
            return;
        }
        // An active polishing object that is not Guid.Empty takes precedence over the layer resume
        // prompt. Its status depends on whether that object finished.
        if (controller?.ActivePolishingObjectId is { } activePolishing &&
            activePolishing != Guid.Empty)
        {
            Status = Status + Environment.NewLine +
                (controller.ActivePolishingCompleted
                    ? "抛光对象已完成，但收尾未完成。"
                    : "抛光对象未完成：" + controller.ActivePolishingName +
                        "。需继续时请单独选择该曲线；不会自动重打父对象。");
            MarkingOperationFeedback.Publish(Status, success: true);
            return;
        }
        // Resumes from the controller's last completed main layer when there is one, otherwise
        // from lastLayerNo.
        _PromptResumeFrom(
            controller?.LastCompletedMainLayerNumber ?? lastLayerNo, context);
    }

    /// <summary>
    /// Converts relative slice planes to absolute Z only when the pose maps +Z to an upright +Z
    /// with no X or Y component beyond 1e-12. Any tilted or flipped pose returns the capture
    /// unchanged.
    /// </summary>
    static ReliefSlicePlan PlaceLegacyPolishingDatum(
        ReliefSlicePlan capture, Trsf pose)
    {
        var normal = new Vec(0, 0, 1).Transformed(pose);
        if (Math.Abs(normal.X) + Math.Abs(normal.Y) > 1e-12 || normal.Z <= 0)
            return capture;
        double top = Pnt.Origin.Transformed(pose).Z;
        // Example: pose origin Z 10 and relative planes [0, -0.5, -1] give absolute planes [10,
        // 9.5, 9] and bottom 9. With no planes, the bottom equals the top.
        var absolute = capture.RelativePlanesMm.Select(d => top + d).ToArray();
        return new ReliefSlicePlan(
            capture.LayerCount, capture.MinX, capture.MinY, capture.MaxX, capture.MaxY,
            top, top + (capture.RelativePlanesMm.DefaultIfEmpty(0).Min()),
            absolute, capture.RelativePlanesMm, capture.ReadLayers);
    }

    /// <summary>
    /// The two arrays match if they are the same reference, or if they have equal length and each
    /// pair of rings is either the same reference or element-wise equal. A null ring matches only
    /// another null ring.
    /// </summary>
    static bool SamePolishingDraftContours(
        double[][]? first, double[][]? second) =>
        ReferenceEquals(first, second) ||
        (first is not null && second is not null && first.Length == second.Length &&
            first.Select((ring, index) =>
                    ReferenceEquals(ring, second[index]) ||
                    (ring is not null && second[index] is not null &&
                        ring.SequenceEqual(second[index])))
                .All(equal => equal));

    internal ReliefPolishingCapture CapturePolishingLayer(
        Core.Topology.Body owner, int layerNumber,
        ReliefSettingsComponent? draftSnapshot = null,
        bool projectSurface = false)
    {
        // The owner must still be the same instance found by Guid and contained in the current
        // document. Otherwise the call throws before any geometry work.
        var document = InteractiveContext.Current?.Document;
        if (document is null || owner is null ||
            document.FindInstance(owner.Guid) is not Core.Topology.Body current ||
            !ReferenceEquals(current, owner) || !document.Contains(owner))
        {
            throw new InvalidOperationException("对象已不在当前图纸。");
        }
        // Bodies whose settings use a non-zero process mode, or whose shape is neither a slice nor
        // a model, are rejected.
        if (owner.FindComponent<TELVIBEX.Core.Relief.ReliefSettingsComponent>() is { ProcessModeIndex: not 0 } ||
            (owner.Shape is not ReliefSliceShape && owner.Shape?.ShapeType != ShapeType.Model))
        {
            throw new InvalidOperationException("请选择普通浮雕模型。");
        }
        if (layerNumber < 1)
            throw new ArgumentOutOfRangeException(nameof(layerNumber));
        // A draft snapshot becomes an edit draft that overrides the owner's stored settings for
        // this request only.
        var draft = draftSnapshot?.CreateEditDraft();
        var request = BuildRequestForTarget(
            null, null, owner, inspectDevice: false, settingsOverride: draft);
        var options = ReliefRequestMapper.ToSliceOptions(request);
        // Polishing geometry keeps its world X and Y positions.
        options.HonorWorldXY = true;
        var pose = owner.GetTransformation();
        if (owner.Shape is ReliefSliceShape slice)
        {
            // Surface projection needs the slice's source mesh. The footprint is computed later
            // through the delegate, with that call's cancellation token.
            if (projectSurface)
            {
                var surface = ReliefPolishingGeometry.CaptureSurfaceMesh(slice)
                    ?? throw new InvalidOperationException("贴面抛光需要原始三维模型。");
                return ReliefPolishingCapture.FromSurface(
                    ct => ReliefPolishingGeometry.CaptureSurfaceFootprint(
                        surface(ct), options, layerNumber, pose, ct));
            }
            // A saved slice layer is read directly. The flag tells the reader whether draft
            // settings are in use.
            return ReliefPolishingCapture.FromSaved(
                ReliefPolishingGeometry.CaptureSliceLayer(
                    slice, options, layerNumber, draft is not null));
        }
        // A body that is not a slice is captured as a mesh snapshot and sliced at the requested
        // layer.
        return ReliefPolishingCapture.FromMesh(
            ReliefGeometrySnapshot.Capture(owner), options, layerNumber, pose, projectSurface);
    }
    /// <summary>
    /// A negative index means the panel's current pen.
    /// </summary>
    internal PenConfig? ResolveReliefPen(int index = -1) =>
        index < 0 ? _CurrentPen() : _Pen(index);

    /// <summary>
    /// Copies the owner request and strips out whatever does not apply to a single polishing curve:
    /// ordinary sources, frozen parameters, dot fill, cleaning and per-layer repeats. It also
    /// forces the legacy program and a single pass.
    /// </summary>
    ReliefMarkRequest BuildPolishingRequest(
        ReliefMarkRequest ownerRequest, ReliefPolishingExecutionSource source)
    {
        var request = ownerRequest.Copy();
        request.SourceSlot = source.SourceSlot;
        request.PolishingCurve = source.Curve;
        request.Program = ReliefProcessingProgram.Legacy;
        request.SourceBody = null;
        request.OrdinarySourceRequests = null;
        request.FrozenProcessParameters = null;
        request.DotFill = false;
        request.DotCloud = null;
        request.CleaningEveryNLayers = 0;
        request.CleaningPen = null;
        request.DeferOrdinaryCleaning = false;
        request.OwnOrdinaryPolicy = true;
        request.PassesPerLayer = 1;
        request.OverrideLaserParams = false;
        // A curve pen index of zero or more must resolve to an existing pen, or the method throws.
        // A negative index keeps the owner's pen.
        request.EngravePen = source.Curve.PenIndex >= 0
            ? ResolveReliefPen(source.Curve.PenIndex)
            : ownerRequest.EngravePen;
        if (source.Curve.PenIndex >= 0 && request.EngravePen is null)
            throw new InvalidOperationException("抛光笔号不存在：" + source.Curve.PenIndex);
        return request;
    }

    public bool IsRedLightMarkHandoffPending => _redLightMarkHandoff?.IsWaiting == true;

    public void CancelRedLightMarkHandoff() => _redLightMarkHandoff?.Cancel();

    internal async Task<bool> RunAfterWorkspacePreviewStopsAsync(
        Func<Task<bool>> start, Func<bool>? stillOwnsPage = null)
    {
        // These values are captured before any await. The handoff runs start only if every one
        // still matches when the preview has stopped.
        var previewOutput = ReliefDynamicFocusOutputHost.Current;
        var previewModel = InteractiveContext.Current?.Document;
        var linked = _linkedBody;
        var photo = _photoBody;
        int mode = ProcessModeIndex;
        int panel = PanelModeIndex;
        int previewGeneration = _workspacePreviewGeneration;
        _redLightMarkHandoff ??= new ReliefPreviewMarkHandoff();
        var earlyHandoff = _redLightMarkHandoff;
        // A second call while a handoff is waiting cancels that handoff and returns false, so the
        // same action works as a cancel.
        if (earlyHandoff.IsWaiting)
        {
            earlyHandoff.Cancel();
            return false;
        }
        // With no workspace preview running, start runs at once and no handoff is created.
        bool needsPreviewStop = previewOutput?.IsWorkspacePreviewActive == true;
        if (!needsPreviewStop)
            return await start();
        var preview = previewOutput!.WorkspacePreviewCompletion;
        // If the existing preview feedback is for this same generation, output and completion, it
        // is marked as owned by the handoff.
        if (_workspacePreviewFeedback is { } handedOff &&
            handedOff.Generation == previewGeneration &&
            ReferenceEquals(handedOff.Output, previewOutput) &&
            ReferenceEquals(handedOff.Completion, preview))
        {
            Interlocked.Exchange(ref handedOff.HandoffOwned, 1);
        }
        var handoff = earlyHandoff
            .RunAsync(preview, previewOutput.StopWorkspacePreview,
                () => ReferenceEquals(previewOutput,
                        ReliefDynamicFocusOutputHost.Current) &&
                    ReferenceEquals(previewModel,
                        InteractiveContext.Current?.Document) &&
                    ReferenceEquals(linked, _linkedBody) &&
                    ReferenceEquals(photo, _photoBody) &&
                    mode == ProcessModeIndex &&
                    panel == PanelModeIndex &&
                    previewGeneration == _workspacePreviewGeneration &&
                    (stillOwnsPage?.Invoke() ?? true), start,
                error =>
                {
                    // A failure is shown only if the same preview output and generation are still
                    // active, so a stale preview does not overwrite newer status.
                    string message = FormatWorkspacePreviewFailure(error);
                    if (previewGeneration != _workspacePreviewGeneration ||
                        !ReferenceEquals(
                            previewOutput, ReliefDynamicFocusOutputHost.Current))
                        return;
                    Status = message;
                    MarkingOperationFeedback.Publish(Status, failed: true);
                });
        // Notifies the pending state before awaiting and again in finally, so the flag also clears
        // if the handoff faults or is cancelled.
        RaisePropertyChanged(nameof(IsRedLightMarkHandoffPending));
        try { return await handoff; }
        finally { RaisePropertyChanged(nameof(IsRedLightMarkHandoffPending)); }
    }

}
