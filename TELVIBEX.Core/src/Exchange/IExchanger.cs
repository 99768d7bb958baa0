namespace TELVIBEX.Core
{
  /// <summary>
  /// A file format the program reads or writes: its name and extensions for the file dialogs, its
  /// options and whether it works with the clipboard. Exchangers register themselves with the
  /// <see cref="ExchangeRegistry"/>.
  /// </summary>
  public interface IExchanger
  {
    /// <summary>
    /// The format's name as the file dialogs show it, e.g. "AutoCAD Drawing Database".
    /// </summary>
    string Description { get; }

    /// <summary>
    /// The file extensions without the point, e.g. "dwg".
    /// </summary>
    string[] Extensions { get; }

    /// <summary>
    /// The options of the format; null when it has none.
    /// </summary>
    IExchangerSettings Settings { get; set; }

    bool CanExportToClipboard();

    bool CanImportFromClipboard(Clipboard clipboard);
  }

  /// <summary>
  /// The options of an exchanger, kept between sessions by <see cref="ExchangeRegistry"/>.
  /// </summary>
  public interface IExchangerSettings
  {
  }
}
