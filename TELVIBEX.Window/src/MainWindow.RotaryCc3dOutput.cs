/*
 * Connects the relief optical-focus runtime to its static hosts and implements the rotary CC3D
 * output for the main window. It checks calibration and turns a focus height into an encoded DAC
 * position, and it starts and stops a red-pointer preview through one owned hardware run. That run
 * is tracked in _rotaryPreviewOwner, and its failure delivery is kept in _rotaryPreviewFailures.
 * Opening a session checks permission, lease, board, safety state and laser type before a session
 * is added to _rotarySessions. Surface simulation first captures control state on the UI thread
 * and then runs offline on the thread pool.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using AvalonDock.Layout;
using Fluent;
using TELVIBEX;
using TELVIBEX.Core;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Laser.Calibration;
using TELVIBEX.Occt;
using TELVIBEX.Interaction;
using TELVIBEX.Interaction.Tools;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Laser.Protocol.SOLROVIA;
using TELVIBEX.Core.ExtensionAxis;
using TELVIBEX.Laser.Protocol.CC3D;
using System.Xml.Serialization;
using System.Windows.Threading;
using TELVIBEX.Interaction.Dialogs;
using TELVIBEX.Interaction.Dialogs.Tpm;
using TELVIBEX.Interaction.Panels.Relief;
using TELVIBEX.Exchange;
using TELVIBEX.Interaction.Panels;
using TELVIBEX.Interaction.Tools.Laser;
using TELVIBEX.Interaction.Panels.ExtensionAxis;
using TELVIBEX.Resources.Localization;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using Color = System.Windows.Media.Color;
using Colors = System.Windows.Media.Colors;
using Control = System.Windows.Controls.Control;
using ContextMenu = System.Windows.Controls.ContextMenu;
using CornerRadius = System.Windows.CornerRadius;
using Cursors = System.Windows.Input.Cursors;
using DataFormats = System.Windows.DataFormats;
using DragDropEffects = System.Windows.DragDropEffects;
using FileFormatException = System.FormatException;
using Line = System.Windows.Shapes.Line;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using ComboBox = System.Windows.Controls.ComboBox;
using MSApplication = Microsoft.Win32.Registry;
using Rectangle = System.Windows.Shapes.Rectangle;
using Point = System.Windows.Point;
using Cursor = System.Windows.Input.Cursor;
using Keyboard = System.Windows.Input.Keyboard;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using TextBox = System.Windows.Controls.TextBox;
using DragEventArgs = System.Windows.DragEventArgs;
using System.Windows.Media.Media3D;
using Brushes = System.Windows.Media.Brushes;
using RadioButton = System.Windows.Controls.RadioButton;
using TELVIBEX.Common;
using Border = System.Windows.Controls.Border;
using Orientation = System.Windows.Controls.Orientation;
using System.Windows.Resources;
using TextBlock = System.Windows.Controls.TextBlock;
using Rect = System.Windows.Rect;
using Image = System.Windows.Controls.Image;
using TELVIBEX.Presentation;

namespace TELVIBEX.Window;

public partial class MainWindow : System.Windows.Window, IRotaryCc3dOutput, ITpmMarkingOutput, IReliefDynamicFocusOutput
{
    /// <summary>
    /// True only when a current core context exists, the "ZAxisConfig" settings load, and
    /// Cc3dMechanicalZEnabled is set; a null context or missing settings gives false.
    /// </summary>
    bool IReliefDynamicFocusOutput.MechanicalStageEnabled =>
        CoreContext.Current?.LoadLocalSettings<ExtensionAxisConfig>("ZAxisConfig")?.Cc3dMechanicalZEnabled == true;

    private void InitializeReliefOpticalFocusRuntime()
    {
        // The height host asks this provider for the reference distance, so it must be set before
        // the runtime is published to other code.
        WorkpieceHeightHost.ReferenceDistanceProvider = ReadCurrentWorkpieceReferenceDistance;
        // ??= keeps an existing runtime, so a second call republishes the same instance instead of
        // replacing one that other code may hold.
        _OpticalFocusRuntime ??= new Cc3dOpticalFocusRuntime(this);
        ReliefOpticalFocusHost.Current = _OpticalFocusRuntime;
    }

    private void DisposeReliefOpticalFocusRuntime()
    {
        var runtime = _OpticalFocusRuntime;
        if (runtime is null)
            return;
        // Clears the host only if it still points at this runtime, so a runtime installed
        // elsewhere since then stays in place.
        ReliefOpticalFocusHost.ClearIfCurrent(runtime);
        runtime.Dispose();
        // Cleared after disposal so that a later InitializeReliefOpticalFocusRuntime builds a
        // fresh runtime instead of reusing a disposed one.
        _OpticalFocusRuntime = null;
    }

    private void InvalidateReliefOpticalFocusRuntime()
    {
        // With no runtime, only the height-host notification runs.
        _OpticalFocusRuntime?.Invalidate();
        WorkpieceHeightHost.NotifyReferenceChanged();
    }

    /// <summary>
    /// Returns false when no runtime exists, so callers treat a missing runtime as not current.
    /// </summary>
    private bool IsReliefOpticalFocusCurrent(CrystalOpticalFocusIdentity expected,
        IDisposable operationLease, bool requireConfirmedCommand = true) =>
        _OpticalFocusRuntime?.IsCurrent(expected, operationLease, requireConfirmedCommand) == true;

    /// <summary>
    /// At the same revision a confirmation carries over unless the gate is held without an
    /// authorized lease. Across revisions it needs the supplied lease and exactly one step:
    /// confirmed 5, current 6 and authorized gives true, but current 7 gives false. The
    /// long.MaxValue check stops confirmedRevision + 1 from overflowing.
    /// </summary>
    internal static bool CanCarryReliefOpticalConfirmation(long confirmedRevision, long currentRevision,
        bool gateHeld, bool suppliedLeaseAuthorized, bool confirmationLeaseAuthorized) =>
        currentRevision == confirmedRevision
            ? !gateHeld || suppliedLeaseAuthorized || confirmationLeaseAuthorized
            : suppliedLeaseAuthorized && confirmedRevision < long.MaxValue &&
              currentRevision == confirmedRevision + 1;

    internal static DynamicFocusMapper CreateReliefOpticalFocusMapper(
        NormalThreeDCompilationContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Production calibration is checked first, so a missing field-level calibration throws
        // before any mapper is built.
        ValidateNormalThreeDProductionCalibration(context.FieldSizeMm, context.CorGrid,
            context.PlaneFocusReady, context.IsXyOnly, context.FixedFocusS);
        var mapper = new DynamicFocusMapper(context.Profile, null, context.LensAffine,
            context.CoordinateSpanMm, context.AreaCorrection);
        // The mapper is accepted only for piecewise-linear height mapping that has a reference
        // height, a finite range with min below max, and the reference Z inside it. XY-only and
        // fixed-focus contexts are always rejected.
        if (!context.HeightFocusReady || context.IsXyOnly || context.FixedFocusS.HasValue ||
            mapper.HeightMappingKind != DynamicFocusHeightMappingKind.Mm3dStfPiecewiseLinear ||
            !mapper.HasReferenceHeight || !double.IsFinite(mapper.MinimumCalibratedZMm) ||
            !double.IsFinite(mapper.MaximumCalibratedZMm) ||
            mapper.MinimumCalibratedZMm >= mapper.MaximumCalibratedZMm ||
            mapper.ReferenceZMm < mapper.MinimumCalibratedZMm ||
            mapper.ReferenceZMm > mapper.MaximumCalibratedZMm)
        {
            throw new InvalidOperationException(OpticalFocusText.T("CalibrationRequired"));
        }
        return mapper;
    }

    /// <summary>
    /// Builds a new mapper on each call, so calibration is checked again every time a center is
    /// encoded.
    /// </summary>
    internal static CC3DEncodedPosition EncodeReliefOpticalFocusCenter(
        NormalThreeDCompilationContext context, double heightMm) =>
        EncodeReliefOpticalFocusCenter(context, CreateReliefOpticalFocusMapper(context), heightMm);

    private static CC3DEncodedPosition EncodeReliefOpticalFocusCenter(
        NormalThreeDCompilationContext context, DynamicFocusMapper mapper, double heightMm)
    {
        // Heights outside the calibrated Z range, or non-finite ones, are rejected before mapping
        // so the mapper never has to clamp.
        if (!double.IsFinite(heightMm) || heightMm < mapper.MinimumCalibratedZMm ||
            heightMm > mapper.MaximumCalibratedZMm)
        {
            throw new ArgumentOutOfRangeException(nameof(heightMm),
                OpticalFocusText.T("InvalidHeight"));
        }
        // Maps the field center (0, 0) at the given height; only the focus value changes with
        // height.
        var mapped = mapper.MapPointMm(0, 0, heightMm);
        // Gets the correction grid's focus offset at the mapped XY so the check below covers the
        // focus value after field correction.
        context.CorGrid.Apply3D(mapped.XDac, mapped.YDac, 0, out var fieldFocusOffsetDac);
        // The sum is taken in long so it cannot overflow before the Int16 range test. For example,
        // a final focus of 32000 plus an offset of 1000 gives 33000, which is above 32767 and
        // throws Saturated. Any clamping or saturation in the mapper also throws.
        if (mapped.HeightWasClamped || mapped.FocusWasSaturated ||
            mapped.FinalFocusDac + (long)fieldFocusOffsetDac < short.MinValue ||
            mapped.FinalFocusDac + (long)fieldFocusOffsetDac > short.MaxValue)
        {
            throw new InvalidOperationException(OpticalFocusText.T("Saturated"));
        }
        return new CC3DEncodedPosition(mapped.XDac, mapped.YDac, mapped.FinalFocusDac);
    }

    /// <summary>
    /// Hashes field size, calibration field size, round-trip coordinate span, laser type and the
    /// source hashes into hex SHA-256, so any change in those inputs gives a new fingerprint.
    /// Invariant culture keeps number formatting the same on every machine; null lens or area
    /// corrections add empty fields.
    /// </summary>
    private static string ReliefOpticalFingerprint(NormalThreeDCompilationContext context,
        LaserPhysicalType laserType) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{context.FieldSizeMm}|{context.CalibrationFieldSizeMm}" +
            $"|{context.CoordinateSpanMm:R}|{laserType}|{context.ProfileHash}|{context.CorGrid.SourceSha256}" +
            $"|{context.LensAffine?.SourceSha256}|{context.AreaCorrection?.Sha256}"))));

    private void _ReportRotaryPreviewFailureOnUi(
        RotaryPreviewFailureDelivery delivery, Exception failure)
    {
        // Reports directly when already on the UI thread; otherwise queues the report with
        // BeginInvoke and does not wait for it.
        if (Dispatcher.CheckAccess()) delivery.Report(failure);
        else _ = Dispatcher.BeginInvoke(() => delivery.Report(failure));
    }

    /// <summary>
    /// Returns null when no preview is owned or the stop succeeds, and returns the published
    /// failure text otherwise. Cancellation is rethrown, never turned into text.
    /// </summary>
    async Task<string?> IRotaryCc3dOutput.StopPreviewWithFeedbackAsync(
        Func<string, string> publishFailure, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(publishFailure);
        var owned = _rotaryPreviewOwner;
        if (owned is null) return null;
        // An owner that is no longer the latest run is dropped only if the field still holds that
        // same instance, so a newer owner set meanwhile is kept.
        if (!_NormalThreeDHardwareRun.IsLatestRun(owned))
        {
            if (ReferenceEquals(_rotaryPreviewOwner, owned)) _rotaryPreviewOwner = null;
            return null;
        }
        // The delivery may be missing; the catch below then formats the error itself.
        _rotaryPreviewFailures.TryGetValue(owned, out var delivery);
        // The handoff is open for the whole stop and is disposed on every exit path, including
        // when delivery is null.
        using var handoff = delivery?.BeginHandoff();
        try
        {
            await _NormalThreeDHardwareRun.StopPreviewAndWaitAsync(owned, ct);
            return null;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // If cancellation was requested while the stop failed, this throws
            // OperationCanceledException instead of publishing the failure.
            ct.ThrowIfCancellationRequested();
            return delivery?.Publish(ex, publishFailure) ??
                   publishFailure(OperatorErrorText.Format(ex));
        }
        finally
        {
            // The owner is released only once its run has completed and no newer owner has
            // replaced it, so a stop that did not finish leaves it tracked.
            if (owned.Completion.IsCompleted && ReferenceEquals(_rotaryPreviewOwner, owned))
                _rotaryPreviewOwner = null;
        }
    }

    bool IRotaryCc3dOutput.TryStartPreview(
        IReadOnlyList<TELVIBEX.Occt.Pnt> outline, double speed, out string? error)
    {
        error = null;
        // Multi-head layouts are rejected before the outline or board is checked.
        if (MultiHeadLayoutStore.Load().Enabled)
        {
            error = AxisSettingsText.T("RotaryCc3dMultiHeadUnsupported");
            return false;
        }
        // A preview needs at least two points and a finite speed greater than zero.
        if (outline is null || outline.Count < 2 || !double.IsFinite(speed) || speed <= 0)
        {
            error = AxisSettingsText.T("RotaryCc3dInvalidPreview");
            return false;
        }
        var boards = LaserHardwareServiceFactory.BoardManager;
        LaserBoardConnection board;
        // Board resolution errors become the returned error text instead of escaping.
        try { board = ResolveRotaryMarkBoard(boards.SelectedBoards, boards.ActiveBoard); }
        catch (InvalidOperationException ex) { error = ex.Message; return false; }
        // One pen group at zero power traces the outline once, using the given speed for both
        // marking and jumps.
        var groups = new List<TELVIBEXPenGroup>
        {
            new()
            {
                Label = "CC3D rotary red pointer", PowerPercent = 0, SpeedMmPerS = speed,
                JumpSpeedMmPerS = speed, FrequencyHz = 20_000,
                PulseWidthUs = 1,
                Tracks = [new() { Points = [.. outline], MarkSpeed = speed,
                    JumpSpeed = speed, Passes = 1 }]
            }
        };
        // Both are set by the coordinator: safety by the prepare delegate and owned by the out
        // parameter. The capture and correction delegates dereference safety, so the coordinator
        // must run prepare before them.
        ILaserHardwareService? safety = null;
        NormalThreeDCc3dRunCoordinator.OwnedRun? owned = null;
        // Failures from the run go to the shared hardware-failure handler, marshalled to the UI
        // thread by _ReportRotaryPreviewFailureOnUi.
        var failureDelivery = new RotaryPreviewFailureDelivery(failure =>
            _HandleNormalThreeDHardwareFailure(failure, true));
        var started = _NormalThreeDHardwareRun.TryStartOwned(
            CC3DExecutionMode.RedLightPreview, "CC3D rotary red pointer",
            () => _PrepareNormalThreeDHardwareRequest(
                CC3DExecutionMode.RedLightPreview, out safety, board, groups, 1_000_000, 0, false),
            null, _ => _ShowNormalThreeDOutputNoticeOnUi(
                AxisSettingsText.T("RotaryCc3dBusy"), true),
            failure => _ReportRotaryPreviewFailureOnUi(failureDelivery, failure),
            out owned,
            () => NormalThreeDCc3dSafetyState.Capture(safety!),
            (request, token) => PrepareOutputCorrectionAsync(safety!, request, token));
        if (started)
        {
            // The delivery is keyed by the owned run so that StopPreviewWithFeedbackAsync can find
            // it and route a stop failure through it.
            _rotaryPreviewFailures.Add(owned!, failureDelivery);
            _rotaryPreviewOwner = owned; return true;
        }
        // Reached when the coordinator refuses to start, which is reported as busy.
        error = AxisSettingsText.T("RotaryCc3dBusy"); return false;
    }

    /// <summary>
    /// Same ownership rules as StopPreviewWithFeedbackAsync, but stop failures propagate to the
    /// caller instead of being published.
    /// </summary>
    async Task IRotaryCc3dOutput.StopPreviewAsync(CancellationToken ct)
    {
        var owned = _rotaryPreviewOwner;
        if (owned is null) return;
        if (!_NormalThreeDHardwareRun.IsLatestRun(owned))
        {
            if (ReferenceEquals(_rotaryPreviewOwner, owned)) _rotaryPreviewOwner = null;
            return;
        }
        try { await _NormalThreeDHardwareRun.StopPreviewAndWaitAsync(owned, ct); }
        finally
        {
            if (owned.Completion.IsCompleted && ReferenceEquals(_rotaryPreviewOwner, owned))
                _rotaryPreviewOwner = null;
        }
    }

    internal static Task<LaserBoardConnection> ResolveRotaryJogBoardAsync(
        Func<LaserBoardConnection?> currentBoard, CancellationToken ct)
    {
        // The board check throws inside the method, so a null board raises
        // AxisMotionNotSubmittedException to the caller instead of returning a faulted task.
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(currentBoard() ??
                               throw new AxisMotionNotSubmittedException(AxisSettingsText.T("RotaryJogUnavailable")));
    }

    internal static LaserBoardConnection ResolveRotaryMarkBoard(
        IReadOnlyList<LaserBoardConnection> selected, LaserBoardConnection? active)
    {
        // More than one selected board is ambiguous. Exactly one is used as is, and with none
        // selected the active board is used; a null result throws.
        if (selected.Count > 1)
            throw new InvalidOperationException(AxisSettingsText.T("RotaryCc3dSelectBoard"));
        var board = selected.Count == 1 ? selected[0] : active;
        return board ?? throw new InvalidOperationException(AxisSettingsText.T("RotaryCc3dSelectBoard"));
    }

    /// <summary>
    /// Only axis index 3 gets positioning settings; any other index gives null. Input polarity is
    /// never preserved.
    /// </summary>
    internal static CC3DRotaryPositioningSettings? CreateCc3dRotaryPositioningSettings(ExtensionAxisConfig config) =>
        config.AxisIndex == 3
            ? new CC3DRotaryPositioningSettings(config.Cc3dRStartActiveHigh,
                config.Cc3dRStopActiveHigh, config.Cc3dRHardwareVerified)
            {
                PreserveInputPolarity = false
            }
            : null;

    internal static string? GetRotaryCc3dFailureReason(
        NormalThreeDCc3dSafetyState state, bool marking, bool allowIdleMotionFault = false)
    {
        // With allowIdleMotionFault, a summary whose only bits are Defective and/or
        // AccuracyReached has them cleared and readiness recomputed. For example,
        // Defective|AccuracyReached becomes empty, while Defective plus any other bit is left as
        // it was.
        if (allowIdleMotionFault)
        {
            var readiness = state.ControllerReadiness;
            if (readiness is not null &&
                (readiness.Summary & (CC3DSummaryStatus.Defective |
                                      CC3DSummaryStatus.AccuracyReached)) != default &&
                (readiness.Summary & ~(CC3DSummaryStatus.Defective |
                                       CC3DSummaryStatus.AccuracyReached)) == default)
            {
                var coordinated = readiness with
                {
                    Summary = readiness.Summary & ~(CC3DSummaryStatus.Defective |
                                                   CC3DSummaryStatus.AccuracyReached)
                };
                state = state with { ControllerReadiness = coordinated, IsLaserReady = coordinated.IsReady };
            }
        }
        return state.GetFailureReason(
            marking ? CC3DExecutionMode.Mark : CC3DExecutionMode.RedLightPreview, marking);
    }

    /// <summary>
    /// Marked async with no await, so exceptions from opening the session come back as a faulted
    /// task instead of a synchronous throw.
    /// </summary>
    async Task<IRotaryCc3dSession> IRotaryCc3dOutput.OpenSessionAsync(
        IDisposable? lease, bool marking, CancellationToken ct) =>
        OpenRotaryCc3dSession(lease, marking, ct);

    private IRotaryCc3dSession OpenRotaryCc3dSession(
        IDisposable? lease, bool marking, CancellationToken ct,
        LaserBoardConnection? motionBoard = null)
    {
        ct.ThrowIfCancellationRequested();
        // A refused permission is reported as cancellation, not as an error.
        if (marking && !UserSession.EnsurePermission(UserPermission.NormalThreeD, this))
            throw new OperationCanceledException(AxisSettingsText.T("RotaryCc3dPermissionDenied"), ct);
        if (marking && MultiHeadLayoutStore.Load().Enabled)
            throw new InvalidOperationException(AxisSettingsText.T("RotaryCc3dMultiHeadUnsupported"));
        var capability = marking
            ? LaserOperationCapability.TouringMark : LaserOperationCapability.Positioning;
        // Marking needs the touring-mark capability on the lease; positioning needs only
        // positioning.
        if (!LaserOperationLaunchGate.TryAuthorizeCurrentLease(lease, capability, out _))
            throw new UnauthorizedAccessException(AxisSettingsText.T("RotaryCc3dLeaseMissing"));
        // For marking the passed motion board is ignored and the board is resolved from the
        // selection instead.
        var board = motionBoard;
        if (marking)
        {
            var boards = LaserHardwareServiceFactory.BoardManager;
            board = ResolveRotaryMarkBoard(boards.SelectedBoards, boards.ActiveBoard);
        }
        // Also rejects a null board, since a null service does not match the pattern.
        if (board?.Service is not SOLROVIALaserHardwareService)
            throw new AxisMotionNotSubmittedException(AxisSettingsText.T("RotaryJogUnavailable"));
        var safetyState = NormalThreeDCc3dSafetyState.Capture(board.Service);
        // Idle motion faults are tolerated here, so Defective or AccuracyReached alone does not
        // block opening a session.
        if (GetRotaryCc3dFailureReason(safetyState, marking,
                allowIdleMotionFault: true) is { } safetyFailure)
            throw new NormalThreeDCc3dSafetyException(safetyFailure, null,
                safetyState.GetFailure(marking ? CC3DExecutionMode.Mark : CC3DExecutionMode.RedLightPreview,
                    marking)?.IsControllerReadinessFailure == true);
        // A compilation context is built only for marking; positioning sessions get null.
        NormalThreeDCompilationContext? context = null;
        var laserType = LaserDeviceState.CurrentType;
        if (marking)
        {
            context = _CreateNormalThreeDCompilationContext(_CurrentThreeDFieldSize);
            ValidateNormalThreeDProductionCalibration(_CurrentThreeDFieldSize, context.CorGrid,
                context.PlaneFocusReady, context.IsXyOnly, context.FixedFocusS);
            // Marking is limited to the listed laser types; others throw after calibration has
            // been checked.
            if (laserType is not (LaserPhysicalType.JPHYDraco or LaserPhysicalType.GWLasermaster
                or LaserPhysicalType.JPTykoon or LaserPhysicalType.JPRaycus))
                throw new InvalidOperationException(AxisSettingsText.T("RotaryCc3dLaserUnsupported"));
        }
        var session = new RotaryCc3dSession(this, board, context, laserType, lease, marking, ct);
        // Each opened session is tracked in _rotarySessions.
        _rotarySessions.TryAdd(session, 0);
        return session;
    }

    internal static CC3DXYAxisSettings CreateCc3dRotaryAxisSettings(
        ExtensionAxisConfig config, bool home = false)
    {
        // Homing uses HomeSpeed, with the start speed capped at it; normal runs use RunSpeed and
        // StartSpeed.
        var speed = home ? config.HomeSpeed : config.RunSpeed;
        var initialSpeed = home ? Math.Min(config.StartSpeed, speed) : config.StartSpeed;
        // Checking initialSpeed <= speed first keeps the difference used for acceleration
        // non-negative.
        if (speed <= 0 || speed > config.MaxSpeed || config.MaxSpeed > 2_000_000 ||
            initialSpeed <= 0 || initialSpeed > speed ||
            !float.IsFinite(config.AccelTime) || !float.IsFinite(config.DecelTime) ||
            config.AccelTime <= 0 || config.DecelTime <= 0)
        {
            throw new InvalidOperationException(AxisSettingsText.T("RotaryCc3dInvalidSpeed"));
        }
        // The longer of the two ramp times is divided by 1000 and treated as seconds. For example,
        // RunSpeed 1000, StartSpeed 200, AccelTime 400 and DecelTime 200 give 0.4 s and an
        // acceleration of 2000, with a floor of 1.
        var seconds = Math.Max(config.AccelTime, config.DecelTime) / 1000.0;
        var acceleration = Math.Max(1, (speed - initialSpeed) / seconds);
        // One pulse per mm passes config speeds through unchanged, and soft limits are off with
        // bounds of ±1e9.
        return new CC3DXYAxisSettings
        {
            PulsesPerMm = 1, SpeedMmPerSecond = speed, InitialSpeedMmPerSecond = initialSpeed,
            HomeSpeedMmPerSecond = Math.Max(1u, config.HomeSpeed),
            AccelerationMmPerSecondSquared = acceleration,
            MinimumMm = -1_000_000_000, MaximumMm = 1_000_000_000,
            SoftLimitsEnabled = false, Reverse = false
        };
    }

    /// <summary>
    /// The active board is looked up on every call, and the readout counts as alive only while this
    /// window is the current rotary output host.
    /// </summary>
    IRotaryEncoderReadoutSession IRotaryCc3dOutput.CreateEncoderReadout(RotaryEncoderInput input) =>
        CreateRotaryEncoderReadout(input, () => LaserHardwareServiceFactory.BoardManager.ActiveBoard,
            () => RotaryCc3dOutputHost.Current == this);

    /// <summary>
    /// A null ownerAlive means the owner always counts as alive.
    /// </summary>
    internal static IRotaryEncoderReadoutSession CreateRotaryEncoderReadout(
        RotaryEncoderInput input, Func<LaserBoardConnection?> currentBoard,
        Func<bool>? ownerAlive = null) =>
        new RotaryEncoderReadoutSession(input, currentBoard, ownerAlive ?? (() => true));

    async Task<RotarySurfaceSimulationReport> IRotaryCc3dOutput.SimulateSurfaceAsync(
        RotarySurfaceExecutionPlan plan, ExtensionAxisConfig motor, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(motor);
        ct.ThrowIfCancellationRequested();
        // Control state is captured on the UI thread, directly when already there and otherwise
        // through the dispatcher, and can be cancelled while waiting.
        var frozen = Dispatcher.CheckAccess()
            ? CaptureRotaryControlState(motor)
            : await Dispatcher.InvokeAsync(() => CaptureRotaryControlState(motor),
                DispatcherPriority.Normal, ct);
        // The simulation runs on the thread pool using only the captured state, so it does not
        // touch window state off the UI thread.
        return await Task.Run(() => SimulateRotarySurfaceOffline(
            plan, frozen.Item2, frozen.Item1, frozen.Item3, ct), ct).ConfigureAwait(false);
    }

    internal RotarySurfaceSimulationReport SimulateRotarySurfaceOffline(
        RotarySurfaceExecutionPlan plan, ExtensionAxisConfig motor,
        NormalThreeDCompilationContext context, LaserPhysicalType laserType,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // Controls are checked first; the plan itself is passed on only when it is ordered.
        plan.ValidateControls(ct);
        return SimulateRotarySurfaceOffline(plan.ValidationSegments, motor, context, laserType, ct,
            plan.IsOrdered ? plan : null);
    }

    async Task<RotarySurfaceSimulationReport> IRotaryCc3dOutput.SimulateSurfaceAsync(
        IReadOnlyList<SegmentedRotaryMarkSegment> segments, ExtensionAxisConfig motor,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(segments);
        ArgumentNullException.ThrowIfNull(motor);
        ct.ThrowIfCancellationRequested();
        var frozen = Dispatcher.CheckAccess()
            ? CaptureRotaryControlState(motor, segments)
            : await Dispatcher.InvokeAsync(() => CaptureRotaryControlState(motor, segments),
                DispatcherPriority.Normal, ct);
        // The simulation uses the segments returned by the capture, not the argument directly.
        return await Task.Run(() => SimulateRotarySurfaceOffline(frozen.Item3,
            frozen.Item2, frozen.Item1, frozen.Item4, ct), ct).ConfigureAwait(false);
    }
}
