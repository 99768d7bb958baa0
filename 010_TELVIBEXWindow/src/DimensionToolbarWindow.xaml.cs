using System.Windows;

namespace TELVIBEX.Window;

public partial class DimensionToolbarWindow : System.Windows.Window
{
    /// <summary>
    /// Does nothing beyond loading its empty XAML.
    /// </summary>
    public DimensionToolbarWindow()
    {
        InitializeComponent();
    }
}
