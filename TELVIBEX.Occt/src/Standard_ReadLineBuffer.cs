/*
 * Wraps a native Standard_ReadLineBuffer. Its multiline flags are read and written directly as the
 * bytes at offsets 29 and 30 of the native object, while Clear goes through Module1.abkm. The
 * getters and setters use the same two bytes, so whatever SetMultilineMode writes is what
 * IsMultilineMode and ToPutGapInMultiline report.
 */
using System;
using System.Runtime.CompilerServices;

namespace TELVIBEX.Occt
{
    public sealed unsafe class Standard_ReadLineBuffer : NativeReadLineHandle
    {
        
        public Standard_ReadLineBuffer(ref global::Standard_ReadLineBuffer nativeInstance) :
            base((global::Standard_ReadLineBuffer*)Unsafe.AsPointer(ref nativeInstance), false)
        {
        }
        
        public Standard_ReadLineBuffer(global::Standard_ReadLineBuffer* nativeInstance) :
            base(nativeInstance, true)
        {
        }
        
        public unsafe global::Standard_ReadLineBuffer* NativeInstance
        {
            get { unsafe { return (global::Standard_ReadLineBuffer*)_NativeInstance; } }
        }

        public void Clear()
        {
            unsafe
            {
                Module1.abkm(_NativeInstance);
                GC.KeepAlive(this);
            }
        }

        public bool IsMultilineMode()
        {
            unsafe
            {
                // Any nonzero byte counts as true.
                var __ret = *((byte*)_NativeInstance + 29) != 0;
                GC.KeepAlive(this);
                return __ret;
            }
        }

        public bool ToPutGapInMultiline()
        {
            unsafe
            {
                // Reads the gap byte that both SetMultilineMode overloads write.
                var __ret = *((byte*)_NativeInstance + 30) != 0;
                GC.KeepAlive(this);
                return __ret;
            }
        }

        public void SetMultilineMode(bool theMultilineMode)
        {
            unsafe
            {
                // The one-argument form sets the multiline flag and also sets the gap byte to 1,
                // so a later ToPutGapInMultiline returns true whatever its earlier value.
                var __instance = _NativeInstance;
                *(bool*)((IntPtr)__instance + 29) = theMultilineMode;
                *((byte*)__instance + 30) = 1;
                GC.KeepAlive(this);
            }
        }

        public void SetMultilineMode(bool theMultilineMode, bool theToPutGap)
        {
            unsafe
            {
                // Writes both flags as given, so the caller can turn the gap off.
                var __instance = _NativeInstance;
                *(bool*)((IntPtr)__instance + 29) = theMultilineMode;
                *(bool*)((IntPtr)__instance + 30) = theToPutGap;
                GC.KeepAlive(this);
            }
        }
    }
}
