/*
 * Wraps a native Standard_GUID, building on NativeGuidBase, and forwards comparison and assignment
 * to native functions in Module1. Each instance method passes its own native pointer, plus the
 * argument's where there is one, and keeps this wrapper alive until the native call returns.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public sealed unsafe class Standard_GUID : NativeGuidBase
    {
        
        /// <summary>
        /// Wraps a GUID held by reference without taking ownership, so disposing the wrapper does
        /// not free it.
        /// </summary>
        public Standard_GUID(ref global::Standard_GUID nativeInstance) :
            base((global::Standard_GUID*)Unsafe.AsPointer(ref nativeInstance), false)
        {
        }
        
        /// <summary>
        /// Takes ownership of the pointer, so disposal or finalization frees it.
        /// </summary>
        public Standard_GUID(global::Standard_GUID* nativeInstance) :
            base(nativeInstance, true)
        {
        }
        
        public unsafe global::Standard_GUID* NativeInstance
        {
            get { unsafe { return (global::Standard_GUID*)_NativeInstance; } }
        }

        public bool IsSame(Standard_GUID uid)
        {
            unsafe
            {
                var __ret = Module1.aqqh(_NativeInstance, uid.NativeInstance);
                // Keeps this wrapper reachable until the native call finishes, so a finalizer
                // cannot free its native GUID during the call.
                GC.KeepAlive(this);
                return __ret;
            }
        }

        public bool IsNotSame(Standard_GUID uid)
        {
            unsafe
            {
                var __ret = Module1.aqqg(_NativeInstance, uid.NativeInstance);
                GC.KeepAlive(this);
                return __ret;
            }
        }

        public void Assign(Standard_UUID uid)
        {
            unsafe
            {
                Module1.aqqf(_NativeInstance, uid.NativeInstance);
                GC.KeepAlive(this);
            }
        }

        public void Assign(Standard_GUID uid)
        {
            unsafe
            {
                Module1.aqqe(_NativeInstance, uid.NativeInstance);
                GC.KeepAlive(this);
            }
        }

        public static bool CheckGUIDFormat(string aGuid)
        {
            unsafe
            {
                // The string is copied into unmanaged ANSI memory for the native check and freed
                // right afterwards; a null string becomes a null pointer.
                var __arg0 = (sbyte*)Marshal.StringToHGlobalAnsi(aGuid);
                var __ret = Module1.aqqd(__arg0);
                Marshal.FreeHGlobal((IntPtr)__arg0);
                return __ret;
            }
        }
    }
}
