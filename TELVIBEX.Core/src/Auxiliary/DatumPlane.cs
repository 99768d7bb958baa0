using TELVIBEX.Common.Serialization;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Auxiliary
{
    /// <summary>
    /// A body's datum plane: the XY plane of the body's coordinate system. It stays in the document
    /// as a reference and makes no geometry of its own; the working plane (and so the origin of the
    /// work coordinates) can be set from it.
    /// </summary>
    [SerializeType]
    public sealed class DatumPlane : Shape
    {
        /// <summary>
        /// The plane in world coordinates; the world XY plane for a datum plane outside any body.
        /// </summary>
        public Pln GetPlane() => Body == null ? Pln.XOY : new Pln(Body.GetCoordinateSystem());
    }
}
