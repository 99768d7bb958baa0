namespace TELVIBEX.Core.Shapes
{
  /// <summary>
  /// A constraint between sketch segments, as a sketch importer hands it over with the geometry.
  /// </summary>
  public abstract class SketchConstraint
  {
  }
}
