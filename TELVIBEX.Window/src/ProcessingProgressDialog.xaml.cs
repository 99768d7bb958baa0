/*
 * Shows a progress window while a machining run is going: a 25 ms timer polls caller-supplied
 * delegates to refresh the status text, and the window closes itself once the run reports it is no
 * longer running. Unless a stop was requested, the window stays on screen at least 500 ms first.
 * Stop requests from the button, Esc, the F2 mark hotkey or a test window message all go through
 * RequestStop. RequestStop runs the chosen stop delegate on a thread-pool task, then checks again
 * on the dispatcher whether to close. The _stopRequested and _autoClosing flags are shared by
 * every handler so that stop and close each happen once, and closing the window any other way
 * still invokes the stop action.
 */
using System.Windows;
using System.Windows.Threading;
using TELVIBEX.Resources;
using TELVIBEX.Resources.Localization;
using System.Windows.Controls;
using System.Windows.Input;
using System.Collections.Generic;
using TELVIBEX.Core.Diagnostics;
using System.Windows.Interop;

namespace TELVIBEX.Window;

/// <summary>
/// 加工进度窗口：运行时显示状态与停止按钮，运行结束后自动关闭。
/// </summary>
public partial class ProcessingProgressDialog : TELVIBEX.Presentation.Dialog
{
    /// <summary>
    /// Custom window message handled by OnUiPipelineWindowMessage; it triggers a mark transition
    /// only while the UI pipeline test mode is on.
    /// </summary>
    internal const int UiPipelineMarkTransitionMessage = 0x802D;

    /// <summary>
    /// Auto-close is held off for this long after Loaded so a run that ends at once does not just
    /// flash the window; a stop request skips this wait in OnPoll.
    /// </summary>
    private static readonly TimeSpan MinVisible = TimeSpan.FromMilliseconds(500);
    private static readonly TimeSpan LaserReadyPollInterval = TimeSpan.FromMilliseconds(200);

    /// <summary>
    /// 按 Esc 时使用的停止动作；为空时使用构造时传入的停止动作。
    /// </summary>
    internal Action? EscapeStopAction { get; init; }
    /// <summary>
    /// When true, F2 or the test message sets MarkRequestedByHotkey and sends the stop through the
    /// mark-transition stop action instead of the normal one.
    /// </summary>
    public bool EnableMarkHotkey { get; set; }
    /// <summary>
    /// Nothing here clears it again; while true, the stop button logs its source as "MarkHotkey".
    /// </summary>
    public bool MarkRequestedByHotkey { get; private set; }

    /// <summary>
    /// Set in OnLoaded and cleared in OnClosed only if it still points to this instance, so an
    /// older dialog closing does not clear a newer one.
    /// </summary>
    public static ProcessingProgressDialog? Current { get; private set; }

    public bool IsModalDialog { get; set; }

    public ProcessingProgressDialog(System.Windows.Window owner, string statusText, Func<bool> isStillRunning, Action stopAction
        , Func<bool>? getLaserReady = null, Action? markTransitionStopAction = null, string? diagnosticOperationId = null
        , Action? pauseAction = null, Action? resumeAction = null
        , Func<bool>? isReconnectWaiting = null, Func<bool>? canReconnectResume = null
        , Action? reconnectResumeAction = null, Func<string>? reconnectStatus = null
        , bool logMarkingWindow = false)
        : base((System.Windows.Window?)null)
    {
        InitializeComponent();
        // The session is only created here; it is opened on Loaded and closed on Closed.
        if (logMarkingWindow)
            _productionLogWindow = new ProductionLogWindowSession(TELVIBEX.Core.CoreContext.Current!);
        if (AppContext.CommandLine?.EnableUiPipelineTest ?? false)
        {
            // 屏幕外、不激活、不进任务栏，避免测试时进度窗把程序前台抢走。
            ShowActivated = false;
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = -32000d;
            Top = -32000d;
            // The message hook needs the window handle, so it is installed once the source is
            // initialized, not here.
            SourceInitialized += OnUiPipelineWindowSourceInitialized;
        }
        if (owner != null)
            Owner = owner;
        // A null status text falls back to the localized processing text; RefreshStatusText
        // restores this text whenever the run is not paused and the laser is ready.
        _originalStatusText = statusText ?? TELVIBEX.Resources.Localization.Tr.T("ProcProg_Processing");
        StatusText.Text = _originalStatusText;
        // A null running check counts as already finished, so the window closes on the first poll
        // after the minimum visible time.
        _isStillRunning = isStillRunning ?? (() => false);
        _stopAction = stopAction;
        _markTransitionStopAction = markTransitionStopAction;
        _pauseAction = pauseAction;
        _resumeAction = resumeAction;
        _isReconnectWaiting = isReconnectWaiting;
        _canReconnectResume = canReconnectResume;
        _reconnectResumeAction = reconnectResumeAction;
        _reconnectStatus = reconnectStatus;
        // The button appears only when both pause and resume delegates are given;
        // RefreshStatusText overrides this while a reconnect wait is reported.
        PauseResumeButton.Visibility = pauseAction != null && resumeAction != null
            ? Visibility.Visible : Visibility.Collapsed;
        _getLaserReady = getLaserReady;
        _diagnosticOperationId = diagnosticOperationId;

        Loaded += OnLoaded;
        Closed += OnClosed;
        // Esc is always marked handled; F2 is marked handled only when the gesture is accepted and
        // the mark transition actually starts.
        PreviewKeyDown += (s, e) => {
            if (e.Key == Key.Escape)
            {
                RequestStop(EscapeStopAction, "Escape");
                e.Handled = true;
                return;
            }
            if (e.Key == Key.F2
                && MachiningShortcutRouting.AcceptsWindowGesture(e.Key, Keyboard.Modifiers)
                && RequestMarkTransition())
                e.Handled = true;
        };

        // Neither timer runs until OnLoaded starts it.
        _timer = new DispatcherTimer(DispatcherPriority.Normal)
        {
            Interval = TimeSpan.FromMilliseconds(25),
        };
        _timer.Tick += OnPoll;

        _laserReadyTimer = new DispatcherTimer(DispatcherPriority.Normal)
        {
            Interval = LaserReadyPollInterval,
        };
        _laserReadyTimer.Tick += OnLaserReadyPoll;
    }

