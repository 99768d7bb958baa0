using System;

namespace TELVIBEX.Window;

public partial class MainWindow
{
    /// <summary>Raised as the window's markup finishes loading: its elements reach their fields.</summary>
    private void MainWindowMarkup_Initialized(object sender, EventArgs e) => MainWindowElements.Connect(this);
}
