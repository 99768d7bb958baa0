/*
 * Wraps a native Standard_ReadBuffer. Initialization is forwarded to Module1.abma, and IsDone
 * reads completion state straight from the native object's memory. NativeReadBufferHandle frees
 * owned pointers.
 */
using System;
using System.Runtime.CompilerServices;

namespace TELVIBEX.Occt
{
    public sealed unsafe class Standard_ReadBuffer : NativeReadBufferHandle
    {
        
        public Standard_ReadBuffer(ref global::Standard_ReadBuffer nativeInstance) :
            base((global::Standard_ReadBuffer*)Unsafe.AsPointer(ref nativeInstance), false)
        {
        }
        
        public Standard_ReadBuffer(global::Standard_ReadBuffer* nativeInstance) :
            base(nativeInstance, true)
        {
        }
        
        public unsafe global::Standard_ReadBuffer* NativeInstance
        {
            get { unsafe { return (global::Standard_ReadBuffer*)_NativeInstance; } }
        }

        public void Init(long theDataLen, ulong theChunkLen)
        {
            unsafe
            {
                
                // Same as the three-argument overload with theIsPartialPayload set to false. The
                // chunk length is cast to uint, so only its low 32 bits reach native code:
                // 4294967296 arrives as 0.
                Module1.abma(_NativeInstance, theDataLen, (uint)theChunkLen, false);
                GC.KeepAlive(this);
            }
        }

        public void Init(long theDataLen, ulong theChunkLen, bool theIsPartialPayload)
        {
            unsafe
            {
                
                // The same uint cast applies to theChunkLen here.
                Module1.abma(_NativeInstance, theDataLen, (uint)theChunkLen, theIsPartialPayload);
                GC.KeepAlive(this);
            }
        }

        public bool IsDone()
        {
            unsafe
            {
                var __instance = _NativeInstance;
                // Done when the two 64-bit values at offsets 4112 and 4104 of the native object
                // are equal; no native call is made.
                var __ret = *(long*)((IntPtr)__instance + 4112) == *(long*)((IntPtr)__instance + 4104) ? true : false;
                GC.KeepAlive(this);
                return __ret;
            }
        }
    }
}
