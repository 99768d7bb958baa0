namespace TELVIBEX.Core
{
  /// <summary>
  /// The clipboard as the exchangers see it; the program's context hands out its own kind.
  /// </summary>
  public abstract class Clipboard
  {
  }
}
