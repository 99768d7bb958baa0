/*
 * This part of the main window runs tiled production batches while keeping the saved lifetime part
 * count up to date, and handles the surface-guide model import. It also drives CC3D board I/O:
 * waiting on inputs, writing per-track and per-layer outputs, and opening rotary sessions. The
 * input wait and the output writes take the connection epoch when they are called. Their
 * connection check then holds only while that same connection is still authenticated or, without
 * the SOLROVIA service, while the board is live and alive. Each I/O request also carries an input
 * check that returns true only when bit 0x8000 is clear. Rotary sessions are authorized against
 * the lease first and then built on the dispatcher thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction;
using TELVIBEX.Interaction.Dialogs.Tpm;
using TELVIBEX.Interaction.Panels.ExtensionAxis;
using TELVIBEX.Interaction.Panels.Relief;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Laser.Protocol.CC3D;
using TELVIBEX.Laser.Protocol.SOLROVIA;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;
namespace TELVIBEX.Window;

public partial class MainWindow : System.Windows.Window, IRotaryCc3dOutput, ITpmMarkingOutput, IReliefDynamicFocusOutput
{
    /// <summary>
    /// Runs a tiled batch through TiledProductionLogRun, passing the units that execute reports on
    /// to the log run's callback. Each completed count is added to the persisted lifetime part
    /// count. A preview gets no processing bar, so it has no timing and a baseline of zero.
    /// </summary>
    private async Task ExecuteTiledProductionRunAsync(
        Func<Action<MarkOutputAttribution>, Action<int>?, Task> execute,
        bool preview)
    {
        var processingBar = preview ? null : GlobalProcessingBar;
        var context = CoreContext.Current;
        long beforeProduction = processingBar?.TiledPartCount ?? 0;
        // A real run without a processing bar takes its baseline from saved settings instead. If
        // loading fails, the error is traced and the baseline stays 0.
        if (processingBar is null && !preview)
        {
            try { beforeProduction = AppContext.Current?.LoadLocalSettings<ProcessingBarSettings>(nameof(ProcessingBarSettings))?.LifetimePartCount ?? 0; }
            catch (Exception exception) { Trace.TraceError($"Tiled production count snapshot: {exception}"); }
        }
        // Timing starts before the try so that the finally always has a started batch to end, even
        // when execute throws.
        processingBar?.BeginTiledBatchTiming();
        try
        {
            int countedCopies = 0;
            int passesPerCopy = 1;
            await TiledProductionLogRun.ExecuteAsync(
                preview,
                context,
                beforeProduction,
                () => processingBar?.TiledActiveElapsed,
                (outputAttribution, productionUnits) => execute(outputAttribution,
                    units =>
                    {
                        countedCopies += units;
                        productionUnits?.Invoke(units);
                    }),
                productionUnits =>
                {
                    var settings = AppContext.Current?.LoadLocalSettings<ProcessingBarSettings>(nameof(ProcessingBarSettings)) ?? new ProcessingBarSettings();
                    // passesPerCopy stays 1 here, so 3 reported units add 3 and 0 units still add
                    // 1. Settings are loaded, incremented and saved again on each call.
                    int units = Math.Max(1, productionUnits * passesPerCopy);
                    settings.LifetimePartCount += units;
                    AppContext.Current?.SaveLocalSettings(nameof(ProcessingBarSettings), settings);
                });
        }
        finally { processingBar?.EndTiledBatchTiming(); }
    }

    /// <summary>
    /// The method is async void, so callers cannot await it. It stops with a notice while a drawing
    /// tool is active or while the import command cannot execute.
    /// </summary>
    private async void ImportSurfaceGuideModel()
    {
        if (!CanUseSurfaceGuide()) return;
        if (InteractiveContext.Current?.WorkspaceController?.CurrentTool is not null)
        {
            SetSurfaceGuideNotice(Tr.T("SurfaceGuide_FinishDrawingHint"));
            return;
        }
        if (!((RelayCommand)ExchangeCommands.ImportFileToModel).CanExecute())
        {
            SetSurfaceGuideNotice(Tr.T("ThreeDWorkflow_ProjectUnavailable"));
            return;
        }
        _surfaceGuideImportBusy = true;
        // The document is captured before the prompt so that completion receives the document that
        // was open when the import began.
        Model? document = InteractiveContext.Current?.Document;
        SetSurfaceGuideNotice(null);
        RefreshSurfaceGuide();
        try
        {
            if (await ThreeDMachiningControl.PromptImportSurfaceModel(this))
                CompleteSurfaceGuideModelImport(document);
        }
        finally
        {
            // Clearing the busy flag and scheduling a refresh in finally stops a failed or
            // cancelled prompt from leaving the guide locked.
            _surfaceGuideImportBusy = false;
            _ScheduleThreeDWorkflowRefresh();
        }
    }

    /// <summary>
    /// Waits until the track's masked inputs match the expected value within the track's timeout.
    /// The epoch is taken once, before the request, so every later check compares against the
    /// connection that existed at the call.
    /// </summary>
    private static async Task WaitForCc3dInputsAsync(
        LaserBoardConnection board,
        INormalThreeDCc3dExecutor executor,
        LaserTrack track,
        IDisposable lease,
        CancellationToken ct)
    {
        var service = board.Service as SOLROVIALaserHardwareService;
        var epoch = service?.CaptureConnectionEpoch();
        var observed = await executor.WaitForInputsAsync(new CC3DInputWaitRequest
        {
            DevicePath = board.DevicePath,
            Mask = track.InputMask,
            Expected = track.InputExpected,
            TimeoutMilliseconds = track.InputTimeoutMs,
            ConnectionCurrent = () =>
            {
                // Without the SOLROVIA service there is no epoch, so only the live and alive flags
                // decide.
                if (service is null)
                    return board.Service.IsConnectedLive && board.Service.IsDeviceAlive;
                // A reconnect changes the epoch, so this returns false even if the new connection
                // is authenticated.
                return service.CaptureConnectionEpoch() == epoch && service.IsAuthenticated;
            },
            InputSafetyCheck = bits => (bits & 0x8000) == 0,
        }, lease, ct).ConfigureAwait(false);
        // A null result from the executor is not logged.
        if (observed.HasValue)
        {
            HardwareRuntimeLog.Write("UI.CC3D.InputWaitCompleted", null, new Dictionary<string, object>
            {
                ["mask"] = track.InputMask,
                ["expected"] = track.InputExpected,
                ["observed"] = observed.Value,
            }, null);
        }
    }

    /// <summary>
    /// Current while the board's connection is the one open at this call: its epoch unchanged and
    /// still authenticated. Without the SOLROVIA service, the live and alive flags decide.
    /// </summary>
    private static Func<bool> LayerConnectionCurrent(LaserBoardConnection board)
    {
        var service = board.Service as SOLROVIALaserHardwareService;
        var epoch = service?.CaptureConnectionEpoch();
        return () => service is null
            ? board.Service.IsConnectedLive && board.Service.IsDeviceAlive
            : service.CaptureConnectionEpoch() == epoch && service.IsAuthenticated;
    }

    /// <summary>
    /// Writes a layer's outputs only when its settings have an output and its trigger matches. A
    /// null source or null settings returns without writing. Connection and input checks given by
    /// the caller replace the defaults.
    /// </summary>
    private static async Task WriteLayerOutputAsync(
        LayerIoSource? source,
        LayerOutputTrigger trigger,
        INormalThreeDCc3dExecutor executor,
        LaserBoardConnection board,
        Func<bool>? connectionCurrent,
        Func<ushort, bool>? inputSafetyCheck,
        IDisposable lease,
        CancellationToken ct,
        Action<ProductionLogRecord>? record)
    {
        var settings = source?.Settings;
        if (settings?.HasOutput != true || settings.OutputTrigger != trigger) return;
        try
        {
            var request = LayerOutputRequest(settings) with
            {
                DevicePath = board.DevicePath,
                ConnectionCurrent = connectionCurrent ?? LayerConnectionCurrent(board),
                InputSafetyCheck = inputSafetyCheck ?? (bits => (bits & 0x8000) == 0),
            };
            var receipt = await executor.WriteOutputsAsync(request, lease, ct).ConfigureAwait(false);
            // A missing receipt is treated as a failure, so it goes through the same catch path as
            // an executor error.
            if (receipt is null)
                throw new IOException("CC3D layer output did not return a command receipt.");
            RecordLayerEvent(record, LayerOutputRecord(source, receipt.ChangedMask, receipt.RequestedValue, receipt.PulseReturned, null));
        }
        catch (Exception exception)
        {
            // If the error reports a nonzero confirmed mask, some bits were written, so that
            // partial write is recorded with the requested value and the error message. A mask of
            // 0, or no mask at all, records nothing.
            if (exception.Data["CC3D.IoWrite.ConfirmedMask"] is ushort confirmedMask && confirmedMask != 0)
            {
                RecordLayerEvent(record, LayerOutputRecord(
                    source,
                    confirmedMask,
                    settings.OutputValue,
                    exception.Data["CC3D.IoWrite.PulseReturned"] is bool pulseReturned && pulseReturned,
                    exception.Message));
            }
            // The exception is rethrown with its original stack whether or not a partial record
            // was written.
            throw;
        }
    }

    /// <summary>
    /// Writes a track's outputs. Unlike the layer path, a null receipt is not an error here and is
    /// simply not logged.
    /// </summary>
    private static async Task WriteCc3dOutputsAsync(
        LaserBoardConnection board,
        INormalThreeDCc3dExecutor executor,
        LaserTrack track,
        IDisposable lease,
        CancellationToken ct)
    {
        var service = board.Service as SOLROVIALaserHardwareService;
        var epoch = service?.CaptureConnectionEpoch();
        var receipt = await executor.WriteOutputsAsync(OutputRequest(track) with
        {
            DevicePath = board.DevicePath,
            ConnectionCurrent = () =>
            {
                if (service is null)
                    return board.Service.IsConnectedLive && board.Service.IsDeviceAlive;
                return service.CaptureConnectionEpoch() == epoch && service.IsAuthenticated;
            },
            InputSafetyCheck = bits => (bits & 0x8000) == 0,
        }, lease, ct).ConfigureAwait(false);
        if (receipt is not null)
        {
            HardwareRuntimeLog.Write("UI.CC3D.OutputCommandCompleted", null, new Dictionary<string, object>
            {
                ["mask"] = receipt.ChangedMask,
                ["requested"] = receipt.RequestedValue,
                ["finalCommanded"] = receipt.FinalCommandedValue,
                ["pulseReturned"] = receipt.PulseReturned,
                ["physicalReadback"] = false,
            }, null);
        }
    }

    /// <summary>
    /// Checks cancellation, then authorizes the lease for marking or motion and throws if
    /// authorization fails. Only motion sessions resolve a jog board, and they do so before
    /// switching threads. Marking sessions pass a null board.
    /// </summary>
    public async Task<IRotaryCc3dSession> OpenRotaryCc3dSessionAsync(IDisposable lease, bool marking, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var capability = marking ? LaserOperationCapability.Marking : LaserOperationCapability.Motion;
        if (!LaserOperationLaunchGate.TryAuthorizeCurrentLease(lease, capability, out _))
            throw new UnauthorizedAccessException(AxisSettingsText.T("RotaryCc3dLeaseMissing"));
        LaserBoardConnection? motionBoard = null;
        if (!marking)
        {
            var manager = LaserHardwareServiceFactory.BoardManager;
            motionBoard = await ResolveRotaryJogBoardAsync(() => manager.ActiveBoard, ct).ConfigureAwait(false);
        }
        // When called off the UI thread, the session is built on the dispatcher, and awaiting the
        // call returns it.
        if (!Dispatcher.CheckAccess())
            return await Dispatcher.InvokeAsync(() => OpenRotaryCc3dSession(lease, marking, ct, motionBoard));
        return OpenRotaryCc3dSession(lease, marking, ct, motionBoard);
    }
}
