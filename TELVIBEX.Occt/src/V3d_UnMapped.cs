/*
 * Wraps a native V3d_UnMapped error and offers a static Raise that hands a message to Module1.agxx
 * as an ANSI C string.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public sealed unsafe partial class V3d_UnMapped : Standard_DomainError
    {
        public unsafe V3d_UnMapped(global::V3d_UnMapped* nativeInstance) : base((global::Standard_DomainError*)nativeInstance)
        {
        }

        public global::V3d_UnMapped* NativeInstance { get => (global::V3d_UnMapped*)_NativeInstance; }
        
        public static  void Raise(string theMessage)
        {
            // The string is copied into unmanaged memory and freed in the finally block even when
            // Module1.agxx throws; a null message becomes a null pointer.
            var native_theMessage = (sbyte*)Marshal.StringToHGlobalAnsi(theMessage);
            try
            {
                Module1.agxx(native_theMessage);
            }
            finally
            {
                Marshal.FreeHGlobal((IntPtr)native_theMessage);
            }
        }
        
        public static V3d_UnMapped CreateDowncasted(global::V3d_UnMapped* instance)
        {
            return new V3d_UnMapped(instance);
        }
    }
}
