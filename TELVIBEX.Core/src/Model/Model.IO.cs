namespace TELVIBEX.Core.Topology
{
    /// <summary>
    /// The document's current input/output state: the coordinate space its output is given in.
    /// </summary>
    public partial class Model
    {
        public DocumentIO CurrentIO { get; } = new();
    }

    public sealed class DocumentIO
    {
        /// <summary>Unset (null) until a run names the space; a tiled start sets the postprocessor's.</summary>
        public TELVIBEX.Core.Laser.SmartLaserCoordinateSystem? CoordinateSystem { get; set; }
    }
}

namespace TELVIBEX.Core.Laser
{
    /// <summary>The coordinate spaces a document's output can be given in; the program names only this one.</summary>
    public enum SmartLaserCoordinateSystem
    {
        PostprocessorSpace,
    }
}
