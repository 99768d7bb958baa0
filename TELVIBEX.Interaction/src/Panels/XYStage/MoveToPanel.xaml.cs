/*
 * Code-behind for a small panel hosted in a window. The Move button sets Confirmed and closes the
 * host, setting DialogResult when the host is modal. The Close button only closes the host and
 * leaves Confirmed false.
 */
using System.Windows;
using System.Windows.Controls;

namespace TELVIBEX.Interaction.Panels.XYStage;

/// <summary>
/// Move To 子面板。
/// </summary>
public partial class MoveToPanel : UserControl
{
    /// <summary>
    /// 用户是否已确认移动。
    /// </summary>
    public bool Confirmed { get; private set; }

    public MoveToPanel()
    {
        InitializeComponent();
    }

    /// <summary>确认移动：设置结果并关闭宿主窗口。</summary>
    private void Move_Click(object sender, RoutedEventArgs e)
    {
        // Set before the window closes, so a caller reading Confirmed after closing sees true
        // whether the host was modal or not.
        Confirmed = true;
        var window = Window.GetWindow(this);
        if (window is null)
            return;
        try
        {
            window.DialogResult = true;
        }
        catch (System.InvalidOperationException)
        {
            // Window was opened with Show, not ShowDialog.
            window.Close();
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Window.GetWindow(this)?.Close();
    }
}
