/*
 * Wraps a native SelectMgr_SelectionManager pointer as a Standard_Transient; the base receives the
 * upcast pointer, NativeInstance casts it back, and CreateDowncasted builds a wrapper around a
 * given pointer.
 */
using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;

namespace TELVIBEX.Occt {
    /// <summary>
    /// Manages selections in viewers.
    /// </summary>
    public sealed unsafe class SelectMgr_SelectionManager : Standard_Transient {
        public SelectMgr_SelectionManager(global::SelectMgr_SelectionManager* nativeInstance)
            : base((global::Standard_Transient*) nativeInstance)
        {
        }
        
        public new global::SelectMgr_SelectionManager* NativeInstance
        {
            get
            {
                return (global::SelectMgr_SelectionManager*)_NativeInstance;
            }
        }
        
        /// <summary>
        /// Each call makes a new wrapper, so two wrappers may refer to one native object.
        /// </summary>
        public static SelectMgr_SelectionManager CreateDowncasted(global::SelectMgr_SelectionManager* instance)
        {
            return new SelectMgr_SelectionManager(instance);
        }
    }
}
