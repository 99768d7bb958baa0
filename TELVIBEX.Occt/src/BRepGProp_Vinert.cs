/*
 * Gives a GProp_GProps-based object a BRepGProp_Vinert view of its native pointer. The Perform
 * overloads differ by whether a BRepGProp_Domain and an Eps are passed, and all of them reach
 * Module1.aldc. The two taking Eps return its double; the others return nothing. GetEpsilon asks
 * Module1.aldb for a value.
 */
using System;

namespace TELVIBEX.Occt
{
    public sealed class BRepGProp_Vinert : global::TELVIBEX.Occt.GProp_GProps
    {
        public unsafe global::BRepGProp_Vinert* NativeInstance => (global::BRepGProp_Vinert*)_NativeInstance;

        public unsafe double Perform(TELVIBEX.Occt.BRepGProp_Face S, TELVIBEX.Occt.BRepGProp_Domain D, double Eps)
        {
            // Overload resolution on Module1.aldc picks the native routine according to which of
            // the domain and Eps are present.
            var __ret = Module1.aldc((global::BRepGProp_Vinert*)_NativeInstance, S.NativeInstance, D.NativeInstance, Eps);
            global::System.GC.KeepAlive(this);
            return __ret;
        }
        public unsafe void Perform(TELVIBEX.Occt.BRepGProp_Face S, TELVIBEX.Occt.BRepGProp_Domain D)
        {
            Module1.aldc((global::BRepGProp_Vinert*)_NativeInstance, S.NativeInstance, D.NativeInstance);
            global::System.GC.KeepAlive(this);
        }
        public unsafe double Perform(TELVIBEX.Occt.BRepGProp_Face S, double Eps)
        {
            var __ret = Module1.aldc((global::BRepGProp_Vinert*)_NativeInstance, S.NativeInstance, Eps);
            global::System.GC.KeepAlive(this);
            return __ret;
        }
        public unsafe void Perform(TELVIBEX.Occt.BRepGProp_Face S)
        {
            Module1.aldc((global::BRepGProp_Vinert*)_NativeInstance, S.NativeInstance);
            global::System.GC.KeepAlive(this);
        }
        public unsafe Double GetEpsilon()
        {
            var __ret = Module1.aldb((global::BRepGProp_Vinert*)_NativeInstance);
            global::System.GC.KeepAlive(this);
            return __ret;
        }
    }
}
