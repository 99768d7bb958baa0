using TELVIBEX.Common;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Shapes
{
    public sealed partial class Bowl
    {
        /// <summary>
        /// The sphere zone between MinLatitude and MaxLatitude (a full turn unless SegmentAngle
        /// cuts a sector), hollowed to a wall of Thickness. Without room for a wall the zone stays
        /// solid.
        /// </summary>
        protected override bool MakeInternal(MakeFlags flags)
        {
            double radius = _Radius >= 0.001 ? _Radius : 0.001;
            double bottom = Math.Min(_MinLatitude, _MaxLatitude).ToRad();
            double top = Math.Max(_MinLatitude, _MaxLatitude).ToRad();
            if (top - bottom < 1e-9)
                return false;
            double? sector = _SegmentAngle > 0 && _SegmentAngle < 360 ? _SegmentAngle.ToRad() : null;
            TopoDS_Shape outer = CreateSphereShape(radius, bottom, top, sector);
            double inner = radius - _Thickness;
            if (_Thickness > 0 && inner > 1e-4)
            {
                var cut = new BRepAlgoAPI_Cut(outer, CreateSphereShape(inner, bottom, top, sector));
                if (!cut.IsDone())
                    return false;
                outer = cut.Shape();
            }
            BRep = outer;
            return base.MakeInternal(flags);
        }
    }

    public sealed partial class Cone
    {
        /// <summary>
        /// A cone on the XY plane around +Z with its apex at Height (below the plane for a
        /// negative height); a segment angle below 360 cuts a sector.
        /// </summary>
        protected override bool MakeInternal(MakeFlags flags)
        {
            double angle = _SegmentAngle > 0 && _SegmentAngle < 360 ? _SegmentAngle.ToRad() : 2 * Math.PI;
            TopoDS_Shape cone = new BRepPrimAPI_MakeCone(_Radius, 0, Math.Abs(_Height), angle).Solid();
            if (_Height < 0)
            {
                // Mirrored in the XY plane, so the apex points down.
                var mirror = new Trsf();
                mirror.SetMirror(new Ax2(new Pnt(0, 0, 0), new Dir(0, 0, 1)));
                cone = new BRepBuilderAPI_Transform(cone, mirror, true).Shape();
            }
            BRep = cone;
            return base.MakeInternal(flags);
        }
    }
}
