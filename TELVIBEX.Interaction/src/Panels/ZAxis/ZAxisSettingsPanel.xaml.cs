/*
 * Code-behind for the Z-axis settings panel; it only loads its XAML.
 */
using System.Windows.Controls;

namespace TELVIBEX.Interaction.Panels.ZAxis;

/// <summary>
/// ZAxis 运动参数设置面板
/// </summary>
public partial class ZAxisSettingsPanel : UserControl
{
    public ZAxisSettingsPanel()
    {
        InitializeComponent();
    }
}
