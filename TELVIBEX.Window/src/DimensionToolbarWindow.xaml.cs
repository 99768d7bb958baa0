using System.Windows;

namespace TELVIBEX.Window;

public partial class DimensionToolbarWindow : System.Windows.Window
{
    /// <summary>
    /// The floating window of the dimension toolbar (precise move, rotate, skew, mirror, scale).
    /// </summary>
    public DimensionToolbarWindow()
    {
        InitializeComponent();
    }
}
