/*
 * Shows a modal progress dialog while a caller-supplied read function runs on a thread-pool task,
 * and returns that function's result. Run links the caller's token to a private source and
 * forwards progress text to ReportProgress. It then blocks in ShowDialog until a background
 * continuation closes the dialog through CloseAfterImport on the dispatcher. Close attempts made
 * before that point are refused and turned into a cancel request, so the window stays up while the
 * import runs.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using TELVIBEX.Core;

namespace TELVIBEX.Window;

/// <summary>
/// STEP 等耗时导入的遮罩式繁忙对话框（挂父窗体、模态，主窗体交互被阻塞）。
/// 在后台线程执行导入，UI 订阅进度；
/// 用户可取消导入。
/// </summary>
public partial class ImportBusyDialog : Presentation.Dialog
{
    /// <summary>
    /// Set once the dialog may really close; it also silences any later progress updates.
    /// </summary>
    private bool _allowClose;
    /// <summary>
    /// Non-null only while Run is active, so the Cancel button and the closing handler can reach
    /// the running operation.
    /// </summary>
    private CancellationTokenSource? _cancellation;

    public ImportBusyDialog(System.Windows.Window owner, string status, string fileName) : base(owner)
    {
        InitializeComponent();
        Title = TELVIBEX.Resources.Localization.Tr.T("Cmd_Ex_Import_Title");
        StatusText.Text = status ?? TELVIBEX.Resources.Localization.Tr.T("Model_ImportFile");
        FileNameText.Text = System.IO.Path.GetFileName(fileName ?? "");
        Closing += OnClosing;
        
        CancelButton.Content = TELVIBEX.Resources.Localization.Tr.T("Common_Cancel");

        // Under the test flags the window is placed far off-screen and not activated, so it never
        // takes focus.
        if (AppContext.CommandLine?.EnableBackgroundUiTest == true
            || AppContext.CommandLine?.EnableUiPipelineTest == true)
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = -20000;
            Top = -20000;
            ShowActivated = false;
            SourceInitialized += (_, _) => App.ApplyUiPipelineNoActivateStyle(this);
        }
    }

    internal void ReportProgress(string status, int? percent = null)
    {
        if (_allowClose) { return; }
        StatusText.Text = status;
        // A null percent switches to an indeterminate bar and hides the text; a value of 130 is
        // clamped to 100 and shown as "100%".
        ImportProgressBar.IsIndeterminate = percent is null;
        PercentText.Visibility = percent is null ? Visibility.Collapsed : Visibility.Visible;
        if (percent is not null)
        {
            ImportProgressBar.Value = Math.Clamp(percent.Value, 0, 100);
            PercentText.Text = $"{ImportProgressBar.Value:0}%";
        }
    }

    public void ShowAndRender()
    {
        Show();
        // Pumps the dispatcher at Render priority so the new window is painted before the caller
        // goes on with blocking work.
        Dispatcher.Invoke(() => { }, DispatcherPriority.Render);
    }

    public void CloseAfterImport()
    {
        // The guard makes repeated calls harmless.
        if (_allowClose) { return; }
        _allowClose = true;
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        // Also covers closes that did not come through CloseAfterImport, so late progress
        // callbacks stop touching the closed window.
        _allowClose = true;
        base.OnClosed(e);
    }
    public ModelImportResult Run(Func<CancellationToken, IProgress<string>, ModelImportResult> read, CancellationToken cancellationToken)
    {
        try
        {
            // Only OperationCanceledException is turned into a cancellation result; other failures
            // still propagate.
            return Run<ModelImportResult>(read, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            return ModelImportResult.Cancellation();
        }
    }

    public T Run<T>(Func<CancellationToken, IProgress<string>, T> read, CancellationToken cancellationToken)
    {
        // Linked so that either the caller's token or the dialog's Cancel button stops the read.
        var cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        try
        {
            _cancellation = cancellation;
            CancelButton.Visibility = Visibility.Visible;
            var progress = new Progress<string>(text =>
            {
                // Text that arrives after cancellation is dropped so the "cancelling" message
                // stays visible.
                if (!cancellation.IsCancellationRequested) { ReportProgress(text); }
            });
            var operation = Task.Run(() => read(cancellation.Token, progress), cancellation.Token);

            async Task CloseWhenOperationCompletesAsync()
            {
                // Any outcome, faults included, ends the modal loop; the error itself is observed
                // later by GetResult in Run.
                try { await operation.ConfigureAwait(false); }
                catch (Exception) { }
                if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished) { return; }
                try
                {
                    await Dispatcher.InvokeAsync(CloseAfterImport);
                }
                catch (OperationCanceledException) { }
                catch (Exception closeFailure)
                {
                    TELVIBEX.Core.Diagnostics.HardwareRuntimeLog.Write("StepImport.DialogCloseFailed", closeFailure.ToString());
                }
            }

            // Not awaited, because ShowDialog below blocks until this continuation closes the
            // window.
            _ = CloseWhenOperationCompletesAsync();
            Exception? uiFailure = null;
            try
            {
                ShowDialog();
                // If the dialog ended before the task did, cancellation is requested and GetResult
                // then waits for the task to stop.
                if (!operation.IsCompleted) { cancellation.Cancel(); }
                var result = operation.GetAwaiter().GetResult();
                // A read that returned normally after cancellation still counts as cancelled.
                cancellation.Token.ThrowIfCancellationRequested();
                return result;
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                uiFailure = ex;
                throw;
            }
            finally
            {
                // Waits for the background task before the token source is disposed; cleanup
                // errors are only logged when another exception is already propagating.
                if (!operation.IsCompleted)
                {
                    cancellation.Cancel();
                    try { operation.GetAwaiter().GetResult(); }
                    catch (OperationCanceledException) { }
                    catch (Exception cleanupFailure) when (uiFailure is not null)
                    {
                        TELVIBEX.Core.Diagnostics.HardwareRuntimeLog.Write("StepImport.CleanupFailed", cleanupFailure.ToString());
                    }
                }
                _cancellation = null;
            }
        }
        finally { cancellation.Dispose(); }
    }

    private void CancelClick(object sender, RoutedEventArgs e)
    {
        CancelImport();
    }

    private void CancelImport()
    {
        _cancellation?.Cancel();
        CancelButton.IsEnabled = false;
        StatusText.Text = TELVIBEX.Resources.Localization.Tr.T("Exchange_StepCancelling");
    }

    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Once dispatcher shutdown has started, the close is let through.
        if (!_allowClose && !Dispatcher.HasShutdownStarted)
        {
            if (_cancellation is not null) { CancelImport(); }
            e.Cancel = true;
        }
    }
}
