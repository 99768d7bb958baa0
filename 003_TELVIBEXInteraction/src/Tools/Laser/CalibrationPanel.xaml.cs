using System.Windows.Controls;

namespace TELVIBEX.Interaction.Tools.Laser;

/// <summary>
/// Interaction logic for CalibrationPanel.xaml
/// </summary>
public partial class CalibrationPanel : UserControl
{
    /// <summary>
    /// The constructor only loads the XAML, which declares no content.
    /// </summary>
    public CalibrationPanel()
    {
        InitializeComponent();
    }
}
