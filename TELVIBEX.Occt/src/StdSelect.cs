using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;

namespace TELVIBEX.Occt {
    /// <summary>
    /// The basic function of this class is to fill automatically the viewerselector with the representation of flat areas
    /// </summary>
    public sealed unsafe class StdSelect : NativeStdSelectBase {
        /// <summary>
        /// Borrowing constructor; the native object is freed only when deleteOnFinalize is true.
        /// </summary>
        public StdSelect(global::StdSelect* nativeInstance)
            : base(nativeInstance, false)
        {
        }
        
        public StdSelect(global::StdSelect* nativeInstance, bool deleteOnFinalize)
            : base(nativeInstance, deleteOnFinalize)
        {
        }
        
        public new global::StdSelect* NativeInstance
        {
            get
            {
                return (global::StdSelect*)_NativeInstance;
            }
        }
    }
}
