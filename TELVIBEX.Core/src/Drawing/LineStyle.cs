namespace TELVIBEX.Core.Drawing
{
  /// <summary>
  /// The dash pattern of a stroke.
  /// </summary>
  public enum LineStyle
  {
    Solid,
  }
}
