using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Defines an exception object raised when a method referencing an object operates on a Null object. <br></br>
    /// </summary>
    public sealed unsafe partial class Standard_NullObject : Standard_DomainError
    {
        public unsafe Standard_NullObject(global::Standard_NullObject* nativeInstance) : base((global::Standard_DomainError*)nativeInstance)
        {
        }

        
        public new unsafe global::Standard_NullObject* NativeInstance
        {
            get { unsafe { return (global::Standard_NullObject*)_NativeInstance; } }
        }
        
        /// <summary>
        /// Raise NullObject
        /// </summary>
        public new static void Raise(string theMessage)
        {
            unsafe
            {
                // The message is copied to unmanaged ANSI memory and freed once the call returns or throws.
                // A null message becomes a null pointer.
                var __arg0 = (sbyte*)Marshal.StringToHGlobalAnsi(theMessage);
                try
                {
                    Module1.abnc(__arg0);
                }
                finally
                {
                    Marshal.FreeHGlobal((IntPtr)__arg0);
                }
            }
        }

        /// <summary>
        /// There is no null or type check here. The class is sealed, so the pointer is wrapped as
        /// is. A null instance still yields a wrapper object.
        /// </summary>
        public new static Standard_NullObject CreateDowncasted(global::Standard_NullObject* instance)
        {
            unsafe
            {
                return new Standard_NullObject(instance);
            }
        }
    }
}
