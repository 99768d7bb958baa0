using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System;

namespace TELVIBEX.Occt {
    /// <summary>
    /// Defines OWN object which make BRep shape to detect easily BRep primitives
    /// </summary>
    public sealed unsafe partial class StdSelect_BRepOwner : SelectMgr_EntityOwner {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe StdSelect_BRepOwner(global::StdSelect_BRepOwner* nativeInstance) : base((global::SelectMgr_EntityOwner*)nativeInstance)
        {
        }

        public new global::StdSelect_BRepOwner* NativeInstance
        {
            get
            {
                return (global::StdSelect_BRepOwner*)_NativeInstance;
            }
        }
        
        /// <summary>
        /// No available documentation.
        /// </summary>
        [return: MarshalAsAttribute(UnmanagedType.U1)]
        public bool HasShape()
        {
            bool ret = Module1.HasOwnerShape((global::StdSelect_BRepOwner*)_NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }
        
        /// <summary>
        /// Checks if custom highlight mode is set
        /// </summary>
        [return: MarshalAsAttribute(UnmanagedType.U1)]
        public bool HasHilightMode()
        {
            // -1 is the sentinel for no custom mode, so SetHilightMode(-1) has the same effect as
            // ResetHilightMode.
            bool __ret = ((global::StdSelect_BRepOwner*)_NativeInstance)->myHilightMode != -1;
            GC.KeepAlive(this);
            return __ret;
        }
        
        /// <summary>
        /// Sets custom highlight mode
        /// </summary>
        public void SetHilightMode(int theMode)
        {
            ((global::StdSelect_BRepOwner*)_NativeInstance)->myHilightMode = theMode;
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Resets custom highlight mode
        /// </summary>
        public void ResetHilightMode()
        {
            ((global::StdSelect_BRepOwner*)_NativeInstance)->myHilightMode = -1;
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Returns custom highlight mode
        /// </summary>
        public int HilightMode()
        {
            // Returns -1 when no custom mode is set.
            int ret = ((global::StdSelect_BRepOwner*)_NativeInstance)->myHilightMode;
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Builds a new wrapper on every call, even for a pointer that already has one.
        /// </summary>
        public static StdSelect_BRepOwner CreateDowncasted(global::StdSelect_BRepOwner* instance)
        {
            return new StdSelect_BRepOwner(instance);
        }
    }
}
