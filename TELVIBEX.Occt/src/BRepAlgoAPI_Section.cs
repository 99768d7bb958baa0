/*
 * Configures a native section operation and queries its result. Unlike the base classes, which
 * write fields at byte offsets, each member here is a separate Module1 call on the native object.
 * These calls cover the shape setters, three option switches and two ancestor-face lookups that
 * return the native bool.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public sealed partial class BRepAlgoAPI_Section : TELVIBEX.Occt.BRepAlgoAPI_BooleanOperation
    {
        internal new unsafe global::BRepAlgoAPI_Section* NativeInstance => (global::BRepAlgoAPI_Section*)_NativeInstance;

        /// <summary>
        /// Init1 and Init2 use different Module1 entry points: akof for the first shape and akoe
        /// for the second.
        /// </summary>
        public unsafe void Init1(TELVIBEX.Occt.TopoDS_Shape S1)
        {
            global::TopoDS_Shape* __local_S1 = S1.NativeInstance;
            global::Module1.akof((global::BRepAlgoAPI_Section*)_NativeInstance, __local_S1);
            GC.KeepAlive(this);
        }

        public unsafe void Init2(TELVIBEX.Occt.TopoDS_Shape S2)
        {
            global::TopoDS_Shape* __local_S2 = S2.NativeInstance;
            global::Module1.akoe((global::BRepAlgoAPI_Section*)_NativeInstance, __local_S2);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Approximation and the two ComputePCurveOn switches each forward their bool to a call of
        /// their own: akod, akoc and akob.
        /// </summary>
        public unsafe void Approximation([MarshalAs(UnmanagedType.U1)] bool B)
        {
            global::Module1.akod((global::BRepAlgoAPI_Section*)_NativeInstance, B);
            GC.KeepAlive(this);
        }

        public unsafe void ComputePCurveOn1([MarshalAs(UnmanagedType.U1)] bool B)
        {
            global::Module1.akoc((global::BRepAlgoAPI_Section*)_NativeInstance, B);
            GC.KeepAlive(this);
        }

        public unsafe void ComputePCurveOn2([MarshalAs(UnmanagedType.U1)] bool B)
        {
            global::Module1.akob((global::BRepAlgoAPI_Section*)_NativeInstance, B);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Passes both shapes, E and F, to akoa and returns its bool. HasAncestorFaceOn2 does the
        /// same through aknz.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool HasAncestorFaceOn1(TELVIBEX.Occt.TopoDS_Shape E, TELVIBEX.Occt.TopoDS_Shape F)
        {
            global::TopoDS_Shape* __local_E = E.NativeInstance;
            global::TopoDS_Shape* __local_F = F.NativeInstance;
            bool __ret = global::Module1.akoa((global::BRepAlgoAPI_Section*)_NativeInstance, __local_E, __local_F);
            GC.KeepAlive(this);
            return __ret;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool HasAncestorFaceOn2(TELVIBEX.Occt.TopoDS_Shape E, TELVIBEX.Occt.TopoDS_Shape F)
        {
            global::TopoDS_Shape* __local_E = E.NativeInstance;
            global::TopoDS_Shape* __local_F = F.NativeInstance;
            bool __ret = global::Module1.aknz((global::BRepAlgoAPI_Section*)_NativeInstance, __local_E, __local_F);
            GC.KeepAlive(this);
            return __ret;
        }
    }
}
