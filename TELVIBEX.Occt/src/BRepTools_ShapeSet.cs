/*
 * Exposes two boolean options of a native BRepTools_ShapeSet by reading and writing single bytes
 * at fixed offsets inside the native object, with no native call involved.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Resources;


namespace TELVIBEX.Occt
{
    public sealed partial class BRepTools_ShapeSet : TELVIBEX.Occt.TopTools_ShapeSet
    {
        /// <summary>
        /// Return native instance.
        /// This function is mostly used internally by the toolkit and can be ignored by the user.
        /// </summary>
        public unsafe global::BRepTools_ShapeSet* NativeInstance
        {
            get
            {
                return (global::BRepTools_ShapeSet*)_NativeInstance;
            }
        }
        #region Methods
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsWithTriangles()
        {
            // Any nonzero byte counts as true; the setter below writes the same byte at offset
            // 300.
            var ret = *(byte*)((IntPtr)this.NativeInstance + 300) != 0;
            System.GC.KeepAlive(this);
            return ret;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsWithNormals()
        {
            // The normals flag sits in the byte after the triangles flag; its getter and setter
            // must use the same offset.
            var ret = *(byte*)((IntPtr)this.NativeInstance + 301) != 0;
            System.GC.KeepAlive(this);
            return ret;
        }

        public unsafe void SetWithTriangles([MarshalAs(UnmanagedType.U1)] bool theWithTriangles)
        {
            *(bool*)((IntPtr)this.NativeInstance + 300) = theWithTriangles;
            // Holds the wrapper alive until the direct memory write is done.
            System.GC.KeepAlive(this);
        }

        public unsafe void SetWithNormals([MarshalAs(UnmanagedType.U1)] bool theWithNormals)
        {
            *(bool*)((IntPtr)this.NativeInstance + 301) = theWithNormals;
            System.GC.KeepAlive(this);
        }
        #endregion
    }
}
