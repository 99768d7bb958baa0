/*
 * Runs the startup splash window on its own background STA thread with its own dispatcher, so it
 * keeps rendering while the main thread starts up. Show starts that thread once and waits up to
 * two seconds for its dispatcher to exist. Close posts a close request onto that dispatcher. The
 * thread, window and dispatcher are shared under _sync and are cleared when the splash loop ends,
 * so Show can start a splash again afterwards.
 */
using System;
using System.Threading;
using System.Windows.Threading;

namespace TELVIBEX.Window
{
    internal static class SplashScreen
    {
        private static readonly object _sync = new();
        private static Thread? _thread;
        private static SplashWindow? _window;
        private static Dispatcher? _dispatcher;

        internal static void Show()
        {
            if(!Branding.Current.ShowStartup)
            {
                // When the splash is disabled, anyone waiting on the splash is still told it has
                // closed.
                StartupProfiler.SignalSplashClosed();
                return;
            }

            StartupProfiler.Mark("Splash.ThreadStart.Begin");

            ManualResetEventSlim dispatcherReady;
            lock (_sync)
            {
                // A splash thread already exists, so a repeated call does nothing.
                if (_thread != null) return;
                dispatcherReady = new(false);
                _thread = new Thread(()=> _ThreadMain(dispatcherReady)) { IsBackground = true, Name = "SplashScreen" };
                // WPF windows require an STA thread; IsBackground keeps this thread from holding
                // the process open.
                _thread.SetApartmentState(ApartmentState.STA);
                _thread.Start();
            }

            // The wait returns after the dispatcher is published, not when the window is shown, or
            // after two seconds regardless.
            dispatcherReady.Wait(TimeSpan.FromSeconds(2));
            StartupProfiler.Mark("Splash.DispatcherReady.WaitEnd");
        }

        private static void _ThreadMain(ManualResetEventSlim dispatcherReady)
        {
            StartupProfiler.Mark("Splash.Thread.Enter");

            Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
            lock (_sync) _dispatcher = dispatcher;
            // The dispatcher is stored before the signal, so a Close issued after Show returns can
            // find it.
            dispatcherReady.Set();

            SplashWindow splash;
            try
            {
                splash = new SplashWindow();
                // Closing the window shuts down the dispatcher, which ends Dispatcher.Run and lets
                // this thread finish.
                splash.Closed += (_, _) => dispatcher.BeginInvokeShutdown(DispatcherPriority.Background);
                splash.Show();
                StartupProfiler.Mark("Splash.WindowShown");
            }
            catch
            {
                lock (_sync)
                {
                    _window = null;
                    _thread = null;
                }
                StartupProfiler.Mark("Splash.WindowCreationFailed");
                StartupProfiler.SignalSplashClosed();
                // _dispatcher stays set, but once shutdown has started Close sees it and returns.
                dispatcher.InvokeShutdown();
                return;
            }

            lock (_sync) _window = splash;

            Dispatcher.Run();

            lock (_sync)
            {
                _window = null;
                _dispatcher = null;
                _thread = null;
            }
        }

        internal static void Close()
        {
            Dispatcher? dispatcher;
            lock (_sync)
            {
                // Taking and clearing the dispatcher in one lock lets only the first caller post a
                // close.
                dispatcher = _dispatcher;
                _dispatcher = null;
            }

            if (dispatcher == null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
                return;

            try
            {
                // The window is read on the splash thread itself; if it is not stored yet, nothing
                // is closed.
                dispatcher.BeginInvoke(() =>
                {
                    SplashWindow? window;
                    lock (_sync) window = _window;
                    window?.RequestClose();
                }, DispatcherPriority.Send);
            }
            catch { }
        }
    }
}
