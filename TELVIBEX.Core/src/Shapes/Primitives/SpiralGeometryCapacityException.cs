namespace TELVIBEX.Core.Shapes.Primitives
{
  /// <summary>
  /// Thrown when a spiral's parameters would generate more segments than a spiral may hold; the
  /// editors catch it and tell the user to change the turns, pitch or loops.
  /// </summary>
  public sealed class SpiralGeometryCapacityException : System.InvalidOperationException
  {
    public SpiralGeometryCapacityException()
      : base("The spiral would generate more segments than a spiral may hold.")
    {
    }
  }
}
