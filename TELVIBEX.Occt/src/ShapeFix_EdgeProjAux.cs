using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Auxiliary tool for projecting 3D edges on surfaces.
    /// </summary>
    public sealed unsafe class ShapeFix_EdgeProjAux : Standard_Transient
    {
        /// <summary>
        /// The pointer is upcast to Standard_Transient* for the base constructor, and
        /// NativeInstance casts it back. Pass only a real ShapeFix_EdgeProjAux pointer, or the
        /// typed view below will point at the wrong object type.
        /// </summary>
        public ShapeFix_EdgeProjAux(global::ShapeFix_EdgeProjAux* nativeInstance) : base((global::Standard_Transient*) nativeInstance)
        {
        }

        /// <summary>
        /// This hides the base property with the derived pointer type. Both views read the same
        /// _NativeInstance, so no separate copy needs to be kept in sync.
        /// </summary>
        public new global::ShapeFix_EdgeProjAux* NativeInstance => (global::ShapeFix_EdgeProjAux*) _NativeInstance;

        /// <summary>
        /// Initialises with a face and an edge.
        /// </summary>
        public void Init(TopoDS_Face F, TopoDS_Edge E)
        {
            // F and E are dereferenced for their native pointers before the call, so a null
            // argument throws NullReferenceException and the native state is left unchanged.
            Module1.EdgeProjAuxInit((global::ShapeFix_EdgeProjAux*) _NativeInstance, F.NativeInstance, E.NativeInstance);
            // This keeps the wrapper reachable until the native call has returned, so it cannot be
            // collected while its pointer is still in use.
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Computes PCurves on F for E with the given precision.
        /// </summary>
        public void Compute(double preci)
        {
            Module1.EdgeProjAuxCompute((global::ShapeFix_EdgeProjAux*) _NativeInstance, preci);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Returns True if the beginning of edge is projected.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsFirstDone()
        {
            var ret = Module1.EdgeProjAuxIsFirstDone((global::ShapeFix_EdgeProjAux*) _NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Returns True if the end of edge is projected.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsLastDone()
        {
            var ret = Module1.EdgeProjAuxIsLastDone((global::ShapeFix_EdgeProjAux*) _NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Returns first proected UV.
        /// </summary>
        public double FirstParam()
        {
            // Pair this with IsFirstDone, which tells whether the start of the edge was projected
            // at all.
            var ret = Module1.EdgeProjAuxFirstParam((global::ShapeFix_EdgeProjAux*) _NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Returns last proected UV.
        /// </summary>
        public double LastParam()
        {
            // Pair this with IsLastDone, which tells whether the end of the edge was projected at
            // all.
            var ret = Module1.EdgeProjAuxLastParam((global::ShapeFix_EdgeProjAux*) _NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }

        /// <returns>
        /// A <see cref="ShapeFix_EdgeProjAux"/> instance cast from <see cref="Standard_Transient"/>.
        /// </returns>
        /// <remarks>
        /// <para>This is a shortcut helper to construct this class, so you won't have to do this yourself.</para>
        /// </remarks>
        public static new ShapeFix_EdgeProjAux CreateDowncasted(global::ShapeFix_EdgeProjAux* instance) => new ShapeFix_EdgeProjAux(instance);
    }
}
