using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;
using System;

namespace TELVIBEX.Occt {
    /// <summary>
    /// A Filter to eliminate all the entities which are not planar or cylindrical faces.<br/>
    /// </summary>
    public sealed unsafe partial class StdSelect_FaceFilter : SelectMgr_Filter {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe StdSelect_FaceFilter(global::StdSelect_FaceFilter* nativeInstance) : base((global::SelectMgr_Filter*)nativeInstance)
        {
        }

        public new global::StdSelect_FaceFilter* NativeInstance
        {
            get
            {
                return (global::StdSelect_FaceFilter*)_NativeInstance;
            }
        }
        
        /// <summary>
        /// Sets the new type of faces (see StdSelect_TypeOfFace)
        /// </summary>
        public void SetType(StdSelect_TypeOfFace aNewType)
        {
            // The enum is cast by numeric value; StdSelect_TypeOfFace must keep the native
            // numbering.
            Module1.ajft((global::StdSelect_FaceFilter*)_NativeInstance, (global::StdSelect_TypeOfFace)(aNewType));
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Returns the type of the faces
        /// </summary>
        public StdSelect_TypeOfFace Type()
        {
            // Converted back by number, with no check that the value is a defined member.
            global::StdSelect_TypeOfFace ret = Module1.ajfs((global::StdSelect_FaceFilter*)_NativeInstance);
            GC.KeepAlive(this);
            return (StdSelect_TypeOfFace)(ret);
        }
        
        /// <summary>
        /// Builds a new wrapper on every call.
        /// </summary>
        public static StdSelect_FaceFilter CreateDowncasted(global::StdSelect_FaceFilter* instance)
        {
            return new StdSelect_FaceFilter(instance);
        }
    }
}
