/*
 * Wraps a native Standard_ConstructionError under Standard_DomainError. Its static Raise passes a
 * message to Module1.abuo.
 */
namespace TELVIBEX.Occt
{
    using System;
    using System.Runtime.InteropServices;

    public sealed unsafe partial class Standard_ConstructionError
        : global::TELVIBEX.Occt.Standard_DomainError
    {
        public unsafe Standard_ConstructionError(global::Standard_ConstructionError* nativeInstance) : base((global::Standard_DomainError*)nativeInstance)
        {
        }

        public global::Standard_ConstructionError* NativeInstance
        {
            get
            {
                return (global::Standard_ConstructionError*)this._NativeInstance;
            }
        }

        public static void Raise(string theMessage)
        {
            sbyte* local_theMessage;
            // The message is copied into unmanaged ANSI memory for the native call. The finally
            // block frees it whether abuo returns or throws.
            local_theMessage = (sbyte*)Marshal.StringToHGlobalAnsi(theMessage);
            try
            {
                global::Module1.abuo(local_theMessage);
            }
            finally
            {
                Marshal.FreeHGlobal((IntPtr)local_theMessage);
            }
        }

        /// <summary>
        /// new hides the base CreateDowncasted, and this method always builds this sealed wrapper
        /// without any checks.
        /// </summary>
        public static new unsafe global::TELVIBEX.Occt.Standard_ConstructionError CreateDowncasted(
            global::Standard_ConstructionError* instance)
        {
            return new global::TELVIBEX.Occt.Standard_ConstructionError(instance);
        }
    }
}
