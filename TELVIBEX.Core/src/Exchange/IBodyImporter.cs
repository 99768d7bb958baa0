using System.Collections.Generic;
using TELVIBEX.Core.Topology;

namespace TELVIBEX.Core
{
  /// <summary>
  /// Reads a file into bodies for the document.
  /// </summary>
  public interface IBodyImporter : IExchanger
  {
    /// <summary>
    /// False when the file could not be read; bodies may then be null.
    /// </summary>
    bool DoImport(string fileName, out IEnumerable<Body> bodies);
  }
}
