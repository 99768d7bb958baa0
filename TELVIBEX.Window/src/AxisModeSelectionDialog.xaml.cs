/*
 * Modal card chooser that records which axis mode or function the user picked in SelectedMode and
 * closes with DialogResult true. The constructor receives the caller's current state flags and
 * uses them to size the window, enable or hide the cards, and highlight the active mode's card.
 * Each click handler checks that its card is enabled before setting SelectedMode and closing.
 * After ShowDialog returns true, the caller reads SelectedMode. Cancel leaves it at None.
 */
using TELVIBEX.Presentation;
using System.Windows;
using System.Windows.Controls;
using UiLocalization = TELVIBEX.Resources.Localization.Tr;

namespace TELVIBEX.Window;

/// <summary>
/// 轴模式选择对话框
/// 一键功能墙，点击一个功能区卡片即切换工作方式
/// </summary>
public partial class AxisModeSelectionDialog: Dialog
{
    public enum AxisMode
    {
        None,
        ExtensionAxis25D,
        Rotary,
        TiledMarking,
        XYControl,
        AxisSettings,
        MultiHeadLayout,
        HideTiling,
        ExitActiveMode,
        ThreeD,
        EnableTiling,
        LargeField,
        Crystal
    }

    /// <summary>
    /// Stays None when the dialog is cancelled or closed, so callers should act on it only after a
    /// true DialogResult.
    /// </summary>
    public AxisMode SelectedMode { get; private set; } = AxisMode.None;
    /// <summary>
    /// Captured once at construction; Tiling_Click and HideTiling_Click read this value, not live
    /// state.
    /// </summary>
    private readonly bool _tilingEnabled;

    /// <summary>
    /// All flags false: the tiling sub-cards are collapsed, no card is highlighted and the exit
    /// button is hidden.
    /// </summary>
    public AxisModeSelectionDialog()
        : this(false, false, false)
    {
    }

    public AxisModeSelectionDialog(bool extensionActive, bool rotaryActive, bool operationActive,
        bool threeDActive = false, bool tilingEnabled = false, bool multiHeadEnabled = false,
        bool crystalActive = false)
        : base(null)
    {
        InitializeComponent();
        // 对话框尺寸按显示器实际工作区（扣除任务栏）动态夹值，
        // 保证 100% 缩放下在低分辨率显示器上也完整显示，可用 ✕ 或「取消」关闭。
        var workArea = DpiScaleHelper.GetMonitorWorkAreaAtDefaultScale(MainWindow.Current);
        // Leaves a 32-pixel margin, and Math.Max keeps the limit at least 1 on a tiny work area;
        // e.g. a 1366×728 area gives MaxWidth 1334 and MaxHeight 696, so both sizes stay at 520.
        MaxWidth = Math.Max(1, workArea.Width - 32);
        MaxHeight = Math.Max(1, workArea.Height - 32);
        Width = Math.Min(520, MaxWidth);
        Height = Math.Min(520, MaxHeight);
        _tilingEnabled = tilingEnabled;
        var noneActive = !extensionActive && !rotaryActive;

        // A running operation disables every primary card, so no mode can change mid-operation.
        ExtensionEntry.IsEnabled = CrystalEntry.IsEnabled = RotaryEntry.IsEnabled = TilingEntry.IsEnabled = !operationActive;
        // Tiling sub-functions need tiling on, neither extension nor rotary active, and no running
        // operation.
        TilingLaunchEntry.IsEnabled = XYEntry.IsEnabled = AxisSettingsEntry.IsEnabled = tilingEnabled && noneActive && !operationActive;
        DisableTilingEntry.IsEnabled = tilingEnabled && !operationActive;
        foreach (var item in new[]
            {
                TilingLaunchEntry,
                XYEntry,
                AxisSettingsEntry,
                DisableTilingEntry,
            })
        {
            item.Visibility = tilingEnabled ? Visibility.Visible : Visibility.Collapsed;
        }
        // Without this, right-clicking the tiling card could still open the tiling function menu
        // while tiling is off.
        if (!tilingEnabled)
        {
            TilingEntry.ContextMenu = null;
        }

        MultiHeadEntry.IsEnabled = !operationActive;
        LargeFieldEntry.IsEnabled = !operationActive;
        ThreeDEntry.IsEnabled = !operationActive;

        // 当前加工模式的入口加醒目高亮（当前状态提示）
        var activeMode = extensionActive
            ? MarkingWorkspaceMode.Relief
            : rotaryActive
                ? MarkingWorkspaceMode.Rotary
                : tilingEnabled
                    ? MarkingWorkspaceMode.Tiling
                    : multiHeadEnabled
                        ? MarkingWorkspaceMode.MultiHead
                        : threeDActive
                            ? MarkingWorkspaceMode.ThreeD
                            : MarkingWorkspaceMode.None;
        // The activeMode chain above settles conflicts by priority: extension, rotary, tiling,
        // multi-head, then 3D. For example, extension plus tiling highlights only the Relief card.
        switch (activeMode)
        {
            case MarkingWorkspaceMode.Relief:
                // Crystal shares the Relief mode and only changes which card and badge are
                // highlighted.
                MarkCurrent(crystalActive ? CrystalEntry : ExtensionEntry,
                    crystalActive ? CrystalCurrent : ExtensionCurrent);
                break;
            case MarkingWorkspaceMode.Rotary:
                MarkCurrent(RotaryEntry, RotaryCurrent);
                break;
            case MarkingWorkspaceMode.Tiling:
                MarkCurrent(TilingEntry, TilingCurrent);
                break;
            case MarkingWorkspaceMode.MultiHead:
                MarkCurrent(MultiHeadEntry, MultiHeadCurrent);
                break;
            case MarkingWorkspaceMode.ThreeD:
                MarkCurrent(ThreeDEntry, ThreeDCurrent);
                break;
        }
        // The exit button appears only when some mode is active. Its text key comes from the
        // active mode and the crystal flag.
        ExitModeButton.Visibility = activeMode == MarkingWorkspaceMode.None ? Visibility.Collapsed : Visibility.Visible;
        ExitModeButton.Content = UiLocalization.T(MainWindow.MarkingWorkspaceExitKey(activeMode, crystalActive));
    }

