/*
 * Shows a modal dialog whose bindings use a caller-supplied view model of any type. OK sets
 * DialogResult true and Close sets it false before closing, so the caller reads the choice from
 * ShowDialog.
 */
using System.Windows;
namespace TELVIBEX.Interaction.Panels.Rotary
{
    public partial class RotaryAdvancedSettingsDialog : Presentation.Dialog
    {
        public object ViewModel { get; }

        public RotaryAdvancedSettingsDialog(object viewModel) : base(null)
        {
            ViewModel = viewModel;
            // The data context is set before InitializeComponent, so XAML bindings resolve against
            // the view model when they are first created.
            DataContext = ViewModel;
            InitializeComponent();
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
