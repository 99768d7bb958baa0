/*
 * Wraps a native StdSelect_Shape pointer as a PrsMgr_PresentableObject and lets callers replace
 * its held shape in place through Shape.
 */
using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;
using System;

namespace TELVIBEX.Occt {
    /// <summary>
    /// Presentable object holding a shape.
    /// </summary>
    public sealed unsafe partial class StdSelect_Shape : PrsMgr_PresentableObject {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe StdSelect_Shape(global::StdSelect_Shape* nativeInstance) : base((global::PrsMgr_PresentableObject*)nativeInstance)
        {
        }

        public new global::StdSelect_Shape* NativeInstance
        {
            get
            {
                return (global::StdSelect_Shape*)_NativeInstance;
            }
        }
        
        /// <summary>
        /// Sets new shape.
        /// </summary>
        public void Shape(TopoDS_Shape theShape)
        {
            // A null theShape throws here, before any native call is made.
            global::TopoDS_Shape* __slot__native__ = theShape.NativeInstance;
            // The target is the native object's address plus 232 bytes, passed with theShape's
            // pointer to Module1.auhu; the offset depends on the native object's layout and must
            // change with it.
            Module1.auhu((global::TopoDS_Shape*)((byte*)_NativeInstance + 232), __slot__native__);
            GC.KeepAlive(this);
        }

        public static StdSelect_Shape CreateDowncasted(global::StdSelect_Shape* instance)
        {
            return new StdSelect_Shape(instance);
        }
    }
}
