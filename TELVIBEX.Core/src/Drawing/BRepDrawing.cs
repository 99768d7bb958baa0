/*
 * A drawing element that renders the shapes provided by an IBrepSource, using a stroke style and a
 * fill style. Each property setter records undo state before it assigns the new value, then raises
 * a change notification. Replacing the source also discards the stored extents. CalculateExtents
 * merges the shapes' bounding boxes in the XY plane, and Render draws every shape inside one named
 * group.
 */
using TELVIBEX.Common;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Occt;


namespace TELVIBEX.Core.Drawing
{
  /// <summary>
  /// Represents a graphic element that renders BRep(s).
  /// </summary>
  public class BRepDrawing : DrawingElement
  {
    private StrokeStyle _Stroke;
    [SerializeMember]
    public StrokeStyle Stroke { get => _Stroke; set
      {
        // The style classes define no equality operator, so this compares references. A new
        // StrokeStyle with the same colour and width still counts as a change and records undo.
        if (_Stroke != value) {
          SaveUndo(nameof(Stroke));
          _Stroke = value;
          RaisePropertyChanged(nameof(Stroke));
        }
      } }
    private FillStyle _Fill;
    [SerializeMember]
    public FillStyle Fill { get => _Fill; set
      {
        if (_Fill != value) {
          SaveUndo(nameof(Fill));
          _Fill = value;
          RaisePropertyChanged(nameof(Fill));
        }
      } }

    private IBrepSource _Source;
    /// <summary>
    /// Gets or sets the source of the BReps to render.
    /// </summary>
    [SerializeMember]
    public IBrepSource Source
    {
      get { return _Source; }
      set
      {
        // SaveUndo runs before the assignment so that the old source is the value that gets
        // captured.
        if (_Source != value) {
          SaveUndo(nameof(Source));
          _Source = value;
          _Invalidate();
          RaisePropertyChanged(nameof(Source));
        }
      }
    }

    /// <summary>
    /// Nulling Extents drops the bounds computed for the previous source.
    /// </summary>
    private void _Invalidate()
    {
      this.Extents = null;
    }

    protected override void CalculateExtents()
    {
      // With no source, no shapes, or no shape returning a Bnd_Box, the extents stay an empty box.
      var bounds = new Bnd_Box2d();
      var ss = _Source?.GetBreps();
      if (ss != null) {
        foreach (var shape in ss) {
          double xMin = 0, yMin = 0, zMin = 0, xMax = 0, yMax = 0, zMax = 0;
          // Only the X and Y of the 3D box's min and max corners are kept. For example, a box from
          // (0,0,-5) to (10,4,5) adds the points (0,0) and (10,4).
          if (shape.BoundingBox() is Bnd_Box b) {
            b.Get(ref xMin, ref yMin, ref zMin, ref xMax, ref yMax, ref zMax);
            bounds.Add(new Pnt2d(xMin, yMin));
            bounds.Add(new Pnt2d(xMax, yMax));
          }
        }
      }
      this.Extents = bounds;
    }


    public override bool Render(IDrawingRenderer renderer)
    {
      var ss = _Source?.GetBreps();
      if (ss == null)
        // no error, just nothing to render
        return true;
      // A true result means the renderer drew the whole element itself, so styles are not set and
      // shapes are not drawn one by one.
      if (renderer.RenderElement(this))
        return true;

      renderer.SetStyle(_Stroke, _Fill, null);
      renderer.BeginGroup(Name);
      bool b = true;
      foreach (var shape in ss) {
        // &= evaluates the right side every time, so every shape is still drawn after one fails,
        // and the result is false if any shape failed.
        b &= BrepRenderHelper.RenderShape(renderer, shape);
      }
      renderer.EndGroup();
      return b;
    }
  }
}
