/*
 * Wraps a native BRepExtrema_ExtPF object. One of the Initialize overloads passes a face along
 * with a flag and an algorithm choice, and Perform passes a vertex and a face. Results are read
 * back either through Module1 calls on the pointer reinterpreted as Extrema_ExtPS or directly at
 * fixed offsets. SetFlag and SetAlgo change those two choices on the existing native object.
 */
using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;

namespace TELVIBEX.Occt
{
    public unsafe sealed class BRepExtrema_ExtPF : NativeExtPFBase
    {
        public BRepExtrema_ExtPF(ref global::BRepExtrema_ExtPF nativeInstance) : base((global::BRepExtrema_ExtPF*)Unsafe.AsPointer(ref nativeInstance), false)
        {
            return;
        }

        public BRepExtrema_ExtPF(global::BRepExtrema_ExtPF* nativeInstance) : base(nativeInstance, true)
        {
            return;
        }

        public global::BRepExtrema_ExtPF* NativeInstance
        {
            get
            {
                return _NativeInstance;
            }
        }

        public void Initialize(TopoDS_Face TheFace)
        {
            // Defaults: with only a face, the flag is Extrema_ExtFlag_MINMAX and the algorithm is
            // Extrema_ExtAlgo_Grad, so Initialize(f) matches Initialize(f, Extrema_ExtFlag_MINMAX,
            // Extrema_ExtAlgo_Grad).
            Module1.akwh(_NativeInstance, TheFace.NativeInstance, global::Extrema_ExtFlag.Extrema_ExtFlag_MINMAX, global::Extrema_ExtAlgo.Extrema_ExtAlgo_Grad);
            GC.KeepAlive((Object)this);
            return;
        }

        public void Initialize(TopoDS_Face TheFace, Extrema_ExtFlag TheFlag)
        {
            // The managed enum is cast to the native enum by numeric value, so both enums must
            // keep the same underlying values.
            Module1.akwh(_NativeInstance, TheFace.NativeInstance, ((global::Extrema_ExtFlag)TheFlag), global::Extrema_ExtAlgo.Extrema_ExtAlgo_Grad);
            GC.KeepAlive((Object)this);
            return;
        }

        public void Initialize(TopoDS_Face TheFace, Extrema_ExtFlag TheFlag, Extrema_ExtAlgo TheAlgo)
        {
            Module1.akwh(_NativeInstance, TheFace.NativeInstance, ((global::Extrema_ExtFlag)TheFlag), ((global::Extrema_ExtAlgo)TheAlgo));
            GC.KeepAlive((Object)this);
            return;
        }

        public void Perform(TopoDS_Vertex TheVertex, TopoDS_Face TheFace)
        {
            Module1.akwg(_NativeInstance, TheVertex.NativeInstance, TheFace.NativeInstance);
            GC.KeepAlive((Object)this);
            return;
        }

        public Boolean IsDone()
        {
            Boolean result;
            result = Module1.akwf((global::Extrema_ExtPS*)_NativeInstance);
            GC.KeepAlive((Object)this);
            return result;
        }

        public Int32 NbExt()
        {
            Int32 result;
            // NbExt is read as an Int32 at a fixed byte offset, and SquareDistance below passes
            // another fixed offset to Module1.akwz, so both follow the native field layout.
            result = *(Int32*)((IntPtr)_NativeInstance + 956);
            GC.KeepAlive((Object)this);
            return result;
        }

        public Double SquareDistance(Int32 N)
        {
            Double result;
            result = *Module1.akwz((global::NativeDoublePtr*)((IntPtr)_NativeInstance + 904), N);
            GC.KeepAlive((Object)this);
            return result;
        }

        public void SetFlag(Extrema_ExtFlag F)
        {
            // Works on the existing native object, so the new flag applies to whatever Module1
            // does with it afterwards; the enum is converted by value as in Initialize.
            Module1.akwe((global::Extrema_ExtPS*)_NativeInstance, ((global::Extrema_ExtFlag)F));
            GC.KeepAlive((Object)this);
            return;
        }

        public void SetAlgo(Extrema_ExtAlgo A)
        {
            Module1.akwd((global::Extrema_ExtPS*)_NativeInstance, ((global::Extrema_ExtAlgo)A));
            GC.KeepAlive((Object)this);
            return;
        }
    }
}
