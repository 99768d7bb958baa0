/*
 * Shows the time and length estimates returned by a supplied async function, first when the dialog
 * has loaded and again whenever the scope toggle changes. Each run increments _request, cancels
 * the previous token and applies its result only if it is still the latest request and the dialog
 * is still open. Closing the dialog cancels whatever run is pending.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Threading;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window
{
    public partial class ProcessingEstimateDialog : TELVIBEX.Presentation.Dialog
    {
        private readonly Func<bool, CancellationToken, Task<DocumentProcessingEstimate>> _estimate;
        private CancellationTokenSource _pending;
        private bool _loaded, _closed;
        /// <summary>
        /// Increases on each run; a run's results are shown only while its captured number still
        /// equals this field.
        /// </summary>
        private int _request;

        internal ProcessingEstimateDialog(Func<bool, CancellationToken, Task<DocumentProcessingEstimate>> estimate)
            : base(null)
        {
            _estimate = estimate;
            InitializeComponent();
            // Transform aggregation can show the modal while the parent main-thread
            // synchronous work still owns its frame; start after this value edit.
            Loaded += (_, _) =>
            {
                _loaded = true;
                UpdateEstimate();
            };
            Closed += (_, _) =>
            {
                _closed = true;
                _pending?.Cancel();
            };
        }

        private void Scope_OnChanged(object sender, System.Windows.RoutedEventArgs e)
        {
            // Changes that arrive before Loaded are ignored; the Loaded handler performs the first
            // run.
            if (_loaded)
                UpdateEstimate();
        }

        private async void UpdateEstimate()
        {
            var request = ++_request;
            _pending?.Cancel();
            using var pending = new CancellationTokenSource();
            try
            {
                _pending = pending;
                TimeValue.Text = LengthValue.Text = "—";
                StatusText.Text = WorkbookToolsText.T("Calculating");
                try
                {
                    // Yielding at Background priority lets the "—" and calculating text render
                    // before the estimate starts.
                    await Dispatcher.Yield(DispatcherPriority.Background);
                    var value = await _estimate(SelectedObjects.IsChecked == true, pending.Token);
                    // Example: two quick toggles start requests 1 and 2; when request 1 finishes,
                    // _request is already 2, so its values are dropped.
                    if (_closed || request != _request)
                        return;
                    TimeValue.Text = value.Seconds.ToString("0.000", CultureInfo.CurrentCulture);
                    LengthValue.Text = value.TotalLengthMm.ToString("0.000", CultureInfo.CurrentCulture);
                    StatusText.Text = value.HasExternalIo
                        ? WorkbookToolsText.T("ExternalWaitExcluded") : "";
                }
                // A newer toggle/close cancels the previous evaluation and must not
                // overwrite the current request or report the cancellation as failure.
                catch (OperationCanceledException) when (pending.IsCancellationRequested)
                {
                }
                catch (Exception exception)
                {
                    // Failures are shown only for the latest request while the dialog is open, so
                    // a stale run can't overwrite newer status.
                    if (!_closed && request == _request)
                        StatusText.Text = OperatorErrorText.Format(
                            exception, WorkbookToolsText.T("EstimateFailed"));
                }
            }
            finally
            {
                // Clears _pending only if no newer run has replaced it; the using statement then
                // disposes this run's token source.
                if (ReferenceEquals(_pending, pending)) _pending = null;
            }
        }
    }
}
