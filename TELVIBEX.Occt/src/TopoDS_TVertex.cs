using System.Runtime.CompilerServices;
using TELVIBEX.Occt;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Managed wrapper for TopoDS_TVertex
    /// </summary>
    public partial class TopoDS_TVertex : TopoDS_TShape
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe TopoDS_TVertex(global::TopoDS_TVertex* nativeInstance) : base((global::TopoDS_TShape*)nativeInstance)
        {
        }

        /// <summary>
        /// Native instance of TopoDS_TVertex
        /// </summary>
        public unsafe new global::TopoDS_TVertex* NativeInstance { get => (global::TopoDS_TVertex*)base.NativeInstance; }
        
        /// <summary>
        /// Creates a new instance from native pointer
        /// </summary>
        public static unsafe TopoDS_TVertex CreateDowncasted(global::TopoDS_TVertex* instance)
        {
            // A null pointer yields null rather than an empty wrapper.
            if (instance == null) return null;
            // BRep_TVertex is tested first, so the most derived wrapper is returned. Other
            // vertices fall back to TopoDS_TVertex.
            if (Module1.ajbs((global::Standard_Transient*)instance, Module1.arlr())) {
                return BRep_TVertex.CreateDowncasted((global::BRep_TVertex*)instance);
            }
            return new TopoDS_TVertex(instance);
        }
    }
}
