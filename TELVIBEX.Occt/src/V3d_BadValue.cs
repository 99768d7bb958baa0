/*
 * Wraps a native V3d bad-value error object: the constructor casts the pointer to the base error
 * type, and Raise sends a message through unmanaged ANSI memory that is freed even if the native
 * call throws.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public sealed unsafe partial class V3d_BadValue : Standard_OutOfRange
    {
        /// <summary>
        /// The cast only reinterprets the pointer. The base wrapper then holds it as a
        /// Standard_OutOfRange pointer.
        /// </summary>
        public unsafe V3d_BadValue(global::V3d_BadValue* nativeInstance) : base((global::Standard_OutOfRange*)nativeInstance)
        {
        }

        public global::V3d_BadValue* NativeInstance
        {
            get { return (global::V3d_BadValue*)_NativeInstance; }
        }

        public static void Raise(string theMessage)
        {
            // A null message is passed on as a null pointer.
            var arg0 = Marshal.StringToHGlobalAnsi(theMessage);
            try
            {
                NativeMethods.V3d_BadValue_Raise((sbyte*)arg0);
            }
            finally
            {
                // Frees the copy whether or not the native raise call returns.
                Marshal.FreeHGlobal((IntPtr)arg0);
            }
        }

        public static V3d_BadValue CreateDowncasted(global::V3d_BadValue* instance)
        {
            return new V3d_BadValue(instance);
        }
    }
}
