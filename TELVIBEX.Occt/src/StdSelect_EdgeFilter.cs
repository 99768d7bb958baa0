using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;
using System;

namespace TELVIBEX.Occt {
    /// <summary>
    /// A Filter to eliminate all the entities which are not linear and rectilinear edges.<br/>
    /// </summary>
    public sealed unsafe partial class StdSelect_EdgeFilter : SelectMgr_Filter {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe StdSelect_EdgeFilter(global::StdSelect_EdgeFilter* nativeInstance) : base((global::SelectMgr_Filter*)nativeInstance)
        {
        }

        public new global::StdSelect_EdgeFilter* NativeInstance
        {
            get
            {
                return (global::StdSelect_EdgeFilter*)_NativeInstance;
            }
        }
        
        /// <summary>
        /// Sets the new type of edges (see StdSelect_TypeOfEdge)
        /// </summary>
        public void SetType(StdSelect_TypeOfEdge aNewType)
        {
            // The enum is cast by numeric value; StdSelect_TypeOfEdge must keep the native
            // numbering.
            Module1.ajfw((global::StdSelect_EdgeFilter*)_NativeInstance, (global::StdSelect_TypeOfEdge)(aNewType));
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Returns the type of the edges
        /// </summary>
        public StdSelect_TypeOfEdge Type()
        {
            // Converted back by number, with no check that the value is a defined member.
            global::StdSelect_TypeOfEdge ret = Module1.ajfv((global::StdSelect_EdgeFilter*)_NativeInstance);
            GC.KeepAlive(this);
            return (StdSelect_TypeOfEdge)(ret);
        }

        /// <summary>
        /// Builds a new wrapper on every call.
        /// </summary>
        public static StdSelect_EdgeFilter CreateDowncasted(global::StdSelect_EdgeFilter* instance)
        {
            return new StdSelect_EdgeFilter(instance);
        }
    }
}
