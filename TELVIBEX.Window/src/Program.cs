/*
 * Starts the WPF desktop application and decides how this process is used. It first checks the
 * native file core, and any exception is treated as a missing module. Next, a step-import worker
 * request runs in this process and exits without any UI. Otherwise a single-instance coordinator
 * either forwards the arguments to an already running primary process or makes this process the
 * primary. Only then does startup initialization run and the App start. The coordinator is
 * disposed when Run returns.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using TELVIBEX.Common;
using TELVIBEX.Exchange;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window
{
    public class Program
    {
        [DllImport("kernel32.dll", SetLastError = false)]
        private static extern uint SetErrorMode(uint mode);

        [STAThread]
        private static void Main()
        {
            FileCoreResult coreStatus;
            try
            {
                // A thrown exception gets the same handling as a failed result, so startup stops
                // instead of crashing.
                coreStatus = FileCoreNative.VerifyEnvironment();
            }
            catch
            {
                coreStatus = FileCoreResult.MissingModule;
            }
            if (coreStatus != FileCoreResult.Ok)
            {
                // This scans the raw command line, including the executable path, while worker
                // detection below uses the arguments without it. A worker cannot show a dialog, so
                // it reports exit code 14, which matches the E14 code in the message.
                if (Environment.GetCommandLineArgs().Contains("--step-import-worker"))
                {
                    Environment.ExitCode = 14;
                    return;
                }
                MessageBox.Show("程序完整性校验失败，无法启动（E14）。请重新安装正式版本。",
                    "SOLROVIA", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            var args = Environment.GetCommandLineArgs().Skip(1).ToArray();
            // Workers are routed out before single-instance handling, so a worker never competes
            // with the primary instance or forwards to it.
            if (StepImportProcess.IsWorkerRequest(args))
            {
                // Suppress system error dialogs in the worker process.
                SetErrorMode(0x8003u);
                Environment.ExitCode = StepImportProcess.RunWorker(args);
                return;
            }

            // Set only in the main process, because the worker branch has already returned.
            StepImportProcess.ExecutablePath = Environment.ProcessPath;

            SingleInstanceCoordinator? instanceCoordinator = null;
            if (!SingleInstanceCoordinator.ShouldBypass(args))
            {
                instanceCoordinator = SingleInstanceCoordinator.CreateDefault();
                if (!instanceCoordinator.IsPrimaryInstance)
                {
                    // Main blocks here until forwarding completes, since no application loop is
                    // running yet.
                    bool forwarded = instanceCoordinator
                        .ForwardToPrimaryAsync(args)
                        .GetAwaiter()
                        .GetResult();
                    // This coordinator is disposed whether or not forwarding succeeded. A second
                    // one is created only on failure.
                    instanceCoordinator.Dispose();

                    if (forwarded)
                        return;

                    // The primary may have exited before the request could be forwarded.
                    // Reclaim the workspace instead of dropping the user's action.
                    instanceCoordinator = SingleInstanceCoordinator.CreateDefault();
                    if (!instanceCoordinator.IsPrimaryInstance)
                    {
                        instanceCoordinator.Dispose();
                        MessageBox.Show(Tr.T("App_SingleInstanceWorkspaceFailed"), "SOLROVIA",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                }
            }

            // This point is reached only when this process is the primary instance or coordination
            // was bypassed.
            StartupProfiler.Initialize();
            AvalonDockCompatibility.Initialize();
            DpiInvariantWindowManager.Initialize();

            // Compatibility switches for automation and pointer-based stylus input.
            System.AppContext.SetSwitch("Switch.System.Windows.Controls.ItemsControlDoesNotSupportAutomation", true);
            System.AppContext.SetSwitch("Switch.System.Windows.Input.Stylus.EnablePointerSupport", true);
            StartupProfiler.Mark("Program.BootstrapReady");

            var app = new App();
            // Listening starts only after the App exists, because later instances' requests are
            // handed to this app's queue.
            instanceCoordinator?.StartListening(app.EnqueueSecondInstanceRequest);
            StartupProfiler.Mark("Program.AppConstructed");
            try
            {
                app.Run();
            }
            finally
            {
                // The finally block disposes the coordinator even if Run throws.
                instanceCoordinator?.Dispose();
            }
        }
    }
}
