/*
 * Shows the connected board's model details and serial number, reading them from the shared
 * LaserDeviceState and redrawing whenever that state raises Changed. The handler is attached on
 * Loaded and detached on Unloaded. A button runs a serial read through an injectable delegate with
 * a ten-second timeout, and a flag prevents a second read while one is running. The default
 * delegate asks the active SOLROVIA board for its serial and stores the result in
 * LaserDeviceState.BoardSn. Each failure kind maps to its own localized status message.
 */
using TELVIBEX.Core.Laser;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Laser.Protocol.SOLROVIA;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace TELVIBEX.Window.SystemParameters
{
    public partial class BoardInfoParametersView : UserControl
    {
        /// <summary>
        /// Reader called with a cancellation token; the internal constructor lets another one be
        /// supplied, and the public constructor passes ReadActiveBoardSerialAsync.
        /// </summary>
        private readonly Func<System.Threading.CancellationToken, Task<string>> _readSerial;
        /// <summary>
        /// Source for the read in progress, kept so Unloaded can cancel it; null when no read is
        /// running.
        /// </summary>
        private System.Threading.CancellationTokenSource _serialReadCancellation;
        /// <summary>
        /// Set before the button is disabled and cleared in finally, so a repeated click during a
        /// read returns at once.
        /// </summary>
        private bool _readingSerial;

        /// <summary>
        /// Latest read task, so a caller can await its end; it starts completed, so awaiting it
        /// before any click returns immediately.
        /// </summary>
        internal Task PendingSerialRead { get; private set; } = Task.CompletedTask;

        public BoardInfoParametersView()
            : this(ReadActiveBoardSerialAsync)
        {
        }

        internal BoardInfoParametersView(Func<System.Threading.CancellationToken, Task<string>> readSerial)
        {
            _readSerial = readSerial ?? throw new ArgumentNullException(nameof(readSerial));
            InitializeComponent();
            Loaded += _OnLoaded;
            Unloaded += _OnUnloaded;
        }

        private void _OnLoaded(object sender, RoutedEventArgs e)
        {
            // Removing first means a view loaded again receives each change once, not once per
            // load.
            LaserDeviceState.Changed -= _OnDeviceStateChanged;
            LaserDeviceState.Changed += _OnDeviceStateChanged;
            _Refresh();
        }

        private void _OnUnloaded(object sender, RoutedEventArgs e)
        {
            LaserDeviceState.Changed -= _OnDeviceStateChanged;
            // Signals the token of a running read, if any; the read then ends in
            // ReadSerialCoreAsync's catch and finally blocks.
            _serialReadCancellation?.Cancel();
        }

        private static async Task<string> ReadActiveBoardSerialAsync(System.Threading.CancellationToken ct)
        {
            var manager = LaserHardwareServiceFactory.BoardManager;
            var board = manager.ActiveBoard
                ?? throw new InvalidOperationException("No active board.");
            // Only a live SOLROVIA connection can be asked for its serial. The
            // InvalidOperationException is shown as "unavailable".
            if (board.Service is not SOLROVIALaserHardwareService service || !service.IsConnectedLive)
                throw new InvalidOperationException("No active SOLROVIA board.");

            string serial;
            try { serial = await service.ReadProductSerialNumberAsync(ct); }
            catch
            {
                // Clears the stored serial only when the failed board is still active and has lost
                // its live link, so a failure does not wipe the serial of a board that replaced
                // it.
                if (ReferenceEquals(board, manager.ActiveBoard) && !service.IsConnectedLive)
                    LaserDeviceState.BoardSn = string.Empty;
                throw;
            }
            // If the active board changed while awaiting, the serial belongs to a board no longer
            // current, so BoardSn is left as is and the view shows "unavailable".
            if (!ReferenceEquals(board, manager.ActiveBoard))
                throw new InvalidOperationException("The active board changed during the read.");
            LaserDeviceState.BoardSn = serial;
            return serial;
        }

        private async void ReadSerial_OnClick(object sender, RoutedEventArgs e)
        {
            if (_readingSerial) return;
            // Stored before awaiting, so PendingSerialRead points at this read while it is still
            // running.
            PendingSerialRead = ReadSerialCoreAsync();
            await PendingSerialRead;
        }

        private async Task ReadSerialCoreAsync()
        {
            _readingSerial = true;
            ReadSerialButton.IsEnabled = false;
            ReadSerialButton.Content = TELVIBEX.Resources.Localization.Tr.T("Board_ReadingSerial");
            SerialReadStatus.Text = TELVIBEX.Resources.Localization.Tr.T("Board_ReadingSerial");
            // The token cancels after ten seconds, giving the OperationCanceledException path
            // below.
            using var cancellation = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(10));
            try
            {
                // Set inside try so that finally always clears it; the using declaration disposes
                // the source once the method ends.
                _serialReadCancellation = cancellation;
                var serial = await _readSerial(cancellation.Token);
                // A blank or whitespace serial shows "-" with the "empty" status instead of blank
                // text.
                SnText.Text = string.IsNullOrWhiteSpace(serial) ? "-" : serial;
                SerialReadStatus.Text = TELVIBEX.Resources.Localization.Tr.T(
                    string.IsNullOrWhiteSpace(serial)
                        ? "Board_SerialEmpty"
                        : "Board_SerialReadComplete");
            }
            catch (OperationCanceledException)
            {
                // SnText keeps its previous value on cancellation, unlike the two failure cases
                // below.
                SerialReadStatus.Text = TELVIBEX.Resources.Localization.Tr.T("Board_SerialReadCancelled");
            }
            catch (InvalidOperationException)
            {
                // Covers no active board, no live SOLROVIA link and a board change during the
                // read.
                SnText.Text = "-";
                SerialReadStatus.Text = TELVIBEX.Resources.Localization.Tr.T("Board_SerialReadUnavailable");
            }
            catch
            {
                SnText.Text = "-";
                SerialReadStatus.Text = TELVIBEX.Resources.Localization.Tr.T("Board_SerialReadFailed");
            }
            finally
            {
                _serialReadCancellation = null;
                _readingSerial = false;
                ReadSerialButton.IsEnabled = true;
                ReadSerialButton.Content = TELVIBEX.Resources.Localization.Tr.T("Board_ReadSerial");
            }
        }

        private void BoardTools_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Modal dialog owned by the window holding this view; an InvalidOperationException
                // while it opens is logged and its message shown in the status line.
                new Cc3dBoardToolsDialog
                {
                    Owner = System.Windows.Window.GetWindow(this)
                }.ShowDialog();
            }
            catch (InvalidOperationException exception)
            {
                TELVIBEX.Core.Diagnostics.HardwareRuntimeLog.Write(
                    "CC3D.BoardTools.OpenUnavailable", exception: exception);
                SerialReadStatus.Text = exception.Message;
            }
        }

        private void _OnDeviceStateChanged()
        {
            try
            {
                // The refresh is queued on this control's dispatcher instead of running inside the
                // Changed handler; any exception from queuing it is swallowed.
                Dispatcher.BeginInvoke(new Action(_Refresh));
            }
            catch { }
        }

        private void _Refresh()
        {
            int code = LaserDeviceState.BoardModelCode;
            string sn = LaserDeviceState.BoardSn;
            string model = LaserDeviceState.BoardModel;

            // A non-negative code fills every field from BoardModelInfo, preferring a stored model
            // name; a model name without a code fills only the name and shows dashes elsewhere;
            // otherwise the grid hides and the not-connected hint appears.
            if (code >= 0)
            {
                ModelText.Text = string.IsNullOrEmpty(model)
                    ? BoardModelInfo.ModelName(code) : model;
                // Upper-case hex padded to three digits, e.g. 26 gives "0x01A".
                CodeText.Text = $"0x{code:X3}";
                SeriesText.Text = BoardModelInfo.Series(code);
                RotaryText.Text = BoardModelInfo.HasRotary(code)
                    ? TELVIBEX.Resources.Localization.Tr.T("Board_HasRotary")
                    : TELVIBEX.Resources.Localization.Tr.T("Common_None");
                LaserText.Text = BoardModelInfo.Laser(code);
                VoltageText.Text = BoardModelInfo.Voltage(code);
                SnText.Text = string.IsNullOrEmpty(sn) ? "-" : sn;
                InfoGrid.Visibility = Visibility.Visible;
                NotConnectedHint.Visibility = Visibility.Collapsed;
            }
            else if (!string.IsNullOrEmpty(model))
            {
                ModelText.Text = model;
                CodeText.Text = "-"; SeriesText.Text = "-"; RotaryText.Text = "-";
                LaserText.Text = "-"; VoltageText.Text = "-"; SnText.Text = "-";
                InfoGrid.Visibility = Visibility.Visible;
                NotConnectedHint.Visibility = Visibility.Collapsed;
            }
            else
            {
                InfoGrid.Visibility = Visibility.Collapsed;
                NotConnectedHint.Visibility = Visibility.Visible;
            }
        }
    }
}
