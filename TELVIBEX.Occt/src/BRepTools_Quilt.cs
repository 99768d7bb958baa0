using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Resources;


namespace TELVIBEX.Occt
{
    public sealed partial class BRepTools_Quilt : TELVIBEX.Occt.QuiltBase
    {
        #region Methods
        /// <summary>
        /// Provides the flexibility to substitute an old vertex by a new
        /// one. Used i.e in Boolean operation.
        /// Binds a vertex in the Quilt
        /// </summary>
        public unsafe void Bind(TELVIBEX.Occt.TopoDS_Vertex Vold, TELVIBEX.Occt.TopoDS_Vertex Vnew)
        {
            // The vertex and edge overloads reach different native overloads, chosen by argument
            // type. A null argument throws before the native call.
            NativeBind((global::BRepTools_Quilt*)this.NativeInstance, Vold.NativeInstance, Vnew.NativeInstance);
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Binds an edge in the Quilt
        /// </summary>
        public unsafe void Bind(TELVIBEX.Occt.TopoDS_Edge Eold, TELVIBEX.Occt.TopoDS_Edge Enew)
        {
            NativeBind((global::BRepTools_Quilt*)this.NativeInstance, Eold.NativeInstance, Enew.NativeInstance);
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Add the copy of shape
        /// </summary>
        public unsafe void Add(TELVIBEX.Occt.TopoDS_Shape S)
        {
            // The native quilt works on S; nothing about S is kept on the managed side.
            NativeAdd((global::BRepTools_Quilt*)this.NativeInstance, S.NativeInstance);
            System.GC.KeepAlive(this);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsCopied(TELVIBEX.Occt.TopoDS_Shape S)
        {
            // The answer comes entirely from the native quilt's state for S.
            var ret = NativeIsCopied((global::BRepTools_Quilt*)this.NativeInstance, S.NativeInstance);
            System.GC.KeepAlive(this);
            return ret;
        }
        #endregion
    }
}
