/*
 * Wraps an existing shape as engravable reference curves. FromGeometry creates an instance and
 * passes the shape to the inherited SetGeometry, and GetEngravingBRep returns the inherited
 * GetBRep result, so engraving uses whatever GetBRep yields for that geometry, alongside a
 * serialized engraving configuration.
 */
using static TELVIBEX.Core.Shapes.Boolean2DTool;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Core.Shapes
{
    [SerializeType]
    public sealed class ArchivedSurfaceTracks : ReferenceCurves, IEngravable
    {
        [SerializeMember]
        public EngravingConfig Engraving { get; private set; } = new EngravingConfig();

        public static ArchivedSurfaceTracks FromGeometry(TopoDS_Shape geometry)
        {
            var curve = new ArchivedSurfaceTracks();
            curve.SetGeometry(geometry);
            return curve;
        }

        /// <summary>
        /// The stored tracks are engraved as they are, with no hatch generation.
        /// </summary>
        public override TopoDS_Shape GetEngravingBRep()
        {
            return GetBRep();
        }
    }
}
