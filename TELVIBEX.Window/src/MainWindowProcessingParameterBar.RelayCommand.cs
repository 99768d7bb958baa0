/*
 * Runs a nested command's stored action when the command is executed, without using the command
 * parameter.
 */
using System.Windows.Input;

namespace TELVIBEX.Window
{
    public partial class MainWindowProcessingParameterBar : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector
    {
        private sealed partial class RelayCommand : ICommand
        {
            public void Execute(object parameter)
            {
                // When no action is stored, executing does nothing.
                _exec?.Invoke();
            }
        }
    }
}
