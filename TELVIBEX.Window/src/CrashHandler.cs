using System;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using TELVIBEX.Core;
using TELVIBEX.Interaction;

namespace TELVIBEX.Window
{
    /// <summary>
    /// What nothing else catches ends the program here: the open document is kept as a crash
    /// recovery snapshot (CrashRecoveryStore; the next start offers it back), the failure is shown
    /// and the application shuts down. While it shuts down, IsCrashShutdown tells the main window's
    /// closing path to stop every runtime and let nothing keep the process open.
    /// </summary>
    internal static class CrashHandler
    {
        private static int _installed;
        private static int _crashed;

        public static bool IsCrashShutdown => Volatile.Read(ref _crashed) != 0;

        public static void Install(Application application)
        {
            if (Interlocked.Exchange(ref _installed, 1) != 0)
                return;
            application.DispatcherUnhandledException += _OnDispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += (_, e) => _Crash(e.ExceptionObject as Exception);
        }

        private static void _OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            // Handled: the shutdown below runs the windows' closing path instead of tearing the
            // process down in the middle of the dispatcher.
            e.Handled = true;
            if (!_Crash(e.Exception))
                return;
            Messages.Exception("The program stopped after an unexpected error. The open document was kept for recovery at the next start.", e.Exception);
            Application.Current?.Shutdown(1);
        }

        /// <summary>Only the first failure is handled; returns false for those that follow it.</summary>
        private static bool _Crash(Exception exception)
        {
            if (Interlocked.Exchange(ref _crashed, 1) != 0)
                return false;
            Trace.TraceError($"Unhandled exception: {exception}");
            try
            {
                var document = InteractiveContext.Current?.Document;
                if (document != null && !CrashRecoveryStore.SaveSnapshot(document, out var error))
                    Trace.TraceError($"Crash recovery snapshot: {error}");
            }
            catch (Exception snapshotFailure)
            {
                Trace.TraceError($"Crash recovery snapshot: {snapshotFailure}");
            }
            return true;
        }
    }
}
