/*
 * Gives a GProp_GProps-based object a BRepGProp_Sinert view of its native pointer and forwards
 * Perform and GetEpsilon to Module1. Each Perform takes a BRepGProp_Face, optionally a
 * BRepGProp_Domain, and optionally Eps. Only the overloads given Eps return a value.
 */
using System;

namespace TELVIBEX.Occt
{
    public sealed class BRepGProp_Sinert : global::TELVIBEX.Occt.GProp_GProps
    {
        public unsafe global::BRepGProp_Sinert* NativeInstance => (global::BRepGProp_Sinert*)_NativeInstance;

        public unsafe double Perform(TELVIBEX.Occt.BRepGProp_Face S, TELVIBEX.Occt.BRepGProp_Domain D, double Eps)
        {
            // The returned double comes straight from Module1.aldg. D contributes only its native
            // pointer.
            var __ret = Module1.aldg((global::BRepGProp_Sinert*)_NativeInstance, S.NativeInstance, D.NativeInstance, Eps);
            global::System.GC.KeepAlive(this);
            return __ret;
        }
        public unsafe double Perform(TELVIBEX.Occt.BRepGProp_Face S, double Eps)
        {
            var __ret = Module1.aldg((global::BRepGProp_Sinert*)_NativeInstance, S.NativeInstance, Eps);
            global::System.GC.KeepAlive(this);
            return __ret;
        }
        public unsafe void Perform(TELVIBEX.Occt.BRepGProp_Face S, TELVIBEX.Occt.BRepGProp_Domain D)
        {
            Module1.aldg((global::BRepGProp_Sinert*)_NativeInstance, S.NativeInstance, D.NativeInstance);
            global::System.GC.KeepAlive(this);
        }
        public unsafe void Perform(TELVIBEX.Occt.BRepGProp_Face S)
        {
            // No value comes back from this overload; GetEpsilon is the only reading method on
            // this class.
            Module1.aldg((global::BRepGProp_Sinert*)_NativeInstance, S.NativeInstance);
            global::System.GC.KeepAlive(this);
        }
        public unsafe Double GetEpsilon()
        {
            var __ret = Module1.aldf((global::BRepGProp_Sinert*)_NativeInstance);
            global::System.GC.KeepAlive(this);
            return __ret;
        }
    }
}
