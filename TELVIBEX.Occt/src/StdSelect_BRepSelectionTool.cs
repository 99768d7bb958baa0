/*
 * Exposes a native StdSelect_BRepSelectionTool pointer through NativeBRepSelectionToolBase, adding
 * only a typed NativeInstance getter; lifetime and equality come from the base.
 */
using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;

namespace TELVIBEX.Occt {
    /// <summary>
    /// Base class for BRepOwner computation.
    /// </summary>
    public sealed unsafe class StdSelect_BRepSelectionTool : NativeBRepSelectionToolBase {
        /// <summary>
        /// Passes false, so disposing this wrapper only forgets the pointer and does not free the
        /// native object.
        /// </summary>
        public StdSelect_BRepSelectionTool(global::StdSelect_BRepSelectionTool* nativeInstance)
            : base(nativeInstance, false)
        {
        }
        
        public StdSelect_BRepSelectionTool(global::StdSelect_BRepSelectionTool* nativeInstance, bool deleteOnFinalize)
            : base(nativeInstance, deleteOnFinalize)
        {
        }
        
        public new global::StdSelect_BRepSelectionTool* NativeInstance
        {
            get
            {
                return (global::StdSelect_BRepSelectionTool*)_NativeInstance;
            }
        }
    }
}
