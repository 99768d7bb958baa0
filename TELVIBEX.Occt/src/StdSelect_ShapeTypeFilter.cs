using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;
using System;

namespace TELVIBEX.Occt {
    /// <summary>
    /// Selection filter for finding shapes of specified type.<br/>
    /// </summary>
    public sealed unsafe partial class StdSelect_ShapeTypeFilter : SelectMgr_Filter {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        internal unsafe StdSelect_ShapeTypeFilter(global::StdSelect_ShapeTypeFilter* nativeInstance) : base((global::SelectMgr_Filter*)nativeInstance)
        {
        }

        internal new global::StdSelect_ShapeTypeFilter* NativeInstance
        {
            get
            {
                return (global::StdSelect_ShapeTypeFilter*)_NativeInstance;
            }
        }
        
        /// <summary>
        /// Returns desired type of BRep subshapes
        /// </summary>
        public TopAbs_ShapeEnum Type()
        {
            // Goes through int, so TopAbs_ShapeEnum must keep the native numbering; no range check
            // is done.
            int ret = (int)(((global::StdSelect_ShapeTypeFilter*)_NativeInstance)->myType);
            GC.KeepAlive(this);
            return (TopAbs_ShapeEnum)(ret);
        }

        /// <summary>
        /// Builds a new wrapper on every call.
        /// </summary>
        internal static StdSelect_ShapeTypeFilter CreateDowncasted(global::StdSelect_ShapeTypeFilter* instance)
        {
            return new StdSelect_ShapeTypeFilter(instance);
        }
    }
}
