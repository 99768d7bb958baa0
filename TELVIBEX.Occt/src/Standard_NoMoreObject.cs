using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public sealed unsafe partial class Standard_NoMoreObject : Standard_DomainError
    {
        public unsafe Standard_NoMoreObject(global::Standard_NoMoreObject* nativeInstance) : base((global::Standard_DomainError*)nativeInstance)
        {
        }

        
        public new unsafe global::Standard_NoMoreObject* NativeInstance
        {
            get { unsafe { return (global::Standard_NoMoreObject*)_NativeInstance; } }
        }
        
        /// <summary>
        /// Raise NoMoreObject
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
                    Module1.abnj(__arg0);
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
        public new static Standard_NoMoreObject CreateDowncasted(global::Standard_NoMoreObject* instance)
        {
            unsafe
            {
                return new Standard_NoMoreObject(instance);
            }
        }
    }
}
