using System.Runtime.CompilerServices;
using TELVIBEX.Occt;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Managed wrapper for TopoDS_TEdge
    /// </summary>
    public partial class TopoDS_TEdge : TopoDS_TShape
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe TopoDS_TEdge(global::TopoDS_TEdge* nativeInstance) : base((global::TopoDS_TShape*)nativeInstance)
        {
        }

        /// <summary>
        /// Native instance of TopoDS_TEdge
        /// </summary>
        public unsafe new global::TopoDS_TEdge* NativeInstance { get => (global::TopoDS_TEdge*)base.NativeInstance; }
        
        /// <summary>
        /// Creates a new instance from native pointer
        /// </summary>
        public static unsafe TopoDS_TEdge CreateDowncasted(global::TopoDS_TEdge* instance)
        {
            // A null pointer yields null rather than an empty wrapper.
            if (instance == null) return null;
            // BRep_TEdge is tested first, so the most derived wrapper is returned. Other edges
            // fall back to TopoDS_TEdge.
            if (Module1.ajbs((global::Standard_Transient*)instance, Module1.arlq())) {
                return BRep_TEdge.CreateDowncasted((global::BRep_TEdge*)instance);
            }
            return new TopoDS_TEdge(instance);
        }
    }
}
