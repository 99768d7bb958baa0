/*
 * Runs the optical focus workflow of the relief mark panel: it records a confirmed optical height
 * as the crystal surface, moves the optical focus by hand, builds and positions a first-layer plan
 * for dot-fill jobs, and checks that plan again before marking, before the run and at job start.
 * Shared fields carry the state between calls: the surface record in _opticalSurface,
 * _positionedOpticalPlan, the expected command revision and height, and _opticalInputRevision. The
 * usual order is record the surface, then prepare and position, then populate the request, then
 * check before marking, then verify before the run, then consume at job start. Every motion keeps
 * its cancellation source in _opticalMoveCts so that a stop can cancel it. Any mismatch clears or
 * invalidates the state and sets a "Changed", "Stopped" or "Failed" status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Windows;
using TELVIBEX.Common;
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Core.Serialization;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Resources.Localization;
using Clipboard = System.Windows.Clipboard;
using OpenCvMat = OpenCvSharp.Mat;
using OpenCvPoint = OpenCvSharp.Point;
using OpenCvRect = OpenCvSharp.Rect;
using OpenCvSize = OpenCvSharp.Size;

namespace TELVIBEX.Interaction.Panels.Relief;

public sealed partial class ReliefMarkPanelViewModel
{
    /// <summary>
    /// Supplies the model extent for the optical preflight in place of the panel's own resolver;
    /// null uses the resolver.
    /// </summary>
    internal Func<ReliefMarkRequest, Task<CrystalSurfaceFocusModelExtent?>>? SurfaceFocusExtentProvider { get; set; }

    /// <summary>
    /// Gate used by every optical action. It sets an operator status and returns false unless
    /// optical focus mode is on and nothing else is busy. A lease that the launch gate authorizes
    /// for the Light capability lets the current mark's owner go ahead while IsMarking is set or
    /// the gate is held.
    /// </summary>
    private bool _OpticalActionAllowed(IDisposable? markLease = null)
    {
        if (!IsOpticalFocus)
        {
            _SetOpticalStatus("OpticalModeRequired");
            return false;
        }
        // A null lease never owns the mark, so calls without a lease are blocked by any mark in
        // progress or any held launch gate.
        var ownsCurrentMark = markLease is not null
                              && LaserOperationLaunchGate.TryAuthorizeCurrentLease(
                                  markLease,
                                  LaserOperationCapability.Light,
                                  out _);
        var markingBusy = IsMarking && !ownsCurrentMark;
        var launchHeld = LaserOperationLaunchGate.IsHeld && !ownsCurrentMark;
        // Focus finding blocks a caller unless it owns the mark and holds the exact lease object
        // of the focus trial. Previewing, model operations, surface moves and optical busy states
        // block every caller, the mark's owner included.
        if (markingBusy
            || launchHeld
            || IsPreviewing
            || (IsFocusFinding && (!ownsCurrentMark
                                   || !ReferenceEquals(markLease, _opticalFocusTrialLease)))
            || IsModelOperationBusy
            || IsSurfaceFocusMoving
            || IsOpticalFocusBusy)
        {
            _SetOpticalStatus("Busy");
            return false;
        }
        return true;
    }

    public bool RecordOpticalSurfaceFocus()
    {
        if (!_OpticalActionAllowed())
        {
            return false;
        }
        // A crystal size is required because surface records are later checked against the
        // crystal's extent.
        if (!_HasSurfaceFocusCrystalSize())
        {
            _SetOpticalStatus("NeedCrystal");
            return false;
        }

        try
        {
            var snapshot = _InspectOptical();
            if (!snapshot.CommandConfirmed)
            {
                // An unconfirmed command clears any earlier surface, so a stale record never
                // survives a failed attempt.
                _ClearOpticalSurface();
                _SetOpticalStatus("NeedConfirmedCommand");
                return false;
            }
            var recorded = _opticalSurface.RecordSurface(new CrystalOpticalSurfaceConfirmation
            {
                Identity = _OpticalIdentity(snapshot),
                SurfaceCalibratedZMm = snapshot.HeightMm,
                ReferenceZMm = snapshot.ReferenceZMm,
                MinimumCalibratedZMm = snapshot.MinimumZMm,
                MaximumCalibratedZMm = snapshot.MaximumZMm,
                ConfirmedCommandRevision = snapshot.CommandRevision,
                CommandCompleted = snapshot.CommandConfirmed,
                OperatorConfirmed = true
            });
            // Any attempt to record, valid or not, drops the positioned plan and bumps the input
            // revision. A preparation still awaiting its extent then sees a new revision and stops
            // with "Changed".
            _positionedOpticalPlan = null;
            Interlocked.Increment(ref _opticalInputRevision);
            if (!recorded.IsValid)
            {
                _SetOpticalStatus("NeedConfirmedCommand");
                _RaiseOpticalState();
                return false;
            }
            // These expected values are what _ValidateOpticalSurfaceCommand compares later. Any
            // later command with a different revision or height makes the recorded surface
            // invalid.
            _opticalExpectedCommandRevision = snapshot.CommandRevision;
            _opticalExpectedHeight = snapshot.HeightMm;
            OpticalTargetHeightMm = snapshot.HeightMm;
            _SetOpticalStatus("SurfaceRecorded", snapshot.HeightMm);
            _RaiseOpticalState();
            return true;
        }
        catch (Exception error)
        {
            _ClearOpticalSurface();
            _SetOpticalStatus("Failed",
                OperatorErrorText.Format(error, null));
            return false;
        }
    }

    /// <summary>
    /// Moves to the height the operator entered, with the same range and confirmation checks as a
    /// jog.
    /// </summary>
    public Task<bool> ApplyOpticalHeightAsync() => _MoveOpticalManuallyAsync(OpticalTargetHeightMm);

    /// <summary>
    /// Relative move of one step. Direction must be exactly -1 or +1 and the step must be finite
    /// and positive. For example, a height of 12.0 mm with a 0.5 mm step and direction -1 gives a
    /// target of 11.5 mm, which is then range-checked.
    /// </summary>
    public async Task<bool> JogOpticalAsync(double direction)
    {
        if (!_OpticalActionAllowed())
        {
            return false;
        }
        if ((direction != -1.0 && direction != 1.0)
            || !double.IsFinite(OpticalJogStepMm) || OpticalJogStepMm <= 0.0)
        {
            _SetOpticalStatus("InvalidHeight");
            return false;
        }
        try
        {
            var snapshot = _InspectOptical();
            // The jog starts from a confirmed height, so the target is relative to a known
            // position rather than one still in flight.
            if (!snapshot.CommandConfirmed)
            {
                _SetOpticalStatus("NeedConfirmedCommand");
                return false;
            }
            return await _MoveOpticalManuallyAsync(snapshot.HeightMm + direction * OpticalJogStepMm);
        }
        catch (Exception error)
        {
            _SetOpticalStatus("Failed",
                OperatorErrorText.Format(error, null));
            return false;
        }
    }

    /// <summary>
    /// Shared manual move. It checks the gate again because ApplyOpticalHeightAsync reaches it
    /// directly. The target must be finite and inside the calibrated [MinimumZMm, MaximumZMm] range
    /// from a fresh reading.
    /// </summary>
    private async Task<bool> _MoveOpticalManuallyAsync(double target)
    {
        if (!_OpticalActionAllowed())
        {
            return false;
        }
        try
        {
            var snapshot = _InspectOptical();
            if (!double.IsFinite(target) || target < snapshot.MinimumZMm
                                         || target > snapshot.MaximumZMm)
            {
                _SetOpticalStatus("InvalidHeight");
                return false;
            }
            var runtime = ReliefOpticalFocusHost.Current;
            var identity = _OpticalIdentity(snapshot);
            // The surface is cleared before the move starts, so a recorded surface cannot outlive
            // a manual move, whether the move succeeds, fails or is cancelled.
            _ClearOpticalSurface();
            using var cts = new CancellationTokenSource();
            // Published so that _StopOpticalFocus can cancel this move. The using statement
            // disposes the source once the move ends.
            _opticalMoveCts = cts;
            _RaiseOpticalState();
            try
            {
                var actual = await runtime.MoveToAsync(target, cts.Token);
                cts.Token.ThrowIfCancellationRequested();
                // The result must come from the same host runtime, be confirmed, match the target
                // within the height tolerance and keep the same identity. Otherwise the thrown
                // "Changed" error is reported below as "Failed".
                if (!ReferenceEquals(runtime, ReliefOpticalFocusHost.Current)
                    || !_UsableOpticalSnapshot(actual)
                    || actual.CommandConfirmed != true
                    || !_SameOpticalHeight(actual.HeightMm, target)
                    || _OpticalIdentity(actual) != identity)
                {
                    throw new InvalidOperationException(
                        OpticalFocusText.T("Changed"));
                }
                OpticalTargetHeightMm = actual.HeightMm;
                _SetOpticalStatus("HeightApplied", actual.HeightMm);
                return true;
            }
            finally
            {
                // The field is cleared only if it still holds this source, because a newer
                // operation may already have replaced it.
                if (ReferenceEquals(_opticalMoveCts, cts))
                {
                    _opticalMoveCts = null;
                }
                _RaiseOpticalState();
            }
        }
        catch (OperationCanceledException)
        {
            _ClearOpticalSurface();
            _SetOpticalStatus("Stopped");
            return false;
        }
        catch (Exception error)
        {
            _ClearOpticalSurface();
            _SetOpticalStatus("Failed",
                OperatorErrorText.Format(error, null));
            return false;
        }
    }

    /// <summary>
    /// Operator entry point: the request is built from the panel's current settings and no lease is
    /// used.
    /// </summary>
    public Task<bool> PrepareAndPositionOpticalFirstLayerAsync()
    {
        return _PrepareAndPositionOpticalFirstLayerAsync(null, null);
    }

    /// <summary>
    /// Builds a plan for the first layer from the recorded surface and the model extent, then
    /// drives the optical focus to that layer. State is checked again after each await, because the
    /// operator, a stop or another command can change it while the method waits.
    /// </summary>
    private async Task<bool> _PrepareAndPositionOpticalFirstLayerAsync(
        ReliefMarkRequest? markRequest,
        CrystalSurfaceFocusModelExtent? extent = null,
        CancellationToken ct = default)
    {
        var lease = markRequest?.OpticalOperationLease;
        if (!_OpticalActionAllowed(lease))
        {
            return false;
        }
        if (!_opticalSurface.HasRecord)
        {
            _SetOpticalStatus("SurfaceRequired");
            return false;
        }
        // The caller's token is linked so that both the caller and _StopOpticalFocus (through
        // _opticalMoveCts) can cancel. It is disposed only after the inner finally has cleared the
        // field.
        var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            _opticalMoveCts = linked;
            _RaiseOpticalState();
            // Separates failures before any motion, which only invalidate the plan, from failures
            // after the move was issued, when the real position is uncertain.
            var motionAttempted = false;
            try
            {
                var req = markRequest ?? BuildRequest();
                // Only optical dot-fill requests with a crystal size can be planned. Any other
                // request reports "NeedCrystal".
                if (req.FocusDrive != ReliefFocusDrive.Optical
                    || !req.DotFill
                    || !_HasSurfaceFocusCrystalSize())
                {
                    _SetOpticalStatus("NeedCrystal");
                    return false;
                }
                var runtime = ReliefOpticalFocusHost.Current;
                var before = _InspectOptical(lease);
                if (!_ValidateOpticalSurfaceCommand(before))
                {
                    return false;
                }
                var record = _opticalSurface.Record;
                // Captured before the extent is awaited, so a surface recorded during the wait
                // shows up as a revision mismatch.
                var revision = Interlocked.Read(ref _opticalInputRevision);
                var identity = _OpticalIdentity(before);
                _SetOpticalStatus("Preparing");

                var provider = SurfaceFocusExtentProvider;
                // An extent passed in by the caller wins. Otherwise the injected provider or the
                // panel's resolver supplies it, and WaitAsync lets cancellation abandon a slow
                // provider.
                extent ??= provider is null
                    ? await _ResolveSurfaceFocusExtentAsync(req, linked.Token)
                    : await provider(req).WaitAsync(linked.Token);
                linked.Token.ThrowIfCancellationRequested();
                // A changed runtime, a replaced record or a changed command throws and counts as a
                // failure. A bare revision change only invalidates the plan and returns "Changed".
                if (!ReferenceEquals(runtime, ReliefOpticalFocusHost.Current)
                    || !ReferenceEquals(record, _opticalSurface.Record)
                    || !_ValidateOpticalSurfaceCommand(_InspectOptical(lease)))
                {
                    throw new InvalidOperationException(OpticalFocusText.T("Changed"));
                }
                if (revision != Interlocked.Read(ref _opticalInputRevision))
                {
                    _InvalidateOpticalPlan();
                    _SetOpticalStatus("Changed");
                    return false;
                }

                var input = _OpticalPlanInput(req, extent, revision);
                var plan = _opticalSurface.BuildPlan(input, identity);
                // The old positioned plan is dropped before any check or move, so no path from
                // here leaves a stale plan in place.
                _positionedOpticalPlan = null;
                if (!plan.IsValid || !_OpticalModelInsideCrystal(extent))
                {
                    _ReportOpticalPlanFailure(plan, extent);
                    return false;
                }

                // Set before the move is awaited, so an exception raised by the move itself is
                // treated as uncertain motion.
                motionAttempted = true;
                var actual = await runtime.MoveToAsync(
                    plan.FirstLayerCalibratedZMm, linked.Token, lease);
                linked.Token.ThrowIfCancellationRequested();
                if (!ReferenceEquals(runtime, ReliefOpticalFocusHost.Current)
                    || !ReferenceEquals(record, _opticalSurface.Record)
                    || !_UsableOpticalSnapshot(actual)
                    || actual?.CommandConfirmed != true
                    || _OpticalIdentity(actual) != identity
                    || !_SameOpticalHeight(actual.HeightMm, plan.FirstLayerCalibratedZMm))
                {
                    throw new InvalidOperationException(OpticalFocusText.T("Changed"));
                }
                // The expected revision and height move to the first layer's position, so the
                // recorded surface stays valid there for later checks.
                _opticalExpectedCommandRevision = actual.CommandRevision;
                _opticalExpectedHeight = actual.HeightMm;
                // The revision and the plan are checked again after the move, because a surface
                // could have been recorded while the motion ran.
                if (revision != Interlocked.Read(ref _opticalInputRevision)
                    || !_opticalSurface.ValidatePlan(plan, identity, revision).IsValid)
                {
                    _InvalidateOpticalPlan();
                    _SetOpticalStatus("Changed");
                    return false;
                }

                // This stored plan becomes the anchor read by _PopulateOpticalRequest,
                // CheckOpticalFocusBeforeMark and _RequireOpticalRequestCurrent.
                _positionedOpticalPlan = plan;
                OpticalTargetHeightMm = actual.HeightMm;
                _SetOpticalStatus("FirstLayerPositioned",
                    plan.FirstLayer!.Value.WorldZMm, plan.FirstLayerCalibratedZMm,
                    plan.FirstLayer.Value.DepthBelowSurfaceMm);
                return true;
            }
            catch (OperationCanceledException)
            {
                // Cancelled after motion: the runtime is invalidated and the surface cleared,
                // because the stage may have stopped anywhere. Cancelled before motion: only the
                // plan is invalidated.
                if (motionAttempted)
                {
                    ReliefOpticalFocusHost.Current?.Invalidate();
                    _ClearOpticalSurface();
                }
                else
                {
                    _InvalidateOpticalPlan();
                }
                _SetOpticalStatus("Stopped");
                return false;
            }
            catch (Exception error)
            {
                // A plan can apply even when its final status query fails. Never
                // retain a surface or model after that uncertain motion.
                if (motionAttempted)
                {
                    ReliefOpticalFocusHost.Current?.Invalidate();
                    _ClearOpticalSurface();
                }
                else
                {
                    _InvalidateOpticalPlan();
                }
                _SetOpticalStatus("Failed",
                    OperatorErrorText.Format(error, null));
                return false;
            }
            finally
            {
                // Cleared only if still owned, then the state is raised so that busy indicators
                // update.
                if (ReferenceEquals(_opticalMoveCts, linked))
                {
                    _opticalMoveCts = null;
                }
                _RaiseOpticalState();
            }
        }
        finally
        {
            linked.Dispose();
        }
    }

    /// <summary>
    /// Invalidates the surface plan, logs the plan's details and shows one operator status. The
    /// first matching case wins, in this order: missing geometry, model outside the crystal, a
    /// layer focus outside the calibrated range, a layer outside the crystal, then the issue list.
    /// </summary>
    private void _ReportOpticalPlanFailure(
        CrystalOpticalSurfacePlan plan,
        CrystalSurfaceFocusModelExtent? extent)
    {
        _opticalSurface.InvalidatePlan();
        var failure = plan.FirstLayerFailure;
        var bounds = extent?.Bounds;
        HardwareRuntimeLog.Write(
            "Relief.OpticalFocus.PlanRejected",
            data: new Dictionary<string, object?>
            {
                ["issues"] = string.Join(",", plan.Issues),
                ["surfaceHeightMm"] = plan.Record?.SurfaceCalibratedZMm,
                ["minimumCalibratedZMm"] = plan.Record?.MinimumCalibratedZMm,
                ["maximumCalibratedZMm"] = plan.Record?.MaximumCalibratedZMm,
                ["refractionIndex"] = plan.RefractionIndex,
                ["crystalTopWorldZMm"] = plan.CrystalTopWorldZMm,
                ["actualLayerCount"] = extent?.PointCloudPlanes?.Count,
                ["firstLayerFailure"] = failure,
                ["modelBounds"] = bounds
            });
        // Null or non-finite bounds give no usable geometry for the more specific messages below.
        if (extent is null || bounds is not { } measured || !measured.IsFinite)
        {
            _SetOpticalStatus("GeometryUnavailable");
            return;
        }
        if (!_OpticalModelInsideCrystal(extent))
        {
            _SetOpticalStatus("ModelOutsideCrystal",
                measured.MinX, measured.MaxX, measured.MinY, measured.MaxY,
                measured.MinZ, measured.MaxZ, _crystalSizeXMm / 2.0,
                _crystalSizeYMm / 2.0, _crystalSizeZMm);
            return;
        }
        if (failure is { Issue: CrystalOpticalFocusIssue.HeightOutsideCalibratedRange } distant)
        {
            // The layer number is shown 1-based, and its depth is the crystal top minus the
            // layer's world Z. For example, a top at 10 mm and a layer at 7.5 mm give 2.5 mm.
            _SetOpticalStatus("LayerFocusOutsideRange",
                distant.LayerIndex + 1, distant.CalibratedZMm,
                plan.Record!.MinimumCalibratedZMm,
                plan.Record.MaximumCalibratedZMm,
                plan.Record.SurfaceCalibratedZMm,
                plan.CrystalTopWorldZMm - distant.WorldZMm,
                plan.RefractionIndex);
            // Both branches end by requesting a height calibration. With KeepOpticalModelSize, a
            // further status about the model choice is set first.
            if (KeepOpticalModelSize)
            {
                _SetOpticalStatus("ModelChoiceContinueCalibration");
            }
            RequestOpticalHeightCalibration();
            return;
        }
        if (failure is
            {
                Issue: CrystalOpticalFocusIssue.FirstLayerOutsideCrystal
                    or CrystalOpticalFocusIssue.LayerOutsideCrystal
            } geometric)
        {
            _SetOpticalStatus("LayerOutsideCrystal",
                geometric.LayerIndex + 1, geometric.WorldZMm,
                plan.CrystalBottomWorldZMm, plan.CrystalTopWorldZMm);
            return;
        }
        // Checked in this order, so when several issues are present only the first one found is
        // reported.
        if (plan.Issues.Contains(CrystalOpticalFocusIssue.NoActualLayers))
        {
            _SetOpticalStatus("NoActualLayers");
        }
        else if (plan.Issues.Contains(CrystalOpticalFocusIssue.InvalidRefractionIndex))
        {
            _SetOpticalStatus("InvalidRefraction");
        }
        else if (plan.Issues.Contains(CrystalOpticalFocusIssue.InvalidCrystal))
        {
            _SetOpticalStatus("NeedCrystal");
        }
        else if (plan.Issues.Contains(CrystalOpticalFocusIssue.InvalidActualLayer)
                 || plan.Issues.Contains(CrystalOpticalFocusIssue.NonFiniteResult))
        {
            _SetOpticalStatus("GeometryUnavailable");
        }
        else
        {
            _SetOpticalStatus("PlanInvalid");
        }
    }

    /// <summary>
    /// The crystal spans world Z from 0 to its Z size. Layers come from the extent's point-cloud
    /// planes as (index, Z) pairs, and a null extent or null planes give an empty layer array. The
    /// revision is stored as GeometryRevision, so that ValidatePlan can later detect newer input.
    /// </summary>
    private CrystalOpticalSurfacePlanInput _OpticalPlanInput(
        ReliefMarkRequest req,
        CrystalSurfaceFocusModelExtent? extent,
        long revision)
    {
        return new CrystalOpticalSurfacePlanInput
        {
            CrystalBottomWorldZMm = 0,
            CrystalTopWorldZMm = _crystalSizeZMm,
            ActualLayers = extent?.PointCloudPlanes?
                               .Select(static p => new CrystalOpticalLayerPlane(p.Index, p.ZMm))
                               .ToArray()
                           ?? Array.Empty<CrystalOpticalLayerPlane>(),
            RefractionIndex = req.ZRefractionIndex,
            GeometryRevision = revision
        };
    }

    /// <summary>
    /// X and Y are centred on the origin with the match tolerance added, while Z has no tolerance
    /// and must stay in [0, size Z]. For example, a 50 × 50 × 80 crystal with tolerance t allows X
    /// in [-25 - t, 25 + t] and Z in [0, 80].
    /// </summary>
    private bool _OpticalModelInsideCrystal(CrystalSurfaceFocusModelExtent? extent)
    {
        if (extent is null || !_HasSurfaceFocusCrystalSize())
        {
            return false;
        }
        if (extent.Bounds is not { } bounds) return false;
        return bounds.IsFinite
               && bounds.MinX >= -_crystalSizeXMm / 2.0 - SurfaceFocusMatchToleranceMm
               && bounds.MaxX <= _crystalSizeXMm / 2.0 + SurfaceFocusMatchToleranceMm
               && bounds.MinY >= -_crystalSizeYMm / 2.0 - SurfaceFocusMatchToleranceMm
               && bounds.MaxY <= _crystalSizeYMm / 2.0 + SurfaceFocusMatchToleranceMm
               && bounds.MinZ >= 0
               && bounds.MaxZ <= _crystalSizeZMm;
    }

    /// <summary>
    /// True only for a confirmed command whose identity matches the record, whose revision equals
    /// the expected one and whose height matches within tolerance. On any failure it also clears
    /// the surface and sets "Changed", so calling it is not free of side effects.
    /// </summary>
    private bool _ValidateOpticalSurfaceCommand(ReliefOpticalFocusSnapshot? snapshot)
    {
        if (snapshot?.CommandConfirmed == true
            && _opticalSurface.ValidateIdentity(_OpticalIdentity(snapshot)).IsValid
            && snapshot.CommandRevision == _opticalExpectedCommandRevision
            && _SameOpticalHeight(snapshot.HeightMm, _opticalExpectedHeight))
        {
            return true;
        }
        _ClearOpticalSurface();
        _SetOpticalStatus("Changed");
        return false;
    }

    /// <summary>
    /// Skipped with no record or during busy or marking work. Otherwise it re-reads the optical
    /// state, and any exception clears the surface.
    /// </summary>
    public void RefreshOpticalSurfaceValidity()
    {
        if (!_opticalSurface.HasRecord || IsOpticalFocusBusy || IsMarking)
        {
            return;
        }
        try
        {
            _ValidateOpticalSurfaceCommand(_InspectOptical());
        }
        catch
        {
            _ClearOpticalSurface();
            _SetOpticalStatus("Changed");
        }
    }

    private void _PopulateOpticalRequest(
        ReliefMarkRequest req, IDisposable? lease)
    {
        // Optical selection never falls back to the model/mechanical drive.
        req.FocusDrive = UseCc3dAuxiliaryOutput
                         || req.SourceBody?.Shape is ReliefSliceShape
                             ? ReliefFocusDrive.Legacy
                             : FocusDrive;
        // The lease is stored before the drive check, so a non-optical request still carries it.
        req.OpticalOperationLease = lease;
        if (req.FocusDrive != ReliefFocusDrive.Optical)
        {
            // Non-optical requests fall back to the current-plane mode and skip all optical
            // anchoring.
            req.OpticalHeightMode = ReliefOpticalHeightMode.CurrentPlane;
            return;
        }
        // Optical jobs mark at the current Z without prepositioning; the anchors below describe
        // where that Z should be.
        req.MarkAtCurrentZ = true;
        req.PrePositionZ = false;
        req.ExpectedMechanicalStartMm = null;
        try
        {
            var snapshot = _InspectOptical(lease);
            // ModelWorld keeps only the identity and no anchor height. The other modes anchor only
            // to a confirmed command, and dot fill uses the positioned plan's first layer, which
            // is null when nothing is positioned.
            if (req.OpticalHeightMode == ReliefOpticalHeightMode.ModelWorld)
            {
                req.ExpectedOpticalIdentity = _OpticalIdentity(snapshot);
                req.OpticalAnchorHeightMm = null;
            }
            else if (snapshot.CommandConfirmed)
            {
                req.ExpectedOpticalIdentity = _OpticalIdentity(snapshot);
                req.OpticalCommandRevision = snapshot.CommandRevision;
                req.OpticalAnchorHeightMm = req.DotFill
                    ? _positionedOpticalPlan?.FirstLayerCalibratedZMm
                    : snapshot.HeightMm;
                req.OpticalSurfacePlan = req.DotFill ? _positionedOpticalPlan : null;
            }
        }
        catch
        {
            // Run-start validation retries immediately before motion/laser.
        }
    }

    /// <summary>
    /// Final check before marking, which fills in the request's identity, revision and anchor.
    /// ModelWorld without dot fill needs only an unchanged identity; the other modes need a
    /// confirmed, finite height.
    /// </summary>
    internal bool CheckOpticalFocusBeforeMark(ReliefMarkRequest req)
    {
        try
        {
            var usesModelWorld = req.OpticalHeightMode == ReliefOpticalHeightMode.ModelWorld
                                 && !req.DotFill;
            var snapshot = _InspectOptical(req.OpticalOperationLease, usesModelWorld);
            if (usesModelWorld)
            {
                var identity = _OpticalIdentity(snapshot);
                // An identity recorded earlier must still match. With none recorded, the current
                // identity is accepted and pinned.
                if (req.ExpectedOpticalIdentity is not null
                    && req.ExpectedOpticalIdentity != identity)
                {
                    _SetOpticalStatus("Changed");
                    return false;
                }
                req.ExpectedOpticalIdentity = identity;
                req.OpticalAnchorHeightMm = null;
                req.ExpectedMechanicalStartMm = null;
                return true;
            }
            if (!snapshot.CommandConfirmed || !double.IsFinite(snapshot.HeightMm))
            {
                _SetOpticalStatus("NeedConfirmedCommand");
                return false;
            }
            // Dot fill needs a positioned plan that is still valid for the current identity and
            // revision and was built with the request's refraction index. Otherwise the plan is
            // invalidated.
            if (req.DotFill)
            {
                if (_positionedOpticalPlan is null || !_opticalSurface.HasRecord)
                {
                    _SetOpticalStatus("PlanRequired");
                    return false;
                }
                var revision = Interlocked.Read(ref _opticalInputRevision);
                if (!_ValidateOpticalSurfaceCommand(snapshot)
                    || !_opticalSurface.ValidatePlan(
                        _positionedOpticalPlan,
                        _OpticalIdentity(snapshot),
                        revision).IsValid
                    || !_positionedOpticalPlan.RefractionIndex.Equals(req.ZRefractionIndex))
                {
                    _InvalidateOpticalPlan();
                    _SetOpticalStatus("Changed");
                    return false;
                }
                req.OpticalSurfacePlan = _positionedOpticalPlan;
                req.OpticalAnchorHeightMm =
                    _positionedOpticalPlan.FirstLayerCalibratedZMm;
            }
            else
            {
                // Without dot fill, the anchor is simply the confirmed height at this moment.
                req.OpticalAnchorHeightMm = snapshot.HeightMm;
            }
            req.ExpectedOpticalIdentity = _OpticalIdentity(snapshot);
            req.OpticalCommandRevision = snapshot.CommandRevision;
            req.ExpectedMechanicalStartMm = null;
            return true;
        }
        catch (Exception error)
        {
            _SetOpticalStatus(
                "Failed",
                OperatorErrorText.Format(error, null));
            return false;
        }
    }

    /// <summary>
    /// Checks that the request still matches the hardware. Non-optical requests always pass.
    /// ModelWorld without dot fill needs only the same identity, and a mismatch there returns
    /// without clearing the surface.
    /// </summary>
    private bool _RequireOpticalRequestCurrent(ReliefMarkRequest req)
    {
        if (req.FocusDrive != ReliefFocusDrive.Optical)
        {
            return true;
        }
        try
        {
            var snapshot = _InspectOptical(req.OpticalOperationLease,
                req.OpticalHeightMode == ReliefOpticalHeightMode.ModelWorld
                && !req.DotFill);
            if (req.OpticalHeightMode == ReliefOpticalHeightMode.ModelWorld && !req.DotFill)
            {
                if (_OpticalIdentity(snapshot) == req.ExpectedOpticalIdentity)
                {
                    return true;
                }
                _SetOpticalStatus("Changed");
                return false;
            }
            else
            {
                // Identity, command revision and height must all equal the values stored in the
                // request. A request with no anchor height never counts as current.
                var current = snapshot.CommandConfirmed
                              && _OpticalIdentity(snapshot) == req.ExpectedOpticalIdentity
                              && snapshot.CommandRevision == req.OpticalCommandRevision
                              && req.OpticalAnchorHeightMm is not null
                              && _SameOpticalHeight(snapshot.HeightMm,
                                  req.OpticalAnchorHeightMm.Value);
                if (req.DotFill)
                {
                    // For dot fill, the request's plan must be the same object as the positioned
                    // plan and still valid at the current input revision.
                    current &= ReferenceEquals(
                                   _positionedOpticalPlan,
                                   req.OpticalSurfacePlan)
                               && _opticalSurface.ValidatePlan(
                                   req.OpticalSurfacePlan!,
                                   _OpticalIdentity(snapshot),
                                   Interlocked.Read(ref _opticalInputRevision)).IsValid;
                }
                if (current)
                {
                    return true;
                }
            }
        }
        catch
        {
        }

        // Reached by any mismatch other than the ModelWorld case, or by any exception.
        _ClearOpticalSurface();
        _SetOpticalStatus("Changed");
        return false;
    }

    /// <summary>
    /// Runs before the job with the run's actual extent. For dot fill it computes the plan again
    /// from the stored record and compares it layer by layer with the plan captured in the request.
    /// </summary>
    internal bool VerifyOpticalFocusBeforeRun(
        ReliefMarkRequest req,
        CrystalSurfaceFocusModelExtent extent)
    {
        if (!_RequireOpticalRequestCurrent(req))
        {
            return false;
        }
        if (!req.DotFill)
        {
            return true;
        }
        var fresh = CrystalOpticalSurfacePlan.Compute(
            _opticalSurface.Record,
            _OpticalPlanInput(req, extent, Interlocked.Read(ref _opticalInputRevision)),
            []);
        var expected = req.OpticalSurfacePlan;
        // The count, refraction index, each layer index, and world and calibrated Z within height
        // tolerance must all agree. Any difference invalidates the plan.
        var current = fresh.IsValid
                      && _OpticalModelInsideCrystal(extent)
                      && expected is not null
                      && fresh.Layers.Count == expected.Layers.Count
                      && fresh.RefractionIndex.Equals(expected.RefractionIndex);
        if (current)
        {
            for (var i = 0; i < fresh.Layers.Count; i++)
            {
                if (fresh.Layers[i].Index != expected!.Layers[i].Index
                    || !_SameOpticalHeight(
                        fresh.Layers[i].WorldZMm, expected.Layers[i].WorldZMm)
                    || !_SameOpticalHeight(
                        fresh.Layers[i].CalibratedZMm,
                        expected.Layers[i].CalibratedZMm))
                {
                    current = false;
                    break;
                }
            }
        }
        if (current)
        {
            return true;
        }
        _InvalidateOpticalPlan();
        _SetOpticalStatus("Changed");
        return false;
    }

    private bool _ConsumeOpticalFocusForJobStart(ReliefMarkRequest req)
    {
        if (!_RequireOpticalRequestCurrent(req))
        {
            return false;
        }
        // Every successfully started Optical job invalidates its start token
        // and calibration for later runs.
        _ClearOpticalSurface();
        return true;
    }

    /// <summary>
    /// Waits until the stop for this runtime has settled. It loops because _StopOpticalFocus may
    /// start a new stop task while this one is awaited, and it ends once the task is unchanged
    /// after an await or another runtime is being stopped.
    /// </summary>
    private async Task _DrainOpticalStopAsync(IReliefOpticalFocusRuntime runtime)
    {
        while (ReferenceEquals(_opticalStoppingRuntime, runtime))
        {
            var stopping = _opticalStopTask;
            await stopping;
            if (ReferenceEquals(stopping, _opticalStopTask))
            {
                break;
            }
        }
    }

    /// <summary>
    /// Cancels any optical motion and always clears the surface, then stops a runtime only in
    /// optical mode. A runtime still being prepared comes first, then the trial runtime, then the
    /// host's current one.
    /// </summary>
    private void _StopOpticalFocus()
    {
        try
        {
            // The source may already be disposed by the operation that owned it. Cancellation is
            // then moot, so that exception is ignored.
            _opticalMoveCts?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
        _ClearOpticalSurface();
        if (!IsOpticalFocus)
        {
            return;
        }
        var runtime = _opticalPreparingRuntime ?? _opticalFocusTrialRuntime
                                               ?? ReliefOpticalFocusHost.Current;
        // No second stop starts while a stop for the same runtime is still running.
        if (runtime is not null
            && (!ReferenceEquals(_opticalStoppingRuntime, runtime)
                || _opticalStopTask.IsCompleted))
        {
            _opticalStoppingRuntime = runtime;
            _opticalStopTask = _StopOpticalRuntimeAsync(runtime);
        }
    }

    /// <summary>
    /// Errors are logged and shown instead of rethrown, so awaiting the stop task does not fault on
    /// a failed StopAsync. Only the first failure is kept, and the runtime is invalidated in every
    /// case.
    /// </summary>
    private async Task _StopOpticalRuntimeAsync(IReliefOpticalFocusRuntime runtime)
    {
        try
        {
            await runtime.StopAsync();
        }
        catch (Exception error)
        {
            if (_opticalStopFailure is null)
            {
                _opticalStopFailure = error;
            }
            HardwareRuntimeLog.Write(
                "Relief.OpticalStopFailed",
                data: new Dictionary<string, object?> { ["Stage"] = "StopCleanup" },
                exception: error);
            _SetOpticalStatus("Failed",
                OperatorErrorText.Format(error, null));
        }
        finally
        {
            runtime.Invalidate();
        }
    }

    /// <summary>
    /// The summary is shown only while the linked body is the same object the summary was computed
    /// for.
    /// </summary>
    public string? OpticalImportFitSummary
        => ReferenceEquals(_linkedBody, _opticalImportSummaryBody)
            ? _opticalImportFitSummary
            : null;

    public bool HasOpticalImportFitSummary
        => !string.IsNullOrWhiteSpace(OpticalImportFitSummary);

    /// <summary>
    /// The range hint takes the summary's place in optical dot mode outside the photo panel.
    /// </summary>
    public bool HasOpticalImportRangeHint
        => IsOpticalFocus && IsDotMode && !IsPhotoPanel && !HasOpticalImportFitSummary;
}
