/*
 * Adds native-backed members to the sealed classifier. Each member casts the inherited base
 * pointer to the derived native type before calling Module1, then keeps the wrapper alive until
 * the call returns.
 */
using TopoDS_Shape = TELVIBEX.Occt.TopoDS_Shape;

namespace TELVIBEX.Occt
{
    public sealed partial class BRepClass3d_SolidClassifier : BRepClass3d_SClassifier
    {
        /// <summary>
        /// Hides the base property and returns the same address reinterpreted as the derived native
        /// type.
        /// </summary>
        public new unsafe global::BRepClass3d_SolidClassifier * NativeInstance
        {
            get { return (global::BRepClass3d_SolidClassifier *)_NativeInstance; }
        }
        public unsafe void Load(TopoDS_Shape S)
        {
            Module1.aiqg((global::BRepClass3d_SolidClassifier *)_NativeInstance, S.NativeInstance); global::System.GC.KeepAlive(this);
        }
        public unsafe void PerformInfinitePoint(double Tol)
        {
            Module1.aiqe((global::BRepClass3d_SolidClassifier *)_NativeInstance, Tol); global::System.GC.KeepAlive(this);
        }
        public unsafe void Destroy()
        {
            Module1.aiqd((global::BRepClass3d_SolidClassifier *)_NativeInstance); global::System.GC.KeepAlive(this);
        }
    }
}
