using System;
using System.Runtime.CompilerServices;
using TELVIBEX.Occt;
using static global::Module1;

namespace TELVIBEX.Occt
{
    /// <remarks>
    /// <para>Binding for class [BRepGProp_Cinert](https://dev.opencascade.org/doc/refman/html/class_b_rep_g_prop___cinert.html)</para>
    /// Compute the Inertia of an edge.
    /// </remarks>
    public unsafe sealed partial class BRepGProp_Cinert : GProp_GProps
    {
        /// <summary>
        /// Valid only when the stored pointer refers to a native BRepGProp_Cinert.
        /// </summary>
        public global::BRepGProp_Cinert* NativeInstance =>
            ((global::BRepGProp_Cinert*)_NativeInstance);

        /// <summary>
        /// Computes the global properties of the curve C.
        /// </summary>
        public void Perform(BRepAdaptor_Curve C)
        {
            // Computes properties for the edge curve adapted by C, and stores them in this object.
            ffihost_Occt_BRepGProp_Cinert_Perform(((global::BRepGProp_Cinert*)_NativeInstance), C.NativeInstance);
            GC.KeepAlive(this);
        }

    }
}
