using System.Windows.Input;
using TELVIBEX.Interaction;

namespace TELVIBEX.Window;

public partial class MainWindow
{
    /// <summary>The standard toolbar's document buttons (MainWindowStandardToolbar.xaml) run these commands.</summary>
    public static ICommand CommandDocNew => AppCommands.CreateNewDocument;

    public static ICommand CommandDocImport => ExchangeCommands.ImportFileToModel;

    /// <summary>Replaces the selected object with the geometry of a file.</summary>
    public static ICommand CommandDocReplace => ExchangeCommands.ReplaceSelectedWithFile;

    public static ICommand CommandDocSave => DocumentCommands.SaveModel;
}
