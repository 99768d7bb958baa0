using System.ComponentModel;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Topology;

public interface ITransformable 
{
    Pnt Position { get; set; }
    Quaternion Rotation { get; set; }
    event PropertyChangedEventHandler? PropertyChanged;
    Ax3 GetCoordinateSystem();

    // Wrapper for logic that might expect a single shape
    TELVIBEX.Core.Shapes.Shape? Shape => null;

    /// <summary>
    /// Defaults to no linked objects, so implementers without links need not override this.
    /// </summary>
    IEnumerable<ITransformable> GetLinkedTransformables() { yield break; }
}
