using System.Windows.Input;
using TELVIBEX.Interaction;

namespace TELVIBEX.Window;

public partial class MainWindow
{
    /// <summary>The standard toolbar's document buttons (MainWindowStandardToolbar.xaml) run these commands.</summary>
    public static ICommand CommandDocNew => AppCommands.CreateNewDocument;

    public static ICommand CommandDocImport => ExchangeCommands.ImportFileToModel;

    /// <summary>Opens a document in place of the current one.</summary>
    public static ICommand CommandDocReplace => DocumentCommands.OpenFile;

    public static ICommand CommandDocSave => DocumentCommands.SaveModel;
}
