using System.Windows;

namespace TELVIBEX.Interaction.Editors.Toolkits;

public partial class WizardWindow : Window {
    /// <summary>
    /// This window has no content of its own; only the generated initialisation runs.
    /// </summary>
    public WizardWindow() {
        InitializeComponent();
    }
}
