using System;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;
using Clipper2Lib;

namespace TELVIBEX.Core.Shapes
{
  /// <summary>
  /// Base for edit parts that swap a body's shape for a new result while keeping the shape it
  /// replaced.
  /// </summary>
  internal abstract class PreparedTopologyEditPart : PreparedObjectEditPart
  {
    internal abstract Body Body { get; }
    internal abstract Shape BeforeShape { get; }
    /// <summary>
    /// Reference comparison: this is true only while the body still holds this exact BeforeShape
    /// instance, so an equal copy counts as not current.
    /// </summary>
    internal virtual bool IsBeforeCurrent => ReferenceEquals(Body.Shape, BeforeShape);
    internal abstract Shape ResultShape { get; }
    internal abstract bool HasTopologyChange { get; }
    internal abstract bool IsResultCurrent { get; }
    internal virtual bool ReplacesSource => false;
    internal abstract bool IsHistory { get; }
    internal virtual bool IsPresentationSelected => true;
    internal abstract EngravingConfig Configuration { get; }
    internal abstract Shape ReplacedClone(Func<Guid, Topology.Entity> resolve);
    internal abstract Shape ResolveCloneResult(Func<Guid, Topology.Entity> resolve);
    internal abstract Shape ResolveCloneProjectionRoot(Shape originalSource, Shape copiedSource, Func<Guid, Topology.Entity> resolve);
  }
  /// <summary>Implemented by shapes whose editor exposes width and height handles.</summary>
  public interface IResizableShape
  {
    void GetDimensions(out double width, out double height);
    void SetDimensions(double newWidth, double newHeight);

    /// <summary>
    /// Whether a shift-drag resize should preserve the aspect ratio.  True for shapes that
    /// define a single uniform scale (circle, square, polygon); false for axis-independent
    /// shapes (rectangle, ellipse) which may still opt in.
    /// </summary>
    bool KeepAspectRatio => false;

    /// <summary>
    /// The lower bounds of this shape's internal bounding box.  A minimum of (0, 0)
    /// anchors the reference corner at the shape origin.
    /// </summary>
    void GetBoundingBoxMin(out double minX, out double minY)
    {
      minX = 0;
      minY = 0;
    }
  }
}