    /// <summary>
    /// The window height grows by 105 + 6 = 111 to fit the information panel, and the time delegate
    /// is read again on every poll tick.
    /// </summary>
    internal void SetEngravingInformation(IReadOnlyList<string> objects, Func<string> time)
    {
        EngravingObjects.Text = Tr.F("Inspection_EngravingObjects", objects.Count);
        EngravingObjectList.ItemsSource = objects;
        EngravingInfo.Visibility = Visibility.Visible;
        Height += 105 + 6;
        _EngravingTime = time;
        EngravingTime.Text = _EngravingTime?.Invoke();
    }

    /// <summary>
    /// Engraving time and status text keep refreshing even while auto-close is blocked; only the
    /// closing check after them is skipped.
    /// </summary>
    private void OnPoll(object? sender, EventArgs e)
    {
        if (_autoClosing)
            return;

        if (_EngravingTime != null)
            EngravingTime.Text = _EngravingTime.Invoke();

        RefreshStatusText();

        if (_autoCloseBlocked)
            return;

        // For example, with no stop requested and the window shown 300 ms ago this returns; at 520
        // ms, if the run has ended, the window closes.
        if (!_stopRequested && DateTime.UtcNow - _shownAt < MinVisible)
            return;

        if (!_isStillRunning())
            CloseInternal();
    }