    // 选择"平铺加工"入口（未开启时触发它的开启动作）：若平铺已开启则回到加工模式
    private void Tiling_Click(object sender, RoutedEventArgs e)
    {
        // Guards against clicks that still arrive while a running operation has disabled the card.
        if (!TilingEntry.IsEnabled) return;
        SelectedMode = _tilingEnabled ? AxisMode.TiledMarking : AxisMode.EnableTiling;
        DialogResult = true;
    }

    /// <summary>
    /// Resource references, not fixed brushes, so the highlight follows theme resource changes.
    /// </summary>
    private static void MarkCurrent(Button entry, System.Windows.Controls.TextBlock badge)
    {
        entry.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "ChooserCurrentBackground");
        entry.SetResourceReference(System.Windows.Controls.Control.BorderBrushProperty, "ChooserAccent");
        entry.BorderThickness = new Thickness(1.5);
        badge.Visibility = Visibility.Visible;
    }

    // 选择功能区（由各卡片的 Tag 指定对应的加工模式）
    private void Function_Click(object sender, RoutedEventArgs e)
    {
        // Ignores disabled senders, non-string tags, names that don't parse and None. A card
        // tagged "Rotary", for example, yields AxisMode.Rotary.
        if (sender is not FrameworkElement { IsEnabled: true } control
            || control.Tag is not string tag
            || !Enum.TryParse(tag, out AxisMode mode)
            || mode == AxisMode.None)
        {
            return;
        }

        // The click may come from the tiling context menu, so the menu is closed before the dialog
        // ends.
        TilingFunctionsMenu.IsOpen = false;
        SelectedMode = mode;
        DialogResult = true;
    }

    // 选择「隐藏平铺」（仅已开启时可执行）
    private void HideTiling_Click(object sender, RoutedEventArgs e)
    {
        if (!_tilingEnabled || !DisableTilingEntry.IsEnabled) return;
        TilingFunctionsMenu.IsOpen = false;
        SelectedMode = AxisMode.HideTiling;
        DialogResult = true;
    }

    // 取消按钮处理
    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Closes the dialog with SelectedMode still None.
        DialogResult = false;
    }

}
