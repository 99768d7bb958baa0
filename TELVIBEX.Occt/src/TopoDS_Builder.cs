using System.Runtime.CompilerServices;
using TELVIBEX.Occt;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Managed wrapper for TopoDS_Builder
    /// </summary>
    public partial class TopoDS_Builder : NativeHandleBase11
    {
        protected TopoDS_Builder() { }

        /// <summary>
        /// Initializes a wrapper that does not own the native instance
        /// </summary>
        /// <param name="nativeInstance">Native instance</param>
        internal unsafe TopoDS_Builder(ref global::TopoDS_Builder nativeInstance) : base((global::TopoDS_Builder*)Unsafe.AsPointer(ref nativeInstance), false)
        {
        }
        
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        /// <param name="nativeInstance">Native instance pointer</param>
        internal unsafe TopoDS_Builder(global::TopoDS_Builder* nativeInstance) : base(nativeInstance, true)
        {
        }
        
        /// <summary>
        /// Native instance of TopoDS_Builder
        /// </summary>
        internal unsafe global::TopoDS_Builder* NativeInstance { get => _NativeInstance; }
    }
}
