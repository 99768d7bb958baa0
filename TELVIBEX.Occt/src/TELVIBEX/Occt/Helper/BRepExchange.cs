using System;

namespace TELVIBEX.Occt.Helper
{
    /// <summary>
    /// Shapes to and from the kernel's binary form, for caches and for passing shapes between
    /// processes.
    /// </summary>
    public static unsafe class BRepExchange
    {
        /// <summary>
        /// The shape read from the bytes, or null when they hold none.
        /// </summary>
        public static TopoDS_Shape ReadBinary(byte[] data)
        {
            if (null == data || 0 == data.Length) return null;
            global::TopoDS_Shape* shape = global::Module1.BinTools_Read(data);
            return null == shape ? null : new TopoDS_Shape(shape);
        }

        /// <summary>
        /// The shape read from the kernel's text form, or null when the bytes hold none.
        /// </summary>
        public static TopoDS_Shape ReadAscii(byte[] data)
        {
            if (null == data || 0 == data.Length) return null;
            global::TopoDS_Shape* shape;
            fixed (byte* text = data) shape = global::Module1.BRepTools_ReadAscii(text, data.Length);
            return null == shape ? null : new TopoDS_Shape(shape);
        }

        /// <summary>
        /// Writes the shape with its face triangulations unless withTriangulation is false; a null
        /// shape gives null.
        /// </summary>
        public static byte[] WriteBinary(TopoDS_Shape shape, bool withTriangulation = true)
        {
            if (null == shape || shape.IsDisposed()) return null;
            byte[] data = global::Module1.BinTools_Write((global::TopoDS_Shape*)shape.NativeInstance, withTriangulation);
            GC.KeepAlive(shape);
            return data;
        }

        /// <summary>
        /// Writes the shape with the display data prepared on it, or gives null when that takes
        /// more than maximumBytes.
        /// </summary>
        public static byte[] WritePreparedBinary(TopoDS_Shape shape, long maximumBytes)
        {
            byte[] data = WriteBinary(shape, true);
            return null == data || data.LongLength > maximumBytes ? null : data;
        }
    }
}
