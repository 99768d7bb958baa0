/*
 * Wraps native Standard_Persistent on top of Standard_Transient and exposes one int field,
 * TypeNum, by reading and writing native memory directly.
 */
using System;
using static global::Module1;

namespace TELVIBEX.Occt
{
    public sealed class Standard_Persistent : Standard_Transient
    {
        public unsafe Standard_Persistent(global::Standard_Persistent* nativeInstance) : base((global::Standard_Transient*)nativeInstance)
        {
        }
        
        public new unsafe global::Standard_Persistent* NativeInstance
        {
            get
            {
                return (global::Standard_Persistent*)_NativeInstance;
            }
        }
        
        
        public unsafe int TypeNum
        {
            get
            {
                // The value sits at byte offset 8 from the native object's address. The getter and
                // the setter both use that offset, and neither calls a native function.
                int __ret = *(int*)((IntPtr)_NativeInstance + 8);
                GC.KeepAlive(this);
                return __ret;
            }
            set
            {
                *(int*)((IntPtr)_NativeInstance + 8) = value;
                GC.KeepAlive(this);
            }
        }
        
        
        public static new unsafe Standard_Persistent CreateDowncasted(global::Standard_Persistent* instance)
        {
            return new Standard_Persistent(instance);
        }
    }
}
