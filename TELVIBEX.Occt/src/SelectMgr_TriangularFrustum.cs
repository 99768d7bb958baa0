using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;
using System;

namespace TELVIBEX.Occt {
    /// <summary>
    /// Provides methods for picking with a selection volume corresponding to a triangular frustum.
    /// </summary>
    public sealed unsafe partial class SelectMgr_TriangularFrustum : SelectMgr_BaseFrustum {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe SelectMgr_TriangularFrustum(global::SelectMgr_TriangularFrustum* nativeInstance) : base((global::SelectMgr_BaseFrustum*)nativeInstance)
        {
        }

        /// <summary>
        /// Reinterprets the base pointer; this is valid only for a native triangular frustum.
        /// </summary>
        public new global::SelectMgr_TriangularFrustum* NativeInstance
        {
            get
            {
                return (global::SelectMgr_TriangularFrustum*)_NativeInstance;
            }
        }
        
        /// <summary>
        /// No available documentation.
        /// </summary>
        public void Clear()
        {
            Module1.appa((global::SelectMgr_TriangularFrustum*)_NativeInstance);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Builds a new wrapper on every call, even for a pointer already wrapped.
        /// </summary>
        public static SelectMgr_TriangularFrustum CreateDowncasted(global::SelectMgr_TriangularFrustum* instance)
        {
            return new SelectMgr_TriangularFrustum(instance);
        }
    }
}
