/*
 * Exposes a passive classifier held by NativePassiveClassifierBase. Reset and Compare go through
 * Module1 calls. Parameter, HasIntersection and State read fields straight from fixed offsets in
 * the native object. Intersector builds a fresh native object filled from the one embedded 88
 * bytes in.
 */
namespace TELVIBEX.Occt
{
    public sealed class BRepClass3d_SolidPassiveClassifier : NativePassiveClassifierBase
    {
        public unsafe BRepClass3d_SolidPassiveClassifier(global::BRepClass3d_SolidPassiveClassifier* nativeInstance, bool deleteOnFinalize = false) : base(nativeInstance, deleteOnFinalize)
        {
        }
        public unsafe global::BRepClass3d_SolidPassiveClassifier * NativeInstance
        {
            get { return _NativeInstance; }
        }
        public unsafe void Reset(gp_Lin L, double P, double Tol)
        {
            Module1.aiqb(_NativeInstance, L.NativeInstance, P, Tol); global::System.GC.KeepAlive(this);
        }
        public unsafe void Compare(TopoDS_Face F, TopAbs_Orientation Or)
        {
            Module1.aiqa(_NativeInstance, F.NativeInstance, (global::TopAbs_Orientation) Or); global::System.GC.KeepAlive(this);
        }
        public unsafe double Parameter()
        {
            // Reads the ninth double, at byte offset 64, with no native call, so the offset must
            // match the native layout.
            var ret = ((double *)_NativeInstance)[8]; global::System.GC.KeepAlive(this); return ret;
        }
        [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.U1)]
        public unsafe bool HasIntersection()
        {
            // Any nonzero byte at offset 84 counts as true.
            var ret = ((byte *)_NativeInstance)[84] != 0; global::System.GC.KeepAlive(this); return ret;
        }
        public unsafe BRepClass3d_Intersector3d Intersector()
        {
            // Allocates a 72-byte block through Module1; a null result skips construction and
            // leaves native null.
            global::BRepClass3d_Intersector3d * memory = (global::BRepClass3d_Intersector3d *) Module1.aipf(72u);
            global::BRepClass3d_Intersector3d * native = null;
            bool constructed = false;
            try
            {
                if (memory != null)
                {
                    native = Module1.airj((void*) memory);
                }
                constructed = true;
            }
            finally
            {
                // constructed stays false only if the construction call throws; then the raw block
                // and kgc go to the unwind helper before the exception continues.
                if (!constructed)
                    Module1.___CxxCallUnwindDelDtor((delegate* <void*, void>) (&Module1.kgc), (void*) memory);
            }
            Module1.jwp(native, (global::BRepClass3d_Intersector3d *) ((byte *)_NativeInstance + 88)); global::System.GC.KeepAlive(this);
            // Each call returns a new wrapper that owns a newly allocated native object.
            return native != null ? new BRepClass3d_Intersector3d(ref *native) : null;
        }
        public unsafe TopAbs_State State()
        {
            // Reads the int at index 20, byte offset 80, and casts it to TopAbs_State.
            var ret = (TopAbs_State) ((int *)_NativeInstance)[20]; global::System.GC.KeepAlive(this); return ret;
        }
    }
}