    /// <summary>
    /// 禁止或恢复本窗口在运行结束后的自动关闭。
    /// </summary>
    public void BlockAutoClose(bool blocked)
    {
        // From another thread the change is posted asynchronously, so it takes effect after this
        // call returns.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(() => BlockAutoClose(blocked)));
            return;
        }
        _autoCloseBlocked = blocked;
    }

    public void SetPaused(bool paused)
    {
        // The flag is set before marshalling and is volatile, so the posted refresh on the UI
        // thread sees the new value.
        _paused = paused;
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(RefreshStatusText));
            return;
        }

        RefreshStatusText();
    }

    /// <summary>
    /// Precedence is reconnect waiting, then paused, then laser not ready, then the stored status
    /// text; nothing is changed once stopping or closing so the "stopping" text stays.
    /// </summary>
    private void RefreshStatusText()
    {
        if (_autoClosing || _stopRequested)
            return;
        // 重连等待时按钮显示“继续加工”并驱动重连恢复；否则保持 Pause/Resume 行为。
        if (_isReconnectWaiting?.Invoke() == true)
        {
            PauseResumeButton.Visibility = Visibility.Visible;
            PauseResumeButton.Content = TilingText.T("ContinueProcessing");
            PauseResumeButton.IsEnabled = _canReconnectResume?.Invoke() == true;
            StatusText.Text = _reconnectStatus?.Invoke() ?? TilingText.T("ReconnectWaiting");
            return;
        }
        // Restores the pause/resume visibility after a reconnect wait ends; this runs only when a
        // reconnect-waiting delegate was given.
        if (_isReconnectWaiting is not null)
            PauseResumeButton.Visibility = _pauseAction != null && _resumeAction != null
                ? Visibility.Visible : Visibility.Collapsed;
        PauseResumeButton.Content = _paused
            ? Tr.T("ProcProg_Resume")
            : Tr.T("Port_Alarm_Action_Pause");

        if (_paused)
        {
            StatusText.Text = Tr.T("ProcProg_Paused");
            return;
        }

        // With no readiness delegate the laser counts as ready.
        var ready = _getLaserReady?.Invoke() ?? true;
        StatusText.Text = ready ? _originalStatusText : Tr.T("ProcProg_LaserNotReady");
    }

    internal void RefreshStatusForTests()
        => RefreshStatusText();

    /// <summary>
    /// The button is disabled while the action runs to block repeated clicks, and the finally block
    /// re-enables it unless a stop or close began meanwhile.
    /// </summary>
    private void OnPauseResume_Click(object sender, RoutedEventArgs e)
    {
        if (_stopRequested || _autoClosing || !PauseResumeButton.IsEnabled)
            return;

        // In a reconnect wait the button stays disabled here; RefreshStatusText re-enables it
        // later from the resume-possible check.
        if (_isReconnectWaiting?.Invoke() == true)
        {
            PauseResumeButton.IsEnabled = false;
            try { _reconnectResumeAction?.Invoke(); }
            catch { /* 重连恢复异常不得影响界面 */ }
            RefreshStatusText();
            return;
        }

        // The pause flag is not flipped here; the label changes only after the caller reports the
        // new state through SetPaused.
        var requestingResume = _paused;
        var action = requestingResume ? _resumeAction : _pauseAction;
        if (action is null) return;
        PauseResumeButton.IsEnabled = false;
        if (!string.IsNullOrWhiteSpace(_diagnosticOperationId))
        {
            try
            {
                MarkPipelineTimingLog.Write(_diagnosticOperationId,
                    requestingResume ? "ResumeRequested" : "PauseRequested",
                    "ProgressDialog.Interaction", null, "PauseResumeButton");
            }
            catch { /* diagnostics must not block machine control */ }
        }

        try
        {
            action();
        }
        catch { /* 暂停/恢复异常不得影响界面 */ }
        finally
        {
            if (!_autoClosing && !_stopRequested)
                PauseResumeButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Null or empty messages are ignored; a new message becomes the text restored whenever the run
    /// is not paused and the laser is ready.
    /// </summary>
    public void SetStatusInfo(string message)
    {
        if (string.IsNullOrEmpty(message))
            return;
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(() => SetStatusInfo(message)));
            return;
        }
        _originalStatusText = message;
        RefreshStatusText();
    }

    /// <summary>
    /// 低频（200 ms）检查硬件就绪状态变化。
    /// 暂停时显示暂停文案。
    /// </summary>
    private void OnLaserReadyPoll(object? sender, EventArgs e)
    {
        if (_autoClosing || _stopRequested)
            return;

        if (_paused)
        {
            StatusText.Text = Tr.T("ProcProg_Paused");
            return;
        }

        // With no readiness delegate this timer is never started, so this check only guards direct
        // calls.
        if (_getLaserReady is null) return;
        var ready = _getLaserReady();
        StatusText.Text = ready ? _originalStatusText : Tr.T("ProcProg_LaserNotReady");
    }

    /// <summary>
    /// Passing null means the constructor's stop action is used unless a hotkey mark transition was
    /// requested.
    /// </summary>
    private void OnStop_Click(object sender, RoutedEventArgs e)
        => RequestStop(null, MarkRequestedByHotkey ? "MarkHotkey" : "StopButton");

    /// <summary>
    /// The stop delegate is chosen in this order: the mark-transition action if the hotkey
    /// requested it, then the Esc action, then the constructor's stop action. For example, Esc with
    /// no EscapeStopAction falls back to _stopAction. The delegate runs off the UI thread so a
    /// blocking stop does not freeze the window.
    /// </summary>
    private void RequestStop(Action? escapeStopAction, string source)
    {
        if (_stopRequested)
            return;

        _stopRequested = true;
        RecordStopRequest(source);
        StopButton.IsEnabled = false;
        StatusText.Text = Tr.T("ProcProg_Stopping");

        var stopAction = MarkRequestedByHotkey && _markTransitionStopAction != null
            ? _markTransitionStopAction
            : escapeStopAction ?? _stopAction;

        Task.Run(() =>
        {
            try
            {
                stopAction?.Invoke();
            }
            catch { }

            // If the run is still going at this point, OnPoll keeps checking and closes without
            // the minimum wait because a stop is now requested.
            Dispatcher.BeginInvoke(new Action(CheckIdleAndClose), DispatcherPriority.Send);
        });
    }

    /// <summary>
    /// Returns true only when the transition was accepted, so the caller can mark the key handled.
    /// </summary>
    private bool RequestMarkTransition()
    {
        if (!EnableMarkHotkey || _stopRequested || _autoClosing)
            return false;
        MarkRequestedByHotkey = true;
        OnStop_Click(this, new RoutedEventArgs());
        return true;
    }

    /// <summary>
    /// Any other message gets 0 with handled left false, so normal processing continues.
    /// </summary>
    private nint OnUiPipelineWindowMessage(nint windowHandle, int message, nint wParam, nint lParam, ref bool handled)
    {
        if (message != UiPipelineMarkTransitionMessage
            || AppContext.CommandLine?.EnableUiPipelineTest != true)
            return 0;

        handled = true;
        RequestMarkTransition();
        return 0;
    }

    private void OnUiPipelineWindowSourceInitialized(object? sender, EventArgs e)
    {
        App.ApplyUiPipelineNoActivateStyle(this);
        _uiPipelineWindowSource = PresentationSource.FromVisual(this) as HwndSource;
        _uiPipelineWindowSource?.AddHook(OnUiPipelineWindowMessage);
    }

    /// <summary>
    /// The minimum-visible clock starts here, not at construction.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        _productionLogWindow?.Open();
        _shownAt = DateTime.UtcNow;
        Current = this;
        _timer.Start();
        if (_getLaserReady != null)
            _laserReadyTimer.Start();
    }

    /// <summary>
    /// No minimum-visible check here, because this runs only after a stop was requested.
    /// </summary>
    private void CheckIdleAndClose()
    {
        if (_autoClosing)
            return;
        if (_autoCloseBlocked)
            return;
        if (!_isStillRunning())
            CloseInternal();
    }

    /// <summary>内部真正的关闭入口：带 _autoClosing 重入保护。</summary>
    private void CloseInternal()
    {
        // Because _autoClosing is set before Close, OnClosed does not invoke the stop action for
        // an automatic close or a dismiss.
        if (_autoClosing)
            return;
        _autoClosing = true;
        _timer.Stop();
        _laserReadyTimer.Stop();
        Close();
    }

    /// <summary>
    /// 关闭本窗口但不触发停止动作。
    /// </summary>
    public void DismissWithoutStopping() => CloseInternal();

    /// <summary>
    /// Runs for every close path; the hook is removed and both timers are stopped again in case
    /// Close came from outside CloseInternal.
    /// </summary>
    private void OnClosed(object? sender, EventArgs e)
    {
        if (_uiPipelineWindowSource != null)
        {
            _uiPipelineWindowSource.RemoveHook(OnUiPipelineWindowMessage);
            _uiPipelineWindowSource = null;
        }

        _productionLogWindow?.Close();
        if (ReferenceEquals(Current, this))
            Current = null;
        _timer.Stop();
        _laserReadyTimer.Stop();

        // 用户直接关闭窗口（非停止按钮、非自动关闭）时同样通知停止，
        // 避免加工在后台继续
        if (!_stopRequested && !_autoClosing)
        {
            RecordStopRequest("WindowClose");
            try { _stopAction?.Invoke(); } catch { /* ignore */ }
        }
    }

    /// <summary>
    /// Skipped when no operation id was given, and logging failures are swallowed.
    /// </summary>
    private void RecordStopRequest(string source)
    {
        if (string.IsNullOrWhiteSpace(_diagnosticOperationId))
            return;
        try
        {
            MarkPipelineTimingLog.Write(_diagnosticOperationId!, "StopRequested",
                "ProgressDialog.Interaction", null, source);
        }
        catch { /* diagnostics must not disturb machine control */ }
    }

    private readonly Func<bool> _isStillRunning;
    private readonly Action? _stopAction;
    private readonly Action? _markTransitionStopAction;
    private readonly Action? _pauseAction;
    private readonly Action? _resumeAction;
    private readonly Func<bool>? _isReconnectWaiting;
    private readonly Func<bool>? _canReconnectResume;
    private readonly Action? _reconnectResumeAction;
    private readonly Func<string>? _reconnectStatus;
    private readonly Func<bool>? _getLaserReady;
    private readonly string? _diagnosticOperationId;
    private readonly DispatcherTimer _timer;
    private readonly DispatcherTimer _laserReadyTimer;
    private DateTime _shownAt;
    /// <summary>
    /// Set once by RequestStop; nothing here resets it.
    /// </summary>
    private bool _stopRequested;
    private readonly ProductionLogWindowSession? _productionLogWindow;
    private bool _autoClosing;
    private bool _autoCloseBlocked;
    private string _originalStatusText;
    private HwndSource? _uiPipelineWindowSource;
    private Func<string>? _EngravingTime;
    /// <summary>
    /// Volatile because SetPaused may write it from a non-UI thread.
    /// </summary>
    private volatile bool _paused;
}
