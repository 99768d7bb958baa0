/*
 * Code-behind for a WPF control that saves its view model's state whenever the panel closes or
 * hands off to another panel. Button handlers save, close the hosting window, and may run a
 * toolbox command; unloading saves once more and disposes the view model.
 */
using System.Windows;
using System.Windows.Controls;

namespace TELVIBEX.Interaction.Panels.XYStage;

public partial class XYStagePanel : UserControl
{
    public XYStagePanel()
    {
        InitializeComponent();
        // Closing the window removes this control from the tree, so this cleanup also runs after
        // each button handler.
        Unloaded += _OnUnloaded;
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        var vm = DataContext as XYStagePanelViewModel;
        vm?.SaveState();
        
        // 关闭所在的Window
        Window.GetWindow(this)?.Close();
    }

    private void ShowRotary_Click(object sender, RoutedEventArgs e)
    {
        // 保存XY缩放状态
        var vm = DataContext as XYStagePanelViewModel;
        vm?.SaveState();
        
        //打开旋转轴变更指令
        Window.GetWindow(this)?.Close();
        // Runs only after the host window is closed, so the new panel opens without this one still
        // shown.
        ToolboxCommands.ShowRotaryControlPanel.Execute(null);
    }

    private void ShowZAxis_Click(object sender, RoutedEventArgs e)
    {
        // 保存XY缩放状态
        var vm = DataContext as XYStagePanelViewModel;
        vm?.SaveState();
        
        //打开Z轴变更指令
        Window.GetWindow(this)?.Close();
        ToolboxCommands.ShowZAxisControlPanel.Execute(null);
    }
    
    private void _OnUnloaded(object sender, RoutedEventArgs e)
    {
        var vm = DataContext as XYStagePanelViewModel;
        vm?.SaveState();
        // Disposal comes after saving, so the state is read before the view model is torn down.
        vm?.Dispose();
    }
    
    private void ValueEditBox_TextChanged(object sender, TextChangedEventArgs e)
    {
    }
}
