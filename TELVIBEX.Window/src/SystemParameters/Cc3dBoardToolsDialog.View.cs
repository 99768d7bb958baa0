/*
 * Builds the board tools window in code from the helper factories Text, Choices, Input, Button,
 * Row and Page, and wires each button to its click handler. The injected execute delegate and the
 * optional draft path are kept in fields for those handlers. After the layout is complete, the
 * saved date draft is restored and the offline draft summary is refreshed.
 */
#nullable enable
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using TELVIBEX.Laser.Protocol.CC3D;

namespace TELVIBEX.Window.SystemParameters;

/// <summary>
/// The board tools' view: one tab each for the clock, the offline tasks, the PDM divider, the
/// analog calibration nodes and the offline date text, a status line and a close button. The
/// choices follow the board's ranges: task slots 0–15, text slots 0–7, PDM channels 1–3, analog
/// tables 0–2 with nodes 0–10.
/// </summary>
internal sealed partial class Cc3dBoardToolsDialog
{
    /// <summary>
    /// The constructor is private, so only code inside this class can create the dialog.
    /// </summary>
    private Cc3dBoardToolsDialog(
        Func<Func<CC3DBoardToolsSession, CancellationToken, Task>, bool, CancellationToken, Task> execute, string? draftPath)
    {
        // execute is required and a null one throws at once. draftPath may be null.
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _draftPath = draftPath;
        Title = "板卡工具";
        Width = 640;
        Height = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // The status line and draft summary start empty, while the three readouts show a dash
        // until something is read.
        _status = Text("");
        _rtc = Text("—");
        _offline = Text("—");
        _pdm = Text("—");
        _draftSummary = Text("");
        _slot = Choices(0, 15);
        _channel = Choices(1, 3);
        _table = Choices(0, 2);
        _node = Choices(0, 10);
        _limit = Input("0");
        _divider = Input("1");
        _raw = Input("0");
        _textSlot = Choices(0, 7);
        _dateTaskSlot = Choices(0, 15);
        // The keep-layout option starts disabled and cannot be checked until other code enables
        // it.
        _keepDateLayout = new CheckBox { Content = "保留板卡当前文字排版", IsEnabled = false, Margin = new Thickness(0, 6, 0, 6) };
        _dateFormat = new ComboBox { Width = 200, Margin = new Thickness(0, 0, 8, 0) };
        _dateTemplate = Input("%Y-%2M-%2D");
        _datePrefix = Input("");
        _dateSuffix = Input("");
        _dateHeight = Input("2");
        _dateField = Input("");
        _dateSample = Text("");
        _dateCurrent = Text("");
        _tabs = new TabControl();

        var clock = Page("时钟");
        clock.Children.Add(_rtc);
        clock.Children.Add(Row("", Button("读取", ReadRtcClick), Button("与电脑同步", SetRtcClick)));

        var offline = Page("脱机任务");
        offline.Children.Add(_offline);
        offline.Children.Add(Row("任务槽", _slot, Button("选择", SelectSlotClick), Button("读取", ReadOfflineClick)));
        offline.Children.Add(Row("加工次数上限", _limit, Button("设置", SetWorkLimitClick)));
        offline.Children.Add(_draftSummary);
        // Unlike the other buttons, the two draft buttons are kept in fields so they can be
        // reached outside this constructor.
        _recoverDraftButton = Button("恢复未确认草稿", RecoverDraftClick);
        _discardDraftButton = Button("丢弃电脑草稿", DiscardDraftClick);
        offline.Children.Add(Row("", Button("下发并布防", SendAndArmClick), Button("撤防", DisarmClick),
            _recoverDraftButton, _discardDraftButton));

        var pdm = Page("PDM");
        pdm.Children.Add(_pdm);
        pdm.Children.Add(Row("通道", _channel, Button("读取", ReadPdmClick)));
        pdm.Children.Add(Row("分频", _divider, Button("设置", SetPdmClick)));

        var analog = Page("模拟量校准");
        analog.Children.Add(Row("表", _table));
        analog.Children.Add(Row("节点", _node));
        analog.Children.Add(Row("原始码", _raw, Button("写入", SetNodeClick)));

        AddDatePage();

        var root = new DockPanel { Margin = new Thickness(8) };
        var bottom = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
        var close = Button("关闭", CloseClick);
        // The close button is docked right and added before the status line, so the status, as the
        // last child, fills the remaining width.
        DockPanel.SetDock(close, Dock.Right);
        bottom.Children.Add(close);
        bottom.Children.Add(_status);
        // The bottom bar is docked first and the tab control is added last, so the tabs fill the
        // space above the bar.
        DockPanel.SetDock(bottom, Dock.Bottom);
        root.Children.Add(bottom);
        root.Children.Add(_tabs);
        Content = root;
        Closing += OnClosing;

        // Both calls come after every control exists, so restored values land in built controls
        // and the summary reflects the restored draft.
        RestoreDateDraft();
        UpdateDraftSummary();
    }
}
