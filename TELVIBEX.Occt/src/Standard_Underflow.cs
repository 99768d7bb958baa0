using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public sealed unsafe partial class Standard_Underflow : Standard_NumericError
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe Standard_Underflow(global::Standard_Underflow* nativeInstance) : base((global::Standard_NumericError*)nativeInstance)
        {
        }

        
        public new unsafe global::Standard_Underflow* NativeInstance
        {
            get { unsafe { return (global::Standard_Underflow*)_NativeInstance; } }
        }
        
        /// <summary>
        /// Raise Underflow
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
                    Module1.abke(__arg0);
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
        public new static Standard_Underflow CreateDowncasted(global::Standard_Underflow* instance)
        {
            unsafe
            {
                return new Standard_Underflow(instance);
            }
        }
    }
}
