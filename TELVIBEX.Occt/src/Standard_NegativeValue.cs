using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public sealed unsafe partial class Standard_NegativeValue : Standard_RangeError
    {
        public unsafe Standard_NegativeValue(global::Standard_NegativeValue* nativeInstance) : base((global::Standard_RangeError*)nativeInstance)
        {
        }

        
        public new unsafe global::Standard_NegativeValue* NativeInstance
        {
            get { unsafe { return (global::Standard_NegativeValue*)_NativeInstance; } }
        }
        
        /// <summary>
        /// Raise NegativeValue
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
                    Module1.abnt(__arg0);
                }
                finally
                {
                    Marshal.FreeHGlobal((IntPtr)__arg0);
                }
            }
        }

        /// <summary>
        /// There is no null or type check here. The class is sealed, so the pointer is wrapped as
        /// is.
        /// </summary>
        public new static Standard_NegativeValue CreateDowncasted(global::Standard_NegativeValue* instance)
        {
            unsafe
            {
                return new Standard_NegativeValue(instance);
            }
        }
    }
}
