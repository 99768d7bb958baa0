/*
 * Shows a live, modeless view of the board's digital inputs and the firmware output mirror, with
 * test buttons for each output. BuildRows creates one grid row per pin from BoardIoMap.Current and
 * keeps each row's dot and text controls in lists. A 60 ms DispatcherTimer calls Refresh, which
 * rebuilds the rows when the board model code changes and then paints them from the hardware
 * service. Test clicks go through DriveOutput or PulseOutput, which take a lease from
 * LaserOperationLaunchGate and recheck the service state before writing a GPIO output.
 * ShowOrActivate keeps at most one window open through the static _instance field.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Color = System.Windows.Media.Color;
using System.Windows.Shapes;
using System.Windows.Threading;
using TELVIBEX.Common;
using TELVIBEX.Core.Laser;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Resources.Localization;

// IO 调试窗。
//
// 输入线显示板件 DI 全端口掩码的读回，输出线显示固件输出镜像，两者并排放。
// 断开/假死时置灰或压暗。测试按钮走 gate 互斥；窗口只读输出状态，从不自行解释。
namespace TELVIBEX.Window
{
    public partial class IoStateWindow : System.Windows.Window
    {
        // 无模态单例：已开着则置前。
        private static IoStateWindow? _instance;

        /// <summary>
        /// Opens the window or brings the existing one forward. If Activate throws, the stale
        /// reference is dropped and a new window is created. The Closed handler clears _instance so
        /// the next call builds a fresh one.
        /// </summary>
        public static void ShowOrActivate(System.Windows.Window? owner)
        {
            if (_instance != null)
            {
                try { _instance.Activate(); return; }
                catch { _instance = null; }
            }
            _instance = new IoStateWindow { Owner = owner };
            _instance.Closed += (_, _) => _instance = null;
            _instance.Show();
        }

        /// <summary>
        /// HighBrush fills the dot for a set bit and LowBrush for a clear bit. DeadBrush is used
        /// when no usable value is known: not connected, never read, or the shadow bit is not
        /// valid.
        /// </summary>
        private static readonly Brush HighBrush = new SolidColorBrush(Color.FromRgb(0x2E, 0xCC, 0x40));
        private static readonly Brush LowBrush = new SolidColorBrush(Color.FromRgb(0xBB, 0xBB, 0xBB));
        private static readonly Brush DeadBrush = new SolidColorBrush(Color.FromRgb(0xE0, 0xE0, 0xE0));

        /// <summary>
        /// Drives the polling loop. It is stopped on Closed so Refresh no longer runs after the
        /// window goes away.
        /// </summary>
        private readonly DispatcherTimer _timer;
        // 行表按板型建一次（BoardModelCode 切换时重建）。
        private int _builtForBoardCode;
        // 见过一次真实读回后，断开时保留末值并压暗（见 Refresh）。
        private bool _hadGoodRead;

        /// <summary>
        /// Read on every use rather than cached, so each refresh and each click sees the current
        /// service instance or null.
        /// </summary>
        private static ILaserHardwareService? SvcOrNull => LaserHardwareServiceFactory.InstanceOrNull;

        /// <summary>
        /// Keeps the controls of one output row so Refresh can repaint them and toggle its three
        /// buttons. Idx is the output bit tested against the shadow value and the valid mask.
        /// </summary>
        private sealed class OutputRow
        {
            public int Idx;
            public Ellipse Dot = null!;
            public TextBlock Level = null!;
            public Button High = null!, Low = null!, Pulse = null!;
        }

        // bit → 指示灯, 文字
        private readonly List<(int Bit, Ellipse Dot, TextBlock Level)> _inputRows = new();
        private readonly List<OutputRow> _outputRows = new();

        /// <summary>
        /// Rows are built before the first Refresh so its loops have controls to paint. The
        /// immediate Refresh call fills the window without waiting for the first 60 ms tick.
        /// </summary>
        public IoStateWindow()
        {
            InitializeComponent();
            BuildRows();
            _timer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(60) };
            _timer.Tick += (_, _) => Refresh();
            _timer.Start();
            Closed += (_, _) => _timer.Stop();
            Refresh();
        }

        /// <summary>
        /// Clears the panels and the row lists together so the lists always match the controls on
        /// screen. It records the board code so Refresh rebuilds only when that code changes.
        /// </summary>
        private void BuildRows()
        {
            _builtForBoardCode = LaserDeviceState.BoardModelCode;
            InputRows.Children.Clear();
            OutputRows.Children.Clear();
            _inputRows.Clear();
            _outputRows.Clear();
            var map = BoardIoMap.Current;
            foreach (var p in map.Inputs)
            {
                var (dot, level) = AddInputRow(p.Name, p.Bit);
                _inputRows.Add((p.Bit, dot, level));
            }
            foreach (var p in map.Outputs)
            {
                _outputRows.Add(AddOutputRow(p.Name, p.Bit));
            }
        }

        // ---- 行（输入/输出共用 Grid：名称、位号、指示灯、文字，输出另加三列按钮）----

        private (Ellipse Dot, TextBlock Level) AddInputRow(string name, int bit)
        {
            var grid = NewRowGrid(withButtons: false);
            var (dot, level) = FillCommonCells(grid, name, $"bit{bit}", $"IoInput{bit}");
            InputRows.Children.Add(grid);
            return (dot, level);
        }

        private OutputRow AddOutputRow(string name, int idx)
        {
            var grid = NewRowGrid(withButtons: true);
            var (dot, level) = FillCommonCells(grid, name, $"idx{idx}", $"IoOutput{idx}");
            var row = new OutputRow { Idx = idx, Dot = dot, Level = level };
            // Each button captures idx, so a click acts on this row's output. Columns 4 to 6 match
            // the three Auto columns that NewRowGrid adds for rows with buttons.
            row.High = MakeTestBtn(Tr.T("IoTest_SetHigh"), 4, $"IoOutput{idx}High", () => DriveOutput(idx, true));
            row.Low = MakeTestBtn(Tr.T("IoTest_SetLow"), 5, $"IoOutput{idx}Low", () => DriveOutput(idx, false));
            row.Pulse = MakeTestBtn(Tr.T("IoTest_Pulse"), 6, $"IoOutput{idx}Pulse", () => PulseOutput(idx));
            grid.Children.Add(row.High);
            grid.Children.Add(row.Low);
            grid.Children.Add(row.Pulse);
            OutputRows.Children.Add(grid);
            return row;
        }

        private static Grid NewRowGrid(bool withButtons)
        {
            var g = new Grid { Margin = new Thickness(2, 3, 2, 3) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(52) });        // 名称
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(44) });        // 位号
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });        // 灯
            // Column 3 holds the level text. In output rows it is a fixed 34 px, leaving room for
            // the buttons after it; in input rows it is a star column that fills the remaining
            // width.
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(withButtons ? 34 : 1, withButtons ? GridUnitType.Pixel : GridUnitType.Star) });
            if (withButtons)
            {
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            }
            return g;
        }

        // 名称/bit/灯/文字四格（列 0,1,2,3）。automation id 挂在名称/位号/文字上供自动化读。
        private static (Ellipse Dot, TextBlock Level) FillCommonCells(Grid grid, string name, string bitLabel, string automationPrefix)
        {
            var nameTb = new TextBlock { Text = name, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(nameTb, 0);
            var bitTb = new TextBlock { Text = bitLabel, Foreground = Brushes.Gray, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(bitTb, 1);
            // New dots start with DeadBrush and "-" text, the same look Refresh uses for an
            // unknown state, until a refresh paints real values.
            var dot = new Ellipse { Width = 13, Height = 13, Fill = DeadBrush, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(dot, 2);
            var level = new TextBlock { Text = "-", VerticalAlignment = VerticalAlignment.Center };
            AutomationProperties.SetAutomationId(nameTb, automationPrefix + "Name");
            AutomationProperties.SetAutomationId(bitTb, automationPrefix + "Index");
            AutomationProperties.SetAutomationId(level, automationPrefix + "Level");
            Grid.SetColumn(level, 3);
            grid.Children.Add(nameTb);
            grid.Children.Add(bitTb);
            grid.Children.Add(dot);
            grid.Children.Add(level);
            return (dot, level);
        }

        private static Button MakeTestBtn(string text, int column, string automationId, Action onClick)
        {
            var b = new Button { Content = text, MinWidth = 40, Margin = new Thickness(3, 0, 0, 0), Padding = new Thickness(4, 1, 4, 1), VerticalAlignment = VerticalAlignment.Center };
            AutomationProperties.SetAutomationId(b, automationId);
            Grid.SetColumn(b, column);
            // The click only invokes the given action. Enabling and disabling the button is done
            // by SetTestEnabled from Refresh.
            b.Click += (_, _) => onClick();
            return b;
        }

        // ---- 测试按钮（置灰的主体已由 Refresh 里的 SetTestEnabled 负责；纵深再查一遍）----

        private void DriveOutput(int idx, bool high)
        {
            var svc = SvcOrNull;
            if (svc == null) return;
            // A failed TryAcquire means another operation holds the gate, so nothing is written
            // and the busy text is shown.
            if (!LaserOperationLaunchGate.TryAcquire(Tr.F("IoState_OutputTestOperation", idx), out IDisposable? lease))
            {
                ConnStateText.Text = Tr.T("IoTest_BusyMarking");
                return;
            }

            // The using block releases the lease after the write, including when the state check
            // returns early or an exception is caught.
            using (lease)
            {
                try
                {
                    // State is checked again after taking the lease because the buttons' enabled
                    // state may be up to one timer tick old.
                    if (!CanTestOutput(svc)) { ConnStateText.Text = Tr.T("IoTest_BusyMarking"); return; }
                    if (!svc.SetGpioOutput(idx, high)) ConnStateText.Text = Tr.T("IoTest_DriveFailed");
                }
                catch (Exception ex) { ConnStateText.Text = OperatorErrorText.Format(ex); }
            }

            // Repaints at once so the new shadow value shows without waiting for the timer.
            Refresh();
        }

        /// <summary>
        /// Sets the output high, waits 300 ms without blocking the UI thread, then sets it low, all
        /// under one gate lease. If the high write fails, the low write is skipped. The finally
        /// block releases the lease on every path, including early returns and exceptions.
        /// </summary>
        private async void PulseOutput(int idx)
        {
            var svc = SvcOrNull;
            if (svc == null) return;
            if (!LaserOperationLaunchGate.TryAcquire(Tr.F("IoState_OutputPulseOperation", idx), out IDisposable? operationLease))
            {
                ConnStateText.Text = Tr.T("IoTest_BusyMarking");
                return;
            }

            try
            {
                if (!CanTestOutput(svc)) { ConnStateText.Text = Tr.T("IoTest_BusyMarking"); return; }
                if (!svc.SetGpioOutput(idx, true)) { ConnStateText.Text = Tr.T("IoTest_DriveFailed"); return; }
                // Repaints during the wait so the high state can be seen before it is cleared.
                Refresh();
                await System.Threading.Tasks.Task.Delay(300);
                if (!svc.SetGpioOutput(idx, false)) ConnStateText.Text = Tr.T("IoTest_DriveFailed");
            }
            catch (Exception ex)
            {
                ConnStateText.Text = OperatorErrorText.Format(ex);
            }
            finally
            {
                operationLease.Dispose();
            }

            Refresh();
        }

        /// <summary>
        /// True only when the service exists, is live-connected, and none of processing, the mark
        /// loop, the red light or the test laser is active. Refresh uses the same conditions, plus
        /// the gate, to enable the buttons.
        /// </summary>
        private static bool CanTestOutput(ILaserHardwareService? service)
            => service != null
               && service.IsConnectedLive
               && !service.IsProcessing
               && !service.MarkLoopBusy
               && !service.IsRedLightRunning
               && !service.IsTestLaserRunning;

        // ---- 刷新 ----

        private void Refresh()
        {
            // Checked before any painting so the row lists match the current board's IO map.
            if (LaserDeviceState.BoardModelCode != _builtForBoardCode)
            {
                BuildRows();
            }

            var svc = SvcOrNull;
            // The null-conditional comparisons make every flag false when there is no service, so
            // a null svc goes down the not-connected path.
            bool connected = svc?.IsConnectedLive == true;
            bool inputFresh = svc?.IsDigitalInputStateValid == true;
            bool opBusy = svc?.IsProcessing == true || svc?.MarkLoopBusy == true
                          || svc?.IsRedLightRunning == true || (svc?.IsTestLaserRunning == true);
            // Buttons are enabled only when the service is connected, no operation is running, and
            // nothing holds the launch gate.
            bool testsOn = connected && !opBusy && !LaserOperationLaunchGate.IsHeld;

            // When not connected, the buttons are always disabled. After a previous good read the
            // rows are only dimmed and keep their last values; otherwise every row is reset to the
            // dead look.
            if (!connected)
            {
                foreach (var r in _outputRows) SetTestEnabled(r, false);
                if (_hadGoodRead)
                {
                    // 见过好值后断开/假死：整体压暗，末值仍可读；
                    // 从未见过好值则一律置灰。
                    InputRows.Opacity = OutputRows.Opacity = 0.45;
                    ConnStateText.Text = Tr.T("IoState_Stalled");
                    return;
                }
                foreach (var (_, dot, level) in _inputRows) { dot.Fill = DeadBrush; level.Text = "-"; }
                foreach (var r in _outputRows) { r.Dot.Fill = DeadBrush; r.Level.Text = "-"; }
                ConnStateText.Text = Tr.T("IoState_NotConnected");
                return;
            }

            OutputRows.Opacity = 1;
            // Inputs are dimmed when connected but the input state is not valid, while outputs
            // stay at full opacity.
            InputRows.Opacity = inputFresh ? 1 : 0.45;

            // 输入线：读一次全端口掩码，按位显示。
            if (inputFresh)
            {
                // Set on the first valid read so that later disconnects dim the rows rather than
                // blank them.
                _hadGoodRead = true;
                ushort mask = svc!.ReadDigitalInputState();
                foreach (var (bit, dot, level) in _inputRows)
                {
                    // Example: with mask 0x0005 and bit 2, 4 & 5 = 4, so the row shows high. With
                    // bit 1, 2 & 5 = 0, so it shows low.
                    bool v = (mask & (1 << bit)) != 0;
                    dot.Fill = v ? HighBrush : LowBrush;
                    level.Text = Tr.T(v ? "IoState_High" : "IoState_Low");
                }
            }
            else if (!_hadGoodRead)
            {
                foreach (var (_, dot, level) in _inputRows) { dot.Fill = DeadBrush; level.Text = "-"; }
            }
            // 已见过好值时过期指示灯保留（已压暗）。

            // 输出线：只显示固件控制寄存器的只读观测镜像。绝不能读回 GPIO 或用
            // 输入 DI 兜底，否则会把命令态误报成固件已经确认的物理输出态。
            int val = svc!.GpioOutputShadow;
            // validMask marks which shadow bits hold a value. An output whose bit is clear shows
            // "?" instead of high or low.
            int validMask = svc.GpioOutputShadowValidMask;
            foreach (var r in _outputRows)
            {
                // Example: with validMask 3 and Idx 2, 4 & 3 = 0, so that row shows "?", though
                // its buttons still follow testsOn.
                if ((validMask & (1 << r.Idx)) == 0)
                {
                    r.Dot.Fill = DeadBrush;
                    r.Level.Text = "?";
                    SetTestEnabled(r, testsOn);
                    continue;
                }
                bool v = (val & (1 << r.Idx)) != 0;
                r.Dot.Fill = v ? HighBrush : LowBrush;
                r.Level.Text = Tr.T(v ? "IoState_High" : "IoState_Low");
                SetTestEnabled(r, testsOn);
            }

            // The busy text takes priority. Otherwise the text is empty when inputs are fresh and
            // shows the stalled message when they are not.
            ConnStateText.Text = opBusy || LaserOperationLaunchGate.IsHeld ? Tr.T("IoTest_BusyMarking") : (inputFresh ? "" : Tr.T("IoState_Stalled"));
        }

        private static void SetTestEnabled(OutputRow r, bool on)
        {
            r.High.IsEnabled = on;
            r.Low.IsEnabled = on;
            r.Pulse.IsEnabled = on;
        }
    }
}
