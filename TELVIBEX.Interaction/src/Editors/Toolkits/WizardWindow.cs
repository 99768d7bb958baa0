using System.Windows;

namespace TELVIBEX.Interaction.Editors.Toolkits;

public partial class WizardWindow : Window {
    /// <summary>
    /// The calibration wizard over its CalibrationWizardViewModel (the DataContext): the stages,
    /// Back and Next, and the page of the current stage.
    /// </summary>
    public WizardWindow() {
        InitializeComponent();
    }
}
