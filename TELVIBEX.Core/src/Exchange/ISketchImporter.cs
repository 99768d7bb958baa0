using System.Collections.Generic;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Occt;

namespace TELVIBEX.Core
{
  /// <summary>
  /// Reads a file (or the clipboard) as sketch geometry: points by index, segments between them by
  /// index, and the constraints the format carries.
  /// </summary>
  public interface ISketchImporter : IExchanger
  {
    bool DoImport(string fileName, out IDictionary<int, Pnt2d> points, out IDictionary<int, SketchSegment> segments,
      out IEnumerable<SketchConstraint> constraints);

    bool DoImport(Clipboard clipboard, out IDictionary<int, Pnt2d> points, out IDictionary<int, SketchSegment> segments,
      out IEnumerable<SketchConstraint> constraints);
  }
}
