/*
 * Gives a GProp_GProps-based object a BRepGProp_MeshCinert view of its native pointer, and passes
 * an array of points to Module1.aldm through Perform.
 */
using System;

namespace TELVIBEX.Occt
{
    public sealed class BRepGProp_MeshCinert : global::TELVIBEX.Occt.GProp_GProps
    {
        public unsafe global::BRepGProp_MeshCinert* NativeInstance => (global::BRepGProp_MeshCinert*)_NativeInstance;

        public unsafe void Perform(TELVIBEX.Occt.TColgp_Array1OfPnt theNodes)
        {
            Module1.aldm(((global::BRepGProp_MeshCinert*)_NativeInstance), theNodes.NativeInstance);
            global::System.GC.KeepAlive(this);
        }
    }
}
