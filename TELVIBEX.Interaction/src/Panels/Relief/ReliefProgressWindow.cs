using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Panels.Relief;

/// <summary>
/// Progress window for Relief 3D generation. Shows a phase label (for example Slicing or
/// Compiling) and a bar that is indeterminate until the first progress report with a total.
///
/// The Cancel button (or Esc) invokes the cancel callback.
/// </summary>
/// <remarks>
/// Progress callbacks are coalesced into a latest-value UI update, so the worker never waits for
/// every WPF property change.
/// </remarks>
public sealed class ReliefProgressWindow : Window
{
    private readonly ProgressBar _bar;
    private readonly TextBlock _txt;
    /// <summary>
    /// Volatile because Report and CloseSafe read it from worker threads.
    /// </summary>
    private volatile bool _closed;
    private string _phase;
    private int _latestDone;
    private int _latestTotal;
    private int _reportScheduled;

    /// <summary>
    /// Creates the relief-progress dialog; <paramref name="onCancel"/> is invoked when the
    /// user presses the Cancel button (or hits Esc). <paramref name="cancelText"/> lets a caller
    /// override the cancel label; by default the localized "Cancel" text is used.
    /// </summary>
    public ReliefProgressWindow(string title, Action onCancel, string? cancelText = null)
    {
        _phase = Tr.T("ReliefProgressWindow_Phase_Slicing");
        this.Title                = title;
        this.Width                = 400;
        this.Height               = 138;
        this.ResizeMode           = ResizeMode.NoResize;
        this.WindowStartupLocation= WindowStartupLocation.CenterOwner;
        // There is no owner when the application has no main window; ShowActivated then defaults
        // to true.
        this.Owner                = System.Windows.Application.Current?.MainWindow;
        ShowActivated = Owner?.ShowActivated ?? true;
        this.Background           = new SolidColorBrush(Color.FromRgb(245, 245, 245));
        this.ShowInTaskbar        = false;

        _txt = new TextBlock { Text = Tr.T("ReliefProgressWindow_Calculating"), Margin = new(0,0,0,8) };
        _bar = new ProgressBar { Height = 18, IsIndeterminate = true,
                                 Minimum = 0, Maximum = 100 };

        var cancelBtn = new Button { Content = cancelText ?? Tr.T("Common_Cancel"), MinWidth = 110,
                                     Height = 28, Margin = new(0,12,0,0),
                                     HorizontalAlignment = HorizontalAlignment.Center };
        // Exceptions from the cancel callback are swallowed so a failing cancel cannot break the
        // dialog.
        cancelBtn.Click += (_, _) => { try { onCancel?.Invoke(); } catch { /* best-effort cancel */ } };

        Content = new Border
        {
            Padding = new(16, 12, 16, 12),
            Child   = new StackPanel { Children = { _txt, _bar, cancelBtn } },
        };
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Escape) { try { onCancel?.Invoke(); } catch { } e.Handled = true; }
        };
        Closed += (_, _) => _closed = true;
    }

    /// <summary>Updates the phase label (Slicing / Compiling).</summary>
    public void SetPhase(string phase)
        => Dispatcher.BeginInvoke(() =>
        {
            _phase = phase ?? _phase;
            if (System.Threading.Interlocked.Exchange(ref _reportScheduled, 1) == 0)
                _FlushLatestReport();
        });

    /// <summary>Reports progress; switches the bar from indeterminate to determinate once a total is known.</summary>
    public void Report(int done, int total)
    {
        if (_closed) return;
        System.Threading.Volatile.Write(ref _latestDone, done);
        System.Threading.Volatile.Write(ref _latestTotal, total);
        // Only one flush is queued at a time; reports arriving meanwhile just overwrite the latest
        // values.
        if (System.Threading.Interlocked.Exchange(ref _reportScheduled, 1) != 0) return;
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, _FlushLatestReport);
    }

    private void _FlushLatestReport()
    {
        // done and total are read separately, so a flush may pair values from two reports; the
        // check below queues another flush to correct it.
        int done = System.Threading.Volatile.Read(ref _latestDone);
        int total = System.Threading.Volatile.Read(ref _latestTotal);
        if (!_closed)
        {
            if (total > 0)
            {
                _bar.IsIndeterminate = false;
                _bar.Maximum = total;
                _bar.Value   = Math.Min(done, total);
                _txt.Text    = $"{_phase} {done}/{total}";
            }
            else
            {
                // Without a total the bar stays indeterminate and only the count is shown.
                _txt.Text = $"{_phase} ({done})";
            }
        }
        // The flag is cleared before the recheck: a Report after this line queues its own flush,
        // and values written before it are caught by the recheck.
        System.Threading.Interlocked.Exchange(ref _reportScheduled, 0);
        if (_closed) return;
        // A newer value arrived while this one was being shown; schedule another flush.
        if (done != System.Threading.Volatile.Read(ref _latestDone)
            || total != System.Threading.Volatile.Read(ref _latestTotal))
        {
            if (System.Threading.Interlocked.Exchange(ref _reportScheduled, 1) == 0)
            {
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, _FlushLatestReport);
            }
        }
    }

    /// <summary>Closes the window from any thread; no-op if already closed.</summary>
    public void CloseSafe()
    {
        if (_closed) return;
        // Queue the close so any eventually delivered progress posts see _closed before executing.
        Dispatcher.BeginInvoke(() => { if (!_closed) { try { Close(); } catch { } } });
    }
}
