using System.Windows;
using System.Windows.Controls;

namespace TELVIBEX.Interaction.Editors.Toolkits;

public partial class ZFocusView : UserControl {
    /// <summary>
    /// This view has no content of its own; only the generated initialisation runs.
    /// </summary>
    public ZFocusView() {
        InitializeComponent();
    }
}
