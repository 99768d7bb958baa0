/*
 * Wraps a native classifier pointer held by NativeClassifierBase and forwards each call to a
 * Module1 entry point with that pointer. After each call it keeps the wrapper alive, so a
 * finalizer cannot delete the native object while the call runs.
 */
namespace TELVIBEX.Occt
{
    public class BRepClass3d_SClassifier : NativeClassifierBase
    {
        public unsafe BRepClass3d_SClassifier(global::BRepClass3d_SClassifier* nativeInstance, bool deleteOnFinalize = false) : base(nativeInstance, deleteOnFinalize)
        {
        }
        public unsafe global::BRepClass3d_SClassifier * NativeInstance
        {
            get { return _NativeInstance; }
        }
        public unsafe void PerformInfinitePoint(BRepClass3d_SolidExplorer S, double Tol)
        {
            Module1.aiqm(_NativeInstance, S.NativeInstance, Tol); global::System.GC.KeepAlive(this);
        }
        [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.U1)]
        public unsafe bool Rejected()
        {
            var ret = Module1.aiql(_NativeInstance); global::System.GC.KeepAlive(this); return ret;
        }
        public unsafe TopAbs_State State()
        {
            // The native result is cast to TopAbs_State, so its integer codes must line up with
            // that enum's values.
            var ret = Module1.aiqk(_NativeInstance); global::System.GC.KeepAlive(this); return (TopAbs_State) ret;
        }
        [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.U1)]
        public unsafe bool IsOnAFace()
        {
            var ret = Module1.aiqj(_NativeInstance); global::System.GC.KeepAlive(this); return ret;
        }
    }
}
