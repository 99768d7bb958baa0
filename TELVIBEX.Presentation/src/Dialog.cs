using System.ComponentModel;
using System.Windows;

namespace TELVIBEX.Presentation;

/// <summary>
/// The base window of the program's dialogs: modal, centred on its owner, kept out of the task
/// bar. Derived dialogs that bind to themselves raise PropertyChanged through
/// <see cref="RaisePropertyChanged"/>.
/// </summary>
public class Dialog : System.Windows.Window, INotifyPropertyChanged
{
    public Dialog()
        : this(null)
    {
    }

    public Dialog(System.Windows.Window owner)
    {
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        if (owner != null)
            Owner = owner;
    }

    public event PropertyChangedEventHandler PropertyChanged;

    protected void RaisePropertyChanged(string propertyName) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>
    /// Shows the dialog modally and returns true only when it was accepted (DialogResult true).
    /// A dialog created without an owner is owned by the application's active window, or else its
    /// main window, so it opens centred over the program.
    /// </summary>
    public new bool ShowDialog()
    {
        if (Owner == null)
        {
            var application = Application.Current;
            if (application != null && application.Dispatcher.CheckAccess())
            {
                System.Windows.Window owner = application.Windows.OfType<System.Windows.Window>()
                    .FirstOrDefault(window => window.IsActive && window != this) ?? application.MainWindow;
                if (owner != null && owner != this && owner.IsVisible)
                    Owner = owner;
            }
        }
        return base.ShowDialog() == true;
    }
}
