/*
 * Drives the two-axis mechanical stage used for tiled laser marking from the main window. It
 * covers editing the axis settings, reading and jogging the stage position, moving to program
 * coordinates, recovering from faults and running a tiled marking job. Each hardware entry point
 * resolves exactly one connected board, takes a lease from LaserOperationLaunchGate and opens a
 * CC3DXYStageExecutor that lives as long as that lease. It then builds each stage operation
 * through TilingStageRequest. Positions come back in device space and are converted with
 * settings.Positioning.MapFromDevice before being returned. Manual targets go through per-axis and
 * travel checks before any move, and calibration moves compare the datum's recorded device
 * identity with the live connection.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using TELVIBEX.Core;
using TELVIBEX.Resources.Localization;
using System.Windows.Interop;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction;
using TELVIBEX.Interaction.Editors;
using TELVIBEX.Interaction.Editors.Shapes.Primitives;
using TELVIBEX.Interaction.Panels;
using TELVIBEX.Occt;
using TELVIBEX.Core.Laser;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Laser.Protocol.CC3D;
using TELVIBEX.Laser.Protocol.SOLROVIA;
using System.IO.Compression;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Win32;
using System.ComponentModel.Design;
using System.Windows.Input;
using TELVIBEX.Common;
using TELVIBEX.Exchange.Dxf;
using TELVIBEX.Exchange.Svg;
using Win32OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using TELVIBEX.Presentation;
using System.Windows.Threading;
using Fluent;
using Panel = TELVIBEX.Interaction.Panels;
using TELVIBEX.Interaction.Editors.Shapes;
using TELVIBEX.Exchange.Plt;
using System.Windows.Media.TextFormatting;
using System.Xml.Serialization;
using TELVIBEX.Interaction.Dialogs;
using TELVIBEX.Interaction.Dialogs.Tpm;
using System.Windows.Media.Animation;
using System.Text.Encodings.Web;
using System.Collections.Concurrent;
using System.Xml.Linq;
using TELVIBEX.Interaction.Panels.ExtensionAxis;
using TELVIBEX.Interaction.Panels.Relief;
using TELVIBEX.Core.ExtensionAxis;
using TELVIBEX.Core.Tiling;







using StudioWindow = System.Windows.Window;
using StudioFileDialog = Microsoft.Win32.SaveFileDialog;

namespace TELVIBEX.Window
{
    public partial class MainWindow : StudioWindow, TELVIBEX.Interaction.Panels.ExtensionAxis.IRotaryCc3dOutput, TELVIBEX.Interaction.Dialogs.Tpm.ITpmMarkingOutput, TELVIBEX.Interaction.Panels.Relief.IReliefDynamicFocusOutput
    {
        /// <summary>
        /// Returns true only when the dialog was accepted. It returns false when permission is
        /// missing, when another operation is busy, when the dialog is cancelled or when any
        /// exception occurs; exceptions are shown as a warning rather than rethrown.
        /// </summary>
        bool EditMechanicalAxisSettings(StudioWindow owner)
        {
            if (!UserSession.EnsurePermission(UserPermission.AxisSettings, owner)) return false;
            // The busy condition is checked here before the dialog opens and again inside the
            // commit callback, because the modal dialog stays open while other work may start.
            if (LaserOperationLaunchGate.IsHeld || IsExtensionAxis25DActive || IsRotaryAxisWindowActive)
            {
                Messages.Warning(TilingText.T("Busy"));
                return false;
            }
            try
            {
                var persistence = MechanicalAxisSettingsPersistence.Open(CoreContext.Current, TiledMarkingSettings.DefaultPath);
                var settings = persistence.Settings;
                var dialog = new MechanicalAxisSettingsDialog(settings, persistence.ZDraft, readPosition: ReadTilingPositionAsync, jog: JogTilingPositionAsync) { Owner = owner };
                // Only the commit callback assigns publishZ, so it stays null if the dialog never
                // committed. After the dialog closes it is passed to PublishSaved together with
                // the refresh callback.
                System.Action? publishZ = null;
                // This callback reports a busy state only by throwing. The settings are saved with
                // a getter for the current relief Z configuration and a forwarder to the
                // mechanical stage host, which is skipped when no host exists.
                dialog.CommitPreparedSettings = () =>
                {
                    if (LaserOperationLaunchGate.IsHeld || IsExtensionAxis25DActive || IsRotaryAxisWindowActive) throw new InvalidOperationException(TilingText.T("Busy"));
                    publishZ = persistence.Save(dialog.EditedSettings, dialog.EditedZSettings, () => ReliefZAxisHost.Current.Config,
                        config => ReliefMechanicalStageHost.Current?.ConfigurationChanged(config));
                };
                if (!dialog.ShowDialog()) return false;
                // A non-null return value means the refresh callback failed. That case is logged
                // and shown as a warning, but the method still returns true because the save
                // already went through.
                var refreshFailure = MechanicalAxisSettingsPersistence.PublishSaved(publishZ, () =>
                {
                    var currentDocument = InteractiveContext.Current?.Document;
                    // Viewport settings are offered as the capture source only when the viewport
                    // belongs to the current document. If the datum cannot be transferred to the
                    // edited settings, both the viewport datum and the document's draft datum are
                    // dropped, so no datum from the old settings remains.
                    if (!TiledMarkingDatum.TryTransferCapture(
                        TiledMarkingViewportState.IsFor(currentDocument) ? TiledMarkingViewportState.Settings : null,
                        dialog.EditedSettings))
                    {
                        TiledMarkingViewportState.InvalidateDatum();
                        ClearTilingDraftDatum(currentDocument);
                    }
                    // Resets the draft's Travel so it no longer reflects the settings that were
                    // just replaced.
                    if (currentDocument != null && _TilingDrafts.TryGetValue(currentDocument, out var draft))
                        draft.Travel = null;
                    // An open tiling panel for this document receives the new settings directly,
                    // along with the pause-tile-compensation request. Otherwise, if the viewport
                    // shows this document, the viewport is re-enabled with the new settings and
                    // freshly built artwork groups.
                    if (_TilingPanel != null && ReferenceEquals(_TilingPanelDocument, currentDocument))
                        _TilingPanel.ApplyUpdatedMachineSettings(dialog.EditedSettings, dialog.PauseTileCompensationRequested);
                    else if (TiledMarkingViewportState.IsFor(currentDocument))
                    {
                        TiledMarkingViewportState.Enable(InteractiveContext.Current.Document, dialog.EditedSettings,
                            _CurrentThreeDFieldSize,
                            false, BuildTilingArtworkGroups(InteractiveContext.Current.Document));
                    }
                });
                if (refreshFailure != null)
                {
                    OperatorErrorText.RecordDiagnostic(refreshFailure.ToString());
                    Messages.Warning(TELVIBEX.Resources.Localization.Tr.T("Options_SavedRefreshFailed"));
                }
                return true;
            }
            catch (Exception ex) { Messages.Warning(OperatorErrorText.Format(ex)); return false; }
        }

        /// <summary>
        /// Hiding tiled marking is handled as leaving whatever marking function is active.
        /// </summary>
        void HideTiledMarking_Click(object sender, RoutedEventArgs e) { TryExitActiveMarkingFunction(); }

        /// <summary>
        /// Compiles only the given pen groups in preview mode and opens a preview window from the
        /// result. If the compile returns false, nothing is opened.
        /// </summary>
        void PreviewTiledGroups(IReadOnlyList<TELVIBEXPenGroup> groups)
        {
            if (!_TryCompileNormalThreeDProtocol(out var protocolDocument, out var trace,
                    preview: true, groups: groups)) return;
            LaserPreviewHelper.ShowPreviewWindow(LaserPreviewHelper.BuildNormalThreeDDynamicFocusPreview(
                protocolDocument, trace, _CreateNormalThreeDCompilationContext(_CurrentThreeDFieldSize, null).Profile,
                protocolDocument.RuntimeDeviceCorrectionGrid));
        }

        /// <summary>
        /// Throws unless hardware access is allowed and exactly one selected board is connected
        /// with a non-blank device path. With zero boards or two boards selected it throws the
        /// board error instead of choosing one.
        /// </summary>
        private static LaserBoardConnection RequireTilingBoard()
        {
            if (!AppContext.HardwareAccessAllowed)
                throw new InvalidOperationException(XYControlText.T("HardwareDisabled"));
            var boards = LaserHardwareServiceFactory.BoardManager.SelectedBoards;
            if (boards.Count != 1 || boards[0]?.IsConnected != true || string.IsNullOrWhiteSpace(boards[0].DevicePath))
                throw new InvalidOperationException(TilingText.T("BoardError"));
            return boards[0];
        }

        /// <summary>
        /// Safety holds only for an SOLROVIA hardware service that is both connected live and reporting
        /// the device alive. Any other service type fails the check.
        /// </summary>
        private static bool TilingSafety(LaserBoardConnection board, bool preview) =>
            board?.Service is SOLROVIALaserHardwareService service && service.IsConnectedLive && service.IsDeviceAlive;

        /// <summary>
        /// Builds the request for one stage operation. MechanicalXYMotionRoute maps the logical x
        /// and y onto device axes, so the request's XAxis and YAxis are the route's first and
        /// second axes, which are not necessarily logical X and Y. Read and recovery callers pass
        /// 0, 0 as the target.
        /// </summary>
        CC3DXYStageRequest TilingStageRequest(LaserBoardConnection board, TiledMarkingSettings settings,
            bool preview, double x, double y,
            bool forbidAxisMotion = false, bool concurrentAxes = false,
            bool allowSoftLimitRecovery = false)
        {
            var route = MechanicalXYMotionRoute.Create(settings, x, y);
            // For a calibration move with a captured datum, ExpectedInitialPosition is that datum
            // mapped into device space; otherwise it is null. SafetyCheck is a closure, so every
            // call re-reads the service state. For calibration moves it also requires the live
            // device identity to equal the identity stored with the datum, ignoring case.
            // InputSafetyCheck demands laser readiness only outside preview.
            return new CC3DXYStageRequest
            {
                DevicePath = board.DevicePath, XAxis = route.FirstAxis, YAxis = route.SecondAxis,
                TargetXmm = route.FirstTargetMm, TargetYmm = route.SecondTargetMm,
                SettleMilliseconds = settings.SettleMilliseconds,
                RequireExternalInPosition = settings.RequireExternalInPosition,
                RequireEncoderFeedback = settings.RequireEncoderFeedback,
                ForbidAxisMotion = forbidAxisMotion,
                AllowSoftLimitRecovery = allowSoftLimitRecovery,
                ConcurrentAxes = concurrentAxes,
                ExpectedInitialPosition = settings.IsCalibrationMove && settings.CapturedDatumPosition is { } datum
                    ? settings.Positioning.MapToDevice(datum) : null,
                CompletionTimeoutMilliseconds = settings.MaximumMoveTimeoutMilliseconds,
                SafetyCheck = () => TilingSafety(board, preview) &&
                    (!settings.IsCalibrationMove || string.Equals(settings.CapturedDatumDeviceId,
                        TiledDatumDeviceIdentity(board), StringComparison.OrdinalIgnoreCase)),
                InputSafetyCheck = inputs => board.Service is SOLROVIALaserHardwareService service &&
                    service.IsTiledMotionInputSafe(inputs, requireLaserReady: !preview),
                Diagnostic = diagnostic =>
                {
                    // Evidence paths are forwarded unchanged. Positions are mapped from device to
                    // logical coordinates first, so listeners see the same space as the values
                    // these methods return.
                    if (diagnostic.EvidencePath != null)
                        _TilingEvidenceUpdated?.Invoke(diagnostic.EvidencePath);
                    if (diagnostic.Position is { } position)
                        _TilingPositionUpdated?.Invoke(settings.Positioning.MapFromDevice(position));
                },
            };
        }

        /// <summary>
        /// Reads the logical stage position under a motion-commissioning lease; the lease and the
        /// executor are disposed whether the read succeeds or throws. This method is handed to the
        /// settings dialog as its readPosition callback.
        /// </summary>
        private async Task<CC3DXYPosition> ReadTilingPositionAsync(TiledMarkingSettings settings, CancellationToken ct)
        {
            var board = RequireTilingBoard();
            // If another operation holds the gate, this throws busy immediately rather than
            // waiting.
            if (!LaserOperationLaunchGate.TryAcquire("SOLROVIA XY position",
                    LaserOperationCapability.MotionCommissioning, out var lease))
                throw new InvalidOperationException(TilingText.T("Busy"));
            using (lease)
            using (var stage = new CC3DXYStageExecutor(CreateMarkingTransport))
                return await ReadTiledStartPositionAsync(stage, board, settings, lease, true, ct);
        }

        /// <summary>
        /// Joins the board's stable id, its device path and the connection epoch generation with
        /// '|'. Two identities taken around an operation differ if any of the three changed in
        /// between. Throws if the service is not the SOLROVIA type or the captured epoch is
        /// invalid.
        /// </summary>
        private static string TiledDatumDeviceIdentity(LaserBoardConnection board)
        {
            if (board?.Service is not SOLROVIALaserHardwareService service)
                throw new InvalidOperationException(TilingText.T("BoardError"));
            var captured = service.CaptureConnectionEpoch();
            if (!captured.Valid)
                throw new IOException("CC3D disconnected before reading the tiled start.");
            return board.StableId + "|" + board.DevicePath + "|" + captured.Generation.ToString();
        }

        private async Task<CC3DXYPosition> ReadTiledStartPositionAsync(CC3DXYStageExecutor stage,
            LaserBoardConnection board, TiledMarkingSettings settings, IDisposable lease, bool preview,
            CancellationToken ct)
        {
            // The identity is taken before and after the read. A mismatch means the connection
            // changed mid-read, so the method throws instead of returning a position that may
            // belong to another connection.
            var identity = TiledDatumDeviceIdentity(board);
            var position = settings.Positioning;
            var start = await stage.ReadPositionAsync(
                TilingStageRequest(board, settings, preview, 0, 0), lease, ct);
            var value = position.MapFromDevice(start);
            if (!string.Equals(identity, TiledDatumDeviceIdentity(board), StringComparison.OrdinalIgnoreCase))
                throw new IOException("CC3D connection changed while reading the tiled start.");
            // Only a read whose identity stayed unchanged is recorded, and it is recorded on the
            // caller's settings object.
            settings.LastReadDeviceId = identity;
            return value;
        }

        /// <summary>
        /// Runs the executor's fault recovery with a preview request targeting 0, 0, so the input
        /// check does not require laser readiness. Returns the position reported afterwards in
        /// logical coordinates.
        /// </summary>
        private async Task<CC3DXYPosition> RecoverTilingFaultAsync(TiledMarkingSettings settings,
            CancellationToken ct)
        {
            var board = RequireTilingBoard();
            if (!LaserOperationLaunchGate.TryAcquire("SOLROVIA XY fault recovery",
                    LaserOperationCapability.MotionCommissioning, out var lease))
                throw new InvalidOperationException(TilingText.T("Busy"));
            using (lease)
            using (var stage = new CC3DXYStageExecutor(CreateMarkingTransport))
            {
                var position = settings.Positioning;
                var pulses = await stage.RecoverFaultAsync(TilingStageRequest(board, settings, true, 0, 0), lease, ct);
                return position.MapFromDevice(pulses);
            }
        }

        /// <summary>
        /// Axis settings and both deltas are checked before any board lookup or lease, so a bad
        /// step fails without touching the gate. A NaN or infinite dx or dy is reported under the
        /// dx parameter name.
        /// </summary>
        private async Task<CC3DXYPosition> JogTilingPositionAsync(TiledMarkingSettings settings, double dx,
            double dy, CancellationToken ct)
        {
            settings.XAxis.Validate();
            settings.YAxis.Validate();
            if (!double.IsFinite(dx) || !double.IsFinite(dy))
                throw new ArgumentOutOfRangeException(nameof(dx), XYControlText.T("StepError"));
            var board = RequireTilingBoard();
            if (!LaserOperationLaunchGate.TryAcquire("SOLROVIA XY positioning",
                    LaserOperationCapability.MotionCommissioning, out var lease))
                throw new InvalidOperationException(TilingText.T("Busy"));
            using (lease)
            using (var stage = new CC3DXYStageExecutor(CreateMarkingTransport))
            {
                // A calibration jog needs a captured datum that belongs to the live connection.
                // This is checked once the lease is held and before the position read.
                if (settings.IsCalibrationMove && (settings.CapturedDatumPosition is not { } datum ||
                    !string.Equals(settings.CapturedDatumDeviceId,
                        TiledDatumDeviceIdentity(board),
                        StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidOperationException(AxisSettingsText.T("CalibrationConnectionChanged"));
                var position = settings.Positioning;
                var currentDeviceSpace = await stage.ReadPositionAsync(
                    TilingStageRequest(board, settings, true, 0, 0), lease, ct);
                var current = position.MapFromDevice(currentDeviceSpace);
                // A calibration jog also requires the stage to sit exactly on the datum: motor
                // status 0, identical pulse counts on both axes, and matching feedback. For
                // example, a datum at 1000 X pulses with a reading of 1001 blocks the jog as not
                // settled.
                if (settings.IsCalibrationMove && settings.CapturedDatumPosition is { } checkedDatum &&
                    (current.MotorStatus != 0u || current.XPulses != checkedDatum.XPulses ||
                     current.YPulses != checkedDatum.YPulses ||
                     !TiledMarkingDatum.FeedbackMatches(settings, checkedDatum, current)))
                    throw new InvalidOperationException(AxisSettingsText.T("CalibrationNotSettled"));
                // The target is relative to the freshly read position. Both axes move concurrently
                // only when both deltas are non-zero.
                var target = ResolveManualXyTarget(settings, current, dx, dy);
                return await MoveLogicalStageAsync(stage, board, settings, true, target.X, target.Y,
                    lease, ct, manual: true, allowConcurrent: ShouldMoveManualAxesConcurrently(dx, dy));
            }
        }

        /// <summary>
        /// Program coordinates are first converted to machine millimetres. Each axis's ToPulses is
        /// called with its result discarded, purely for whatever checks it makes, before any board
        /// lookup or lease.
        /// </summary>
        private async Task<CC3DXYPosition> MoveTilingToProgramAsync(TiledMarkingSettings settings,
            double x, double y, CancellationToken ct)
        {
            var target = settings.Positioning.ProgramToMachine(x, y);
            settings.XAxis.Validate();
            settings.YAxis.Validate();
            _ = settings.XAxis.ToPulses(target.X);
            _ = settings.YAxis.ToPulses(target.Y);
            var board = RequireTilingBoard();
            if (!LaserOperationLaunchGate.TryAcquire("SOLROVIA XY program positioning",
                    LaserOperationCapability.MotionCommissioning, out var lease))
                throw new InvalidOperationException(TilingText.T("Busy"));
            using (lease)
            using (var stage = new CC3DXYStageExecutor(CreateMarkingTransport))
            {
                var position = settings.Positioning;
                var currentDeviceSpace = await stage.ReadPositionAsync(
                    TilingStageRequest(board, settings, true, 0, 0), lease, ct);
                var current = position.MapFromDevice(currentDeviceSpace);
                // Limits are checked against the live reading, so the limit error's Data records
                // the actual current position next to the target.
                ValidateManualAxisTarget("X", settings.XAxis,
                    settings.XAxis.ToMillimeters(current.XPulses), target.X);
                ValidateManualAxisTarget("Y", settings.YAxis,
                    settings.YAxis.ToMillimeters(current.YPulses), target.Y);
                ValidateManualTravel(settings, settings.XAxis.ToMillimeters(current.XPulses),
                    settings.YAxis.ToMillimeters(current.YPulses), target.X, target.Y);
                return await MoveLogicalStageAsync(stage, board, settings, true, target.X, target.Y,
                    lease, ct, manual: true);
            }
        }

        /// <summary>
        /// Non-manual moves forbid axis motion when the table origin reference is
        /// SelectedTileCenter. Concurrent axes require both the caller's allowance and preview
        /// mode. Soft-limit recovery is offered only to manual moves. Device positions are mapped
        /// back to logical coordinates.
        /// </summary>
        async Task<CC3DXYPosition> MoveLogicalStageAsync(CC3DXYStageExecutor stage, LaserBoardConnection board,
            TiledMarkingSettings settings, bool preview, double x, double y, IDisposable lease,
            CancellationToken ct, bool manual = false, bool allowConcurrent = false)
        {
            try
            {
                var position = settings.Positioning;
                var rawTarget = await stage.MoveToAsync(
                    TilingStageRequest(board, settings, preview, x, y,
                        forbidAxisMotion: !manual && settings.Split.TableOriginReference ==
                            TileTableOriginReference.SelectedTileCenter,
                        concurrentAxes: allowConcurrent && preview, allowSoftLimitRecovery: manual),
                    lease, ct);
                return position.MapFromDevice(rawTarget);
            }
            catch (CC3DXYInPositionTimeoutException error) when (settings.Positioning.SwapAxes)
            {
                // With swapped axes the timeout's in-position flags follow the route's device
                // ordering, so they are exchanged before the exception reaches the caller.
                throw MapSwappedXyInPositionTimeout(error);
            }
        }

        /// <summary>
        /// Builds a new timeout with the X and Y in-position flags exchanged and the original as
        /// its inner exception. Every Data entry is copied, so context attached to the original is
        /// kept.
        /// </summary>
        internal static CC3DXYInPositionTimeoutException MapSwappedXyInPositionTimeout(
            CC3DXYInPositionTimeoutException error)
        {
            ArgumentNullException.ThrowIfNull(error);
            var mapped = new CC3DXYInPositionTimeoutException(error.YInPosition, error.XInPosition, error);
            foreach (System.Collections.DictionaryEntry pair in error.Data)
                mapped.Data[pair.Key] = pair.Value;
            return mapped;
        }

        /// <summary>
        /// Each target is the current millimetre position plus the delta, with the delta negated
        /// when that axis's jog is reversed. Example: current X 10.0 mm, dx 2.5 and JogReverseX set
        /// gives 7.5 mm. Both targets and the travel are checked before returning.
        /// </summary>
        internal static (double X, double Y) ResolveManualXyTarget(TiledMarkingSettings settings,
            CC3DXYPosition position, double dx, double dy)
        {
            var x = settings.XAxis.ToMillimeters(position.XPulses) + (settings.JogReverseX ? -dx : dx);
            var y = settings.YAxis.ToMillimeters(position.YPulses) + (settings.JogReverseY ? -dy : dy);
            ValidateManualAxisTarget("X", settings.XAxis,
                settings.XAxis.ToMillimeters(position.XPulses), x);
            ValidateManualAxisTarget("Y", settings.YAxis,
                settings.YAxis.ToMillimeters(position.YPulses), y);
            ValidateManualTravel(settings, settings.XAxis.ToMillimeters(position.XPulses),
                settings.YAxis.ToMillimeters(position.YPulses), x, y);
            return (x, y);
        }

        /// <summary>
        /// Examples: (1, -1) gives true; (1, 0) gives false, so only one axis moves; any NaN or
        /// infinity gives false.
        /// </summary>
        internal static bool ShouldMoveManualAxesConcurrently(double dx, double dy)
        {
            return double.IsFinite(dx) && double.IsFinite(dy) && dx != 0.0 && dy != 0.0;
        }

        /// <summary>
        /// An out-of-range error gets the axis name, current position, target and soft limits added
        /// to its Data and is rethrown with its original stack. Any other exception type passes
        /// through untouched.
        /// </summary>
        private static void ValidateManualAxisTarget(string name, CC3DXYAxisSettings axis,
            double current, double target)
        {
            try { CC3DXYStageExecutor.ValidateManualTarget(axis, current, target); }
            catch (ArgumentOutOfRangeException error)
            {
                error.Data["XY.Limit.Axis"] = name;
                error.Data["XY.Limit.Current"] = current;
                error.Data["XY.Limit.Target"] = target;
                error.Data["XY.Limit.Minimum"] = axis.MinimumMm;
                error.Data["XY.Limit.Maximum"] = axis.MaximumMm;
                throw;
            }
        }

        /// <summary>
        /// Checks only that all four endpoints are finite. Whichever one fails, the exception names
        /// toX.
        /// </summary>
        internal static void ValidateManualTravel(TiledMarkingSettings settings,
            double fromX, double fromY, double toX, double toY)
        {
            if (!double.IsFinite(fromX) || !double.IsFinite(fromY) ||
                !double.IsFinite(toX) || !double.IsFinite(toY))
                throw new ArgumentOutOfRangeException(nameof(toX),
                    "XY move endpoints are not finite millimetre values.");
        }

        /// <summary>
        /// Rejects a null or empty plan before anything else. Real marking needs output permission,
        /// and a missing permission surfaces as cancellation. Batch copies are read from the
        /// processing bar only outside preview and are null in preview.
        /// </summary>
        private async Task RunTiledMarkingAsync(TiledMarkingPlan plan, TiledMarkingSettings settings,
            bool preview, Action<int, int> progress, CancellationToken ct)
        {
            if (plan == null || plan.SourcePointCount == 0)
                throw new InvalidOperationException(TilingText.T("Empty"));
            ValidateTilingRunTravel(plan, settings);
            if (!preview && !UserSession.EnsurePermission(UserPermission.Output, this)) throw new OperationCanceledException(ct);
            var controls = preview ? null : GlobalProcessingBar;
            var copies = controls == null ? (int?)null : controls.ReadTiledBatchCopies();
            var board = RequireTilingBoard();
            var capability = preview ? LaserOperationCapability.MotionCommissioning : LaserOperationCapability.MarkingOutput;
            // The whole run shares one lease, and failing to take it throws busy. Settings are
            // cloned once into frozen, and the compile context, laser type and variable source are
            // captured once at launch, so every round uses the same values.
            if (!await LaserOperationLaunchGate.TryRunWithLeaseAsync("SOLROVIA tiled marking", capability, async lease =>
            {
                var frozen = CloneTiledOutputSettings(settings);
                var context = _CreateNormalThreeDCompilationContext(_CurrentThreeDFieldSize);
                var laserType = LaserDeviceState.CurrentType;
                var variableSource = CaptureTiledVariableBatchSource(preview);
                // Read once with Volatile, so every round of this run receives the same stop
                // generation taken at launch.
                var stopGeneration = Volatile.Read(in _tiledOutputStopGeneration);
                await ExecuteTiledProductionRunAsync((output, completed) => RunTiledPreparedBatchAsync(plan,
                    frozen, copies, async (roundPlan, roundSettings, marked, token) =>
                {
                    await ExecuteTiledRoundAsync(board, roundPlan, roundSettings, context, laserType, lease,
                        preview, progress, token, stopGeneration: stopGeneration, completedOutput: sources =>
                        {
                            // Completed output is reported both to the production run and to the
                            // batch's marked callback.
                            output(sources);
                            marked(sources);
                        });
                    // After each round the board is looked up again by device path; if no
                    // reconnected board is found, the previous one is kept.
                    board = FindReconnectedTilingBoard(board.DevicePath) ?? board;
                }, completed, ct, variableSource, (roundPlan, token) =>
                        CompileTiledAutoTextHistoryAsync(roundPlan, context, laserType, token)), preview);
            }))
                throw new InvalidOperationException(TilingText.T("Busy"));
        }

        /// <summary>
        /// Runs one round per copy through TiledBatchRun. Each round clones the frozen settings,
        /// and all but the last copy get WorkEndPreset set to -1. A variable source is prepared per
        /// round and disposed when the round ends; without one, preparedOutput is reused. Output
        /// history is compiled up front only when the plan has no layer input conditions.
        /// </summary>
        internal static Task RunTiledPreparedBatchAsync(TiledMarkingPlan plan, TiledMarkingSettings frozen,
            int? copies,
            Func<TiledMarkingPlan, TiledMarkingSettings, Action<MarkOutputAttribution>,
                CancellationToken, Task> runRound,
            Action<int> completed, CancellationToken ct, TiledVariableBatchSource? variableSource = null,
            Func<TiledMarkingPlan, CancellationToken, Task<MarkOutputAttribution>>? compileOutput = null,
            TiledVariableBatchSource.Prepared? preparedOutput = null)
        {
            // Shared between the round body and the skip predicate given to ExecuteAsync. It is
            // overwritten each round, so the predicate reflects the most recent round.
            var skipped = false;
            return TiledBatchRun.ExecuteAsync(copies, async (last, marked, token) =>
            {
                var roundSettings = CloneTiledOutputSettings(frozen);
                if (!last) roundSettings.Positioning.WorkEndPreset = -1;
                using var ownedVariable = variableSource?.Prepare(plan, roundSettings, token);
                var variable = ownedVariable ?? preparedOutput;
                var roundPlan = variable?.Plan ?? plan;
                using var outputScope = new TiledPreparedOutputScope(variable,
                    roundPlan.HasLayerInputConditions);
                if (variable != null && !roundPlan.HasLayerInputConditions)
                    await variable.PrepareOutputHistoryAsync(compileOutput, token);
                token.ThrowIfCancellationRequested();
                var output = false;
                await runRound(roundPlan, roundSettings,
                    sources => { output = true; marked(); }, token);
                skipped = outputScope.Skipped;
                if (skipped && output)
                    throw new InvalidOperationException("A marked tiled copy cannot also be skipped.");
            }, completed, ct, () => skipped);
        }

        /// <summary>
        /// Rejects non-finite values, and rejects values outside the soft limits only when they are
        /// enabled. Example: with limits 0 to 300 mm, 305 throws when limits are on and goes on to
        /// ToPulses when they are off.
        /// </summary>
        internal static void ValidateTilingTarget(CC3DXYAxisSettings axis, double value)
        {
            if (!double.IsFinite(value))
                throw new ArgumentOutOfRangeException(nameof(value), "XY target is not a finite millimetre value.");
            if (axis.SoftLimitsEnabled &&
                (value < axis.MinimumMm || value > axis.MaximumMm))
                throw new ArgumentOutOfRangeException(nameof(value), "XY target exceeds the soft limits you switched on.");
            _ = axis.ToPulses(value);
        }
    }
}
