using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public sealed unsafe partial class Standard_ImmutableObject : Standard_DomainError
    {
        public unsafe Standard_ImmutableObject(global::Standard_ImmutableObject* nativeInstance) : base((global::Standard_DomainError*)nativeInstance)
        {
        }

        
        /// <summary>
        /// Reinterprets the stored base pointer as this native type without any check.
        /// </summary>
        public new unsafe global::Standard_ImmutableObject* NativeInstance
        {
            get { unsafe { return (global::Standard_ImmutableObject*)_NativeInstance; } }
        }
        
        /// <summary>
        /// Raise ImmutableObject
        /// </summary>
        public new static void Raise(string theMessage)
        {
            unsafe
            {
                // The message exists in unmanaged ANSI memory only for the native call and is
                // freed once the call returns or throws. A null message is passed as a null pointer.
                var __arg0 = (sbyte*)Marshal.StringToHGlobalAnsi(theMessage);
                try
                {
                    Module1.abpk(__arg0);
                }
                finally
                {
                    Marshal.FreeHGlobal((IntPtr)__arg0);
                }
            }
        }

        /// <summary>
        /// There is no null or type check here. The class is sealed, so there is no subclass to
        /// downcast to.
        /// </summary>
        public new static Standard_ImmutableObject CreateDowncasted(global::Standard_ImmutableObject* instance)
        {
            unsafe
            {
                return new Standard_ImmutableObject(instance);
            }
        }
    }
}
