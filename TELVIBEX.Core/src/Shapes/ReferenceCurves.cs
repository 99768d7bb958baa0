/*
 * Holds imported curve geometry as a sketch-type shape, keeping both a live OCCT shape and its
 * binary BRep bytes. Create stores both through SetGeometry, and MakeInternal rebuilds the live
 * shape from the bytes when it is absent before passing it to the base build.
 */
using System;
using System.IO;

namespace TELVIBEX.Core.Shapes
{
    [TELVIBEX.Common.Serialization.SerializeType]
    public class ReferenceCurves : TELVIBEX.Core.Shapes.Shape
    {
        [TELVIBEX.Common.Serialization.SerializeMember]
        public byte[] Data { get; private set; }

        /// <summary>
        /// Not serialized, so it is null after loading until MakeInternal reads it back from Data.
        /// </summary>
        private TELVIBEX.Occt.TopoDS_Shape _Geometry;

        public override ShapeType ShapeType => TELVIBEX.Core.Shapes.ShapeType.Sketch;

        public static ReferenceCurves Create(TELVIBEX.Occt.TopoDS_Shape geometry)
        {
            var obj = new ReferenceCurves();
            obj.SetGeometry(geometry);

            return obj;
        }

        protected void SetGeometry(TELVIBEX.Occt.TopoDS_Shape geometry)
        {
            ArgumentNullException.ThrowIfNull(geometry);

            // A non-null handle may still wrap an empty shape; it is rejected before any bytes are
            // written.
            if (geometry.IsNull()) throw new InvalidDataException("Imported curves contain no geometry.");
            Data = TELVIBEX.Occt.Helper.BRepExchange.WriteBinary(geometry, false);
            _Geometry = geometry.Located(geometry.Location());
        }

        public override TELVIBEX.Occt.TopoDS_Shape GetEngravingBRep()
        {
            return null;
        }

        /// <summary>
        /// Nothing is cached, because MakeInternal can rebuild the geometry from Data.
        /// </summary>
        public override void SaveShapeCache(TELVIBEX.Common.FileSystem fileSystem) { }
        public override void LoadShapeCache(TELVIBEX.Common.FileSystem fileSystem) { }

        protected override bool MakeInternal(Shape.MakeFlags flags)
        {
            if (_Geometry is null)
            {
                if (Data != null && Data.Length > 0)
                {
                    _Geometry = TELVIBEX.Occt.Helper.BRepExchange.ReadBinary(Data);
                }
            }

            // Fails the build when Data was null or empty, or decoded to an empty shape.
            if (_Geometry is null || _Geometry.IsNull()) return false;
            BRep = _Geometry;

            return base.MakeInternal(flags);
        }
    }
}
