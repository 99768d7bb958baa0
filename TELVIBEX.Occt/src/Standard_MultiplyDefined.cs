using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public sealed unsafe partial class Standard_MultiplyDefined : Standard_DomainError
    {
        public unsafe Standard_MultiplyDefined(global::Standard_MultiplyDefined* nativeInstance) : base((global::Standard_DomainError*)nativeInstance)
        {
        }

        
        public new unsafe global::Standard_MultiplyDefined* NativeInstance
        {
            get { unsafe { return (global::Standard_MultiplyDefined*)_NativeInstance; } }
        }
        
        /// <summary>
        /// Raise MultiplyDefined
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
                    Module1.abod(__arg0);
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
        public new static Standard_MultiplyDefined CreateDowncasted(global::Standard_MultiplyDefined* instance)
        {
            unsafe
            {
                return new Standard_MultiplyDefined(instance);
            }
        }
    }
}
