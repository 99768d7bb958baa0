using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace TELVIBEX.Occt
{
    public unsafe sealed partial class Prs3d_InvalidAngle :  Standard_RangeError
    {
        public unsafe Prs3d_InvalidAngle(global::Prs3d_InvalidAngle* nativeInstance) : base((global::Standard_RangeError*)nativeInstance)
        {
        }

        public new global::Prs3d_InvalidAngle* NativeInstance => (global::Prs3d_InvalidAngle*)_NativeInstance;

        /// <summary>
        /// Standard_RangeError::Raise().
        /// </summary>
        public static void Raise(string theMessage)
        {
            // The message is copied into an unmanaged ANSI buffer for the native call. That buffer
            // is freed once the call returns or throws.
            sbyte* theMessagePtr = (sbyte*)Marshal.StringToHGlobalAnsi(theMessage);
            try
            {
                NativeMethods.Prs3d_InvalidAngle_Raise(theMessagePtr);
            }
            finally
            {
                Marshal.FreeHGlobal((IntPtr)theMessagePtr);
            }
        }

        public static Prs3d_InvalidAngle CreateDowncasted(global::Prs3d_InvalidAngle* instance)
        {
            return new Prs3d_InvalidAngle(instance);
        }
    }
}
