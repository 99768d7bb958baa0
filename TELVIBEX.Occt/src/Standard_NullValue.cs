using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Defines an exception object for the case when a result value is null but is expected to be non-zero.
    /// </summary>
    public sealed unsafe partial class Standard_NullValue : Standard_RangeError
    {
        public unsafe Standard_NullValue(global::Standard_NullValue* nativeInstance) : base((global::Standard_RangeError*)nativeInstance)
        {
        }

        
        public new unsafe global::Standard_NullValue* NativeInstance
        {
            get { unsafe { return (global::Standard_NullValue*)_NativeInstance; } }
        }
        
        /// <summary>
        /// Raise NullValue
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
                    Module1.abms(__arg0);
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
        public new static Standard_NullValue CreateDowncasted(global::Standard_NullValue* instance)
        {
            unsafe
            {
                return new Standard_NullValue(instance);
            }
        }
    }
}
