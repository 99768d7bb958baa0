using System.Windows.Controls;

namespace TELVIBEX.Interaction.Tools.Laser;

/// <summary>
/// Interaction logic for CalibrationPanel.xaml
/// </summary>
public partial class CalibrationPanel : UserControl
{
    /// <summary>
    /// The view of a CalibrationViewModel, its DataContext.
    /// </summary>
    public CalibrationPanel()
    {
        InitializeComponent();
    }
}
