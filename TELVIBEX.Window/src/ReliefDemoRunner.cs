/*
 * Runs a scripted relief engraving demo described by a spec file. Queue posts the run to the UI
 * dispatcher, waits for startup imports, and reports any failure. RunAsync loads the spec, then
 * imports and optionally rescales the STL mesh through the shared relief panel view model. It then
 * selects the body, applies the deep-engraving preset and overrides, and performs the load,
 * preview or mark action. Marking first polls for a ready board and waits an optional delay. Once
 * the spec has loaded, the finally block can delete the spec file on every exit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using TELVIBEX.Core;
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Core.Relief;
using TELVIBEX.Interaction;
using TELVIBEX.Interaction.Panels.Relief;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Occt;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window;

/// <summary>
/// One-click demonstration runner.
///
/// STL reading runs on a thread-pool thread; selection and panel-state changes run
/// on the UI thread.  An exception is isolated to the demonstrator instead of
/// escaping into app startup.
/// </summary>
internal static class ReliefDemoRunner
{
    internal static void Queue(string specPath, bool createIndependentDocument = false)
    {
        // Without a running Application the request is dropped silently.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null)
            return;

        // Queued at low priority; the run waits until startup imports are ready.
        dispatcher.BeginInvoke(new Action(async () =>
        {
            try
            {
                await App.StartupImportReady;
                await RunAsync(specPath, createIndependentDocument);
            }
            catch (Exception ex)
            {
                HardwareRuntimeLog.Write(
                    "Demo.Relief.Failed",
                    "Unhandled relief demo startup failure.",
                    null,
                    ex);
                Messages.Error(
                    Tr.T("ReliefDemo_StartFailedTitle"),
                    ex.Message);
            }
        }), System.Windows.Threading.DispatcherPriority.ContextIdle);
    }

    internal static async Task RunAsync(string specPath, bool createIndependentDocument)
    {
        // An invalid spec returns before the try/finally, so its file is never deleted.
        if (!ReliefDemoSpec.TryLoad(specPath, out var spec, out var error))
        {
            HardwareRuntimeLog.Write("Demo.Relief.Rejected", error ?? "Invalid demo specification.",
                new Dictionary<string, object?> { ["specPath"] = specPath ?? string.Empty });
            Messages.Error(Tr.T("ReliefDemo_InvalidSpecTitle"), error);
            return;
        }

        HardwareRuntimeLog.Write("Demo.Relief.Request", "One-click relief demo was requested.",
            new Dictionary<string, object?>
            {
                ["specPath"] = spec.SourcePath,
                ["stlPath"] = spec.ResolvedStlPath,
                ["action"] = spec.NormalizedAction,
                ["targetSizeMm"] = spec.TargetSizeMm,
                ["scaleBy"] = spec.ScaleReference,
                ["deepExecutionMode"] = spec.NormalizedDeepExecutionMode,
                ["qualityPreset"] = spec.NormalizedQualityPreset,
                ["centerOnField"] = spec.CenterOnField,
                ["laserOutputEnabled"] = spec.LaserOutputEnabled
            });

        try
        {
            // Either the caller's flag or the spec's flag forces a new document. The cast requires
            // CreateNewDocument to be a RelayCommand.
            if (createIndependentDocument || spec.CreateNewDocument)
                ((RelayCommand)AppCommands.CreateNewDocument).Execute();
            if (spec.ShowMachiningPanel)
                ThreeDControlPopup.Show();

            ViewportCommands.Ensure3DViewForExtensionAxis();

            // Only STL parsing leaves the UI thread. When the run comes from Queue, the await
            // resumes on the dispatcher, so the view-model changes below stay on the UI thread.
            var triangles = await Task.Run(() => StlReader.Read(spec.ResolvedStlPath));

            var model = ReliefMarkPanelViewModel.Shared;
            // On failure, import.Error is expected to be set, and it is used for both the log and
            // the message.
            var import = ReliefModelImportService.AttachMesh(
                triangles,
                spec.ResolvedStlPath,
                grayscale: false,
                centerOnField: spec.CenterOnField,
                viewModel: model);
            if (!import.Success)
            {
                HardwareRuntimeLog.Write("Demo.Relief.ImportFailed", import.Error!,
                    new Dictionary<string, object?> { ["stlPath"] = spec.ResolvedStlPath });
                Messages.Error(Tr.T("ReliefDemo_ImportFailedTitle"), import.Error!);
                return;
            }

            // The 1e-6 threshold treats a zero or negative target as "keep the imported size". For
            // example, 0 skips resizing, while 50 resizes to 50 mm along ScaleReference. A false
            // result is reported as a missing reference dimension.
            if (spec.TargetSizeMm > 1e-6 &&
                !await model.ResizeModelAsync(spec.TargetSizeMm, spec.ScaleReference))
            {
                Messages.Error(Tr.T("ReliefDemo_ScaleFailedTitle"),
                    Tr.T("ReliefDemo_NoReferenceDimension"));
                return;
            }

            // Selection failures are swallowed so that a loaded model is never reported as a
            // failure.
            try { InteractiveContext.Current?.WorkspaceController?.Selection?.SelectEntity(import.Body, SelectionManager.SelectionMode.Replace); }
            catch { /* Selection must not hide a successful import. */ }

            // The mode flags are set before the preset. The explicit pitch, duration, layer-height
            // and refraction overrides come after the preset, so they replace its values.
            model.PanelModeIndex = 1;
            model.ProcessModeIndex = 1;
            model.Relief = false;       // Deep engraving: the artwork extends below the plane.
            model.BottomUp = true;

            // Apply the requested deep preset first.
            if (model.ApplyPresetCommand == null || !model.ApplyPresetCommand.CanExecute(spec.PresetCommandParameter))
            {
                Messages.Error(Tr.T("ReliefDemo_PresetFailedTitle"),
                    Tr.T("ReliefDemo_PresetCannotApply"));
                return;
            }
            model.ApplyPresetCommand.Execute(spec.PresetCommandParameter);
            // This confirms the preset produced the scan mode the spec expects. A mismatch stops
            // the run before any marking.
            if (model.DotScanContinuous != spec.UsesContinuousScan)
            {
                Messages.Error(Tr.T("ReliefDemo_PresetFailedTitle"),
                    Tr.T("ReliefDemo_ModeSwitchFailed"));
                return;
            }
            if (spec.DotPitchMm.HasValue) model.DotPitchMm = spec.DotPitchMm.Value;
            if (spec.DotDurationMs.HasValue) model.DotDurationMs = spec.DotDurationMs.Value;
            if (spec.LayerHeightMm.HasValue) model.LayerHeightMm = spec.LayerHeightMm.Value;
            if (spec.RefractionIndex.HasValue) model.RefractionIndex = spec.RefractionIndex.Value;

            var settings = import.Body.FindComponent<ReliefSettingsComponent>(false);
            // Skipped when the imported body carries no ReliefSettingsComponent.
            if (settings != null) model.SeedComponent(settings);
            try
            {
                // Selection is repeated and the view zoomed to fit once configuration is complete.
                InteractiveContext.Current?.WorkspaceController?.Selection?.SelectEntity(import.Body, SelectionManager.SelectionMode.Replace);
                InteractiveContext.Current?.ViewportController?.ZoomFitAll();
            }
            catch { /* Selection must not hide a successful import. */ }
            MainWindow.Current?.ActivateAfterStartup();

            HardwareRuntimeLog.Write("Demo.Relief.Prepared",
                "STL was loaded, centered, scaled, and configured for deep engraving.",
                new Dictionary<string, object?>
                {
                    ["triangleCount"] = import.TriangleCount,
                    ["modelSize"] = model.ModelSizeText,
                    ["deepExecutionMode"] = spec.NormalizedDeepExecutionMode,
                    ["qualityPreset"] = spec.NormalizedQualityPreset,
                    ["continuousScan"] = model.DotScanContinuous,
                    ["dotPitchMm"] = model.DotPitchMm,
                    ["layerHeightMm"] = model.LayerHeightMm,
                    ["action"] = spec.NormalizedAction
                });

            // An action not listed here does nothing beyond the preparation already done, just
            // like "load".
            switch (spec.NormalizedAction)
            {
                case "load":
                    break;
                case "preview":
                    // If the preview command cannot execute, the preview is skipped without a
                    // message.
                    if (model.PreviewCommand.CanExecute(null)) model.PreviewCommand.Execute(null);
                    break;
                case "mark":
                    HardwareRuntimeLog.Write("Demo.Relief.MarkAuthorized",
                        "Armed demo will wait for a live board, then request real laser marking after the configured delay.",
                        new Dictionary<string, object?>
                        {
                            ["boardReadyTimeoutSeconds"] = spec.BoardReadyTimeoutSeconds,
                            ["delaySeconds"] = spec.StartDelaySeconds,
                            ["stlPath"] = spec.ResolvedStlPath
                        });

                    // A timeout breaks out of the switch rather than returning, and the finally
                    // block runs either way.
                    if (!await WaitForBoardReadyAsync(spec.BoardReadyTimeoutSeconds))
                    {
                        HardwareRuntimeLog.Write("Demo.Relief.MarkBoardTimeout",
                            "Live marking was not requested because the board did not become ready.",
                            new Dictionary<string, object?>
                            {
                                ["timeoutSeconds"] = spec.BoardReadyTimeoutSeconds,
                                ["stlPath"] = spec.ResolvedStlPath
                            });
                        Messages.Error(
                            Tr.T("ReliefDemo_MarkNotStartedTitle"),
                            Tr.F("ReliefDemo_BoardTimeout", spec.BoardReadyTimeoutSeconds));
                        break;
                    }

                    // The delay counts from when the board is ready. For example, 5 waits five
                    // seconds before marking. If MarkCommand cannot execute after the delay,
                    // nothing is marked and no message appears.
                    if (spec.StartDelaySeconds > 0)
                        await Task.Delay(TimeSpan.FromSeconds(spec.StartDelaySeconds));
                    if (model.MarkCommand.CanExecute(null))
                        await model.ExecuteMarkAsync(null, "深雕演示标刻");
                    break;
            }
        }
        finally
        {
            // This runs on every exit after the spec loaded, including import, scale and preset
            // failures and exceptions. A failed delete is ignored.
            if (spec.DeleteSpecAfterLoad)
            {
                try { File.Delete(spec.SourcePath); }
                catch { /* Cleanup must not interrupt a successful demo. */ }
            }
        }
    }

    private static async Task<bool> WaitForBoardReadyAsync(int timeoutSeconds)
    {
        // Checked first, so an already-ready board succeeds even when the timeout is zero or
        // negative.
        if (LaserHardwareServiceFactory.IsBoardReadyForMarking)
            return true;
        if (timeoutSeconds <= 0)
            return false;

        // Readiness is polled every 250 ms until the UTC deadline, so a 10-second timeout gives
        // about 40 checks. Because each check follows its delay, the last check can land just past
        // the deadline and still succeed.
        var deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
        while (DateTime.UtcNow < deadline)
        {
            await Task.Delay(250);
            if (LaserHardwareServiceFactory.IsBoardReadyForMarking)
                return true;
        }

        return false;
    }
}
