/*
 * Shows a small, non-activating progress window for a 3D operation on its own STA thread and
 * dispatcher, while the operation's thread only reports values. Begin builds an instance unless
 * ProjectionWorkProgress is already active. The constructor captures placement, localized text and
 * the current context, subscribes a callback that stores each reported value, then starts the
 * thread and notifies Started observers. Run builds the window and an 80 ms timer that polls
 * Latest, updates the view, shows the window after 350 ms and shuts the dispatcher down once
 * _Ended is set. Dispose sets _Ended, may report Complete and invalidate the controller, and wakes
 * the dispatcher.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using TELVIBEX.Core;
using TELVIBEX.Core.Topology;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Panels;

/// <summary>Progress window for one lifetime-bound modal 3D operation. Its Window
/// handle, visibility and focus originate on its own dispatcher thread; reporter
/// callbacks only publish the latest value, which that dispatcher polls, and never
/// wait into managed geometry code.</summary>
internal sealed class ThreeDOperationProgress : IDisposable {
    /// <summary>
    /// Used both as the window size and in the centering arithmetic of the constructor.
    /// </summary>
    private const double Width = 380, Height = 148;
    private readonly Stopwatch _Elapsed;
    private readonly string[] _Phases;
    private readonly string _Title;
    private readonly string _ElapsedLabel;
    private readonly double _Left;
    private readonly double _Top;
    private readonly double _Opacity;
    private readonly IDisposable _Reporting;
    private readonly Thread _Thread;
    private readonly InteractiveContext? _Context;
    private readonly WorkspaceController? _Controller;
    private readonly Model? _Document;
    private bool _Published;
    private ProjectionWorkProgress.Value _Latest;
    private Dispatcher? _Dispatcher;
    private Window? _Window;
    private int _Ended;
    private int _Frames;
    private int _Shown;
    private int _Disposed;

    internal int Frames => Volatile.Read(ref _Frames);
    internal bool IsShown => Volatile.Read(ref _Shown) != 0;
    internal bool IsStopped => !_Thread.IsAlive;
    internal ProjectionWorkProgress.Value Latest => Volatile.Read(ref _Latest);
    internal static event Action<ThreeDOperationProgress>? Started;

    /// <summary>
    /// Returns null when another progress reporter is active or construction throws, so callers
    /// must accept having no window.
    /// </summary>
    internal static ThreeDOperationProgress? Begin(FrameworkElement page) {
        if (ProjectionWorkProgress.Active) return null;
        try { return new ThreeDOperationProgress(page); }
        catch (Exception ex) {
            Trace.TraceWarning("3D progress startup: {0}", ex);
            return null;
        }
    }

    private ThreeDOperationProgress(FrameworkElement page) {
        _Elapsed = Stopwatch.StartNew();
        // Starts with the default stage and a zero total, so the bar is indeterminate until a
        // report with a total arrives.
        _Latest = new ProjectionWorkProgress.Value(default, 0, 0);
        var parent = Window.GetWindow(page);
        // Centers on the owning window, or on the work area without one; for example, a parent at
        // Left 100 and width 1000 gives 100 + (1000 - 380) / 2 = 410.
        _Left = parent is null ? SystemParameters.WorkArea.Left +
            (SystemParameters.WorkArea.Width - Width) / 2 : parent.Left + (parent.ActualWidth - Width) / 2;
        _Top = parent is null ? SystemParameters.WorkArea.Top +
            (SystemParameters.WorkArea.Height - Height) / 2 : parent.Top + (parent.ActualHeight - Height) / 2;
        _Opacity = parent?.Opacity ?? 1.0;
        _Context = InteractiveContext.Current;
        _Controller = _Context?.WorkspaceController;
        _Document = _Context?.Document;
        _Title = Tr.T("ProjectionProgress_Title");
        _ElapsedLabel = Tr.T("ProjectionProgress_Elapsed");
        // The tick indexes this array by the stage's integer value.
        _Phases = Enum.GetNames<ProjectionWorkProgress.Phase>()
            .Select(name => Tr.T("ProjectionProgress_" + name)).ToArray();
        _Reporting = ProjectionWorkProgress.Begin(value => {
            // Any report makes Dispose publish Complete and refresh the view.
            _Published = true;
            Volatile.Write(ref _Latest, value); });
        // A background thread does not keep the process alive, and WPF windows require an STA
        // thread.
        _Thread = new Thread(Run) { IsBackground = true, Name = "SOLROVIA projection progress" };
        _Thread.SetApartmentState(ApartmentState.STA);
        // If the thread cannot start, the reporter subscription is released before rethrowing, and
        // Begin then logs the error and returns null.
        try { _Thread.Start(); }
        catch { _Reporting.Dispose(); throw; }
        // Observer exceptions are only logged, so they never fail construction.
        try { Started?.Invoke(this); }
        catch (Exception ex) { Trace.TraceWarning("3D progress observer: {0}", ex); }
    }

    void Run() {
        Window? window = null;
        try {
            var dispatcher = Dispatcher.CurrentDispatcher;
            Volatile.Write(ref _Dispatcher, dispatcher);
            // If Dispose ran before the dispatcher was published, the thread exits without
            // building a window; the finally block still runs.
            if (Volatile.Read(ref _Ended) != 0) return;
            var stage = new TextBlock { FontSize = 14, Margin = new Thickness(0, 0, 0, 12) };
            var bar = new ProgressBar { Height = 8, IsIndeterminate = true, Minimum = 0, Maximum = 100 };
            var elapsed = new TextBlock { Foreground = Brushes.DimGray, Margin = new Thickness(0, 10, 0, 0) };
            window = new Window {
                Title = _Title, Width = Width, Height = Height, Left = _Left, Top = _Top,
                ResizeMode = ResizeMode.NoResize, WindowStyle = WindowStyle.ToolWindow,
                ShowActivated = false, ShowInTaskbar = false, Opacity = _Opacity,
                Background = new SolidColorBrush(Color.FromRgb(0xf5, 0xf7, 0xfa)),
                Content = new Border {
                    Padding = new Thickness(20, 14, 20, 14),
                    Child = new StackPanel { Children = { stage, bar, elapsed } } },
            };
            _Window = window;
            // A deterministic identity for idle verification and Narrator UIA.
            AutomationProperties.SetAutomationId(window, "ThreeDOperationProgress");
            AutomationProperties.SetAutomationId(bar, "ProjectionProgressBar");
            // Blocks user closing while the operation runs; once _Ended is set, the Close call in
            // the tick succeeds.
            window.Closing += (_, e) => e.Cancel = Volatile.Read(ref _Ended) == 0;
            var timer = new DispatcherTimer(DispatcherPriority.Normal, dispatcher) {
                Interval = TimeSpan.FromMilliseconds(80) };
            timer.Tick += (_, _) => {
                // Terminal path: stop polling, close the window and shut down the dispatcher at
                // Send priority, which makes Dispatcher.Run return.
                if (Volatile.Read(ref _Ended) != 0) {
                    timer.Stop();
                    window.Close();
                    dispatcher.BeginInvokeShutdown(DispatcherPriority.Send);
                    return;
                }
                var value = Latest;
                stage.Text = _Phases[(int)value.Stage];
                // A total of zero or less keeps the bar indeterminate; with Done 7 and Total 5,
                // the bar value is clamped to 5.
                bar.IsIndeterminate = value.Total <= 0;
                if (value.Total > 0) {
                    bar.Maximum = value.Total;
                    bar.Value = Math.Clamp(value.Done, 0, value.Total);
                }
                // Produces the label, the elapsed time such as 01:05 and, with a total, counts
                // such as 1,234 / 5,000 formatted in the current culture.
                elapsed.Text = _ElapsedLabel + ' ' + _Elapsed.Elapsed.ToString(@"mm\:ss") +
                    (value.Total > 0 ? $"     {value.Done:N0} / {value.Total:N0}" : "");
                Interlocked.Increment(ref _Frames);
                // The 350 ms delay keeps short operations from flashing a window.
                if (!IsShown && _Elapsed.ElapsedMilliseconds >= 350) {
                    window.Show();
                    Volatile.Write(ref _Shown, 1);
                }
            };
            timer.Start();
            // Blocks this thread until the dispatcher is shut down.
            Dispatcher.Run();
            timer.Stop();
        } catch (Exception ex) {
            Trace.TraceWarning("3D progress feedback: {0}", ex);
        } finally {
            // Marks the operation ended even when Run failed, so a later Dispose sees 1 and skips
            // waking a dispatcher that is gone.
            Volatile.Write(ref _Ended, 1);
            if (window?.IsVisible == true) window.Close();
            _Window = null;
        }
    }

    public void Dispose() {
        // Makes Dispose idempotent across threads.
        if (Interlocked.Exchange(ref _Disposed, 1) != 0) return;
        try {
            // Publish the terminal state, then refresh only this operation's
            // representation. The identity checks keep a stale dispose from
            // touching a newer document.
            if (_Published && _Controller is { IsDisposed: false } && ReferenceEquals(InteractiveContext.Current, _Context)
                    && ReferenceEquals(_Context.Document, _Document)
                    && ReferenceEquals(_Context.WorkspaceController, _Controller)) {
                // Reported before the subscription is released in the finally block.
                ProjectionWorkProgress.Report(ProjectionWorkProgress.Phase.Complete, 0, 0);
                ObjectEditTransaction.Notify(() =>
                    _Controller.Invalidate());
            }
        } finally {
            // Released even if the refresh above throws.
            _Reporting.Dispose();
            // The exchange lets only the first party that ends the operation post a wakeup; a null
            // dispatcher means Run has not published it yet and will see _Ended itself.
            if (Interlocked.Exchange(ref _Ended, 1) == 0 &&
                    Volatile.Read(ref _Dispatcher) is { } dispatcher) {
                try {
                    if (!dispatcher.HasShutdownStarted)
                        // Harmless wakeup: the timer observes the terminal flag above.
                        dispatcher.BeginInvoke(DispatcherPriority.Send, () => { });
                } catch (InvalidOperationException ex) {
                    Trace.TraceWarning("3D progress shutdown: {0}", ex);
                }
            }
        }
    }

    /// <summary>Runs an observer on the progress window dispatcher without exposing
    /// that WPF object to the operation thread. No-op after the observer has closed.</summary>
    internal void ObserveWindow(Action<Window> observe) {
        // Does nothing when the window thread has not started a dispatcher or is shutting down.
        if (Volatile.Read(ref _Dispatcher) is not { HasShutdownStarted: false } dispatcher) return;
        dispatcher.BeginInvoke(DispatcherPriority.Normal, () => {
            // _Window is read on the dispatcher thread that assigns it, and it is null after Run's
            // finally block.
            if (_Window is not null) observe(_Window);
        });
    }
}
