using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Drawing
{
  /// <summary>
  /// An element of a drawing: it knows its extents in the drawing plane and renders itself to
  /// a renderer. Extents are computed on demand; a subclass clears them when its content changes.
  /// </summary>
  public abstract class DrawingElement : Entity
  {
    private Bnd_Box2d _Extents;

    /// <summary>
    /// The bounds of the element in the drawing plane, computed when first read after a change.
    /// </summary>
    public Bnd_Box2d Extents
    {
      get
      {
        if (_Extents == null)
          CalculateExtents();
        return _Extents;
      }
      protected set => _Extents = value;
    }

    /// <summary>
    /// Sets Extents from the element's content.
    /// </summary>
    protected abstract void CalculateExtents();

    /// <summary>
    /// Renders the element; false when a part of it could not be rendered.
    /// </summary>
    public abstract bool Render(IDrawingRenderer renderer);
  }
}
