namespace TELVIBEX.Core
{
  /// <summary>
  /// Writes a drawing to a file.
  /// </summary>
  public interface IDrawingExporter : IExchanger
  {
    bool DoExport(string fileName, Drawing.Drawing drawing);
  }
}
