using System.Windows;
using System.Windows.Controls;

namespace TELVIBEX.Interaction.Editors.Toolkits;

public partial class ZFocusView : UserControl {
    /// <summary>
    /// The view of a ZFocusViewModel, its DataContext: the focus samples and their fit.
    /// </summary>
    public ZFocusView() {
        InitializeComponent();
    }
}
