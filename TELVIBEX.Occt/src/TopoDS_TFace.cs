using System.Runtime.CompilerServices;
using TELVIBEX.Occt;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Managed wrapper for TopoDS_TFace
    /// </summary>
    public partial class TopoDS_TFace : TopoDS_TShape
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe TopoDS_TFace(global::TopoDS_TFace* nativeInstance) : base((global::TopoDS_TShape*)nativeInstance)
        {
        }

        /// <summary>
        /// Native instance of TopoDS_TFace
        /// </summary>
        public unsafe new global::TopoDS_TFace* NativeInstance { get => (global::TopoDS_TFace*)base.NativeInstance; }
        
        /// <summary>
        /// Creates a new instance from native pointer
        /// </summary>
        public static unsafe TopoDS_TFace CreateDowncasted(global::TopoDS_TFace* instance)
        {
            // A null pointer yields null rather than an empty wrapper.
            if (instance == null) return null;
            // BRep_TFace is tested first, so the most derived wrapper is returned. Other faces
            // fall back to TopoDS_TFace.
            if (Module1.ajbs((global::Standard_Transient*)instance, Module1.arln())) {
                return BRep_TFace.CreateDowncasted((global::BRep_TFace*)instance);
            }
            return new TopoDS_TFace(instance);
        }
    }
}
