using System.Collections.Generic;

namespace TELVIBEX.Core.Drawing
{
  /// <summary>
  /// The elements to export as one drawing, rendered in their order.
  /// </summary>
  public class Drawing
  {
    public List<DrawingElement> Elements { get; } = new();

    /// <summary>
    /// Hands every element to the renderer (which may draw it its own way); false when a part
    /// could not be rendered.
    /// </summary>
    public bool Render(IDrawingRenderer renderer)
    {
      bool complete = true;
      foreach (var element in Elements)
      {
        if (!renderer.RenderElement(element) && !element.Render(renderer))
          complete = false;
      }
      return complete;
    }
  }
}
