/*
 * Reads a native pointer vector's fields straight from native memory: a 32-bit element count at
 * offset 0, a capacity at offset 4 and the array address at offset 8. Size, IsEmpty, RemoveLast
 * and both Clear overloads work on that count in place. Append, SetValue and the releasing Clear
 * go through Module1 routines. Each member ends with GC.KeepAlive, so the wrapper stays reachable
 * until the native access has finished.
 */
namespace TELVIBEX.Occt
{
    using System;
    using System.Drawing;
    using System.Runtime.InteropServices;

    public sealed unsafe class NCollection_BasePointerVector
        : global::TELVIBEX.Occt.BasePointerVectorHandle
    {
        /// <summary>
        /// Passes deleteOnFinalize as false to the base handle; the two-argument constructor lets
        /// the caller choose.
        /// </summary>
        public NCollection_BasePointerVector(global::NCollection_BasePointerVector* nativeInstance)
            : base(nativeInstance, false)
        {
        }

        public NCollection_BasePointerVector(global::NCollection_BasePointerVector* nativeInstance, bool deleteOnFinalize)
            : base(nativeInstance, deleteOnFinalize)
        {
        }

        public global::NCollection_BasePointerVector* NativeInstance
        {
            get
            {
                return (global::NCollection_BasePointerVector*)this._NativeInstance;
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsEmpty()
        {
            bool ret;
            // The count at offset 0 decides emptiness, so IsEmpty agrees with Size() == 0.
            ret = (*(int*)this.NativeInstance == 0);
            global::System.GC.KeepAlive(this);
            return ret;
        }

        public ulong Size()
        {
            ulong ret;
            // The int is cast through uint before widening, so the bits are kept rather than
            // sign-extended; a stored 5 becomes 5UL.
            ret = (ulong)(uint)(*(int*)this.NativeInstance);
            global::System.GC.KeepAlive(this);
            return ret;
        }

        public ulong Capacity()
        {
            ulong ret;
            // Capacity is the separate int at offset 4, read the same way as the count.
            ret = (ulong)(uint)(*(int*)((byte*)this.NativeInstance + 4));
            global::System.GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Only the count changes; the pointer in the last slot stays in the array. On an empty
        /// vector the count goes from 0 to -1, since nothing is checked.
        /// </summary>
        public void RemoveLast()
        {
            *(int*)this.NativeInstance -= 1;
            global::System.GC.KeepAlive(this);
        }

        public void Clear()
        {
            *(int*)this.NativeInstance = 0;
            global::System.GC.KeepAlive(this);
        }

        public void Clear([
            MarshalAs(UnmanagedType.U1)] bool theReleaseMemory)
        {
            global::NCollection_BasePointerVector* __local_this;
            __local_this = this.NativeInstance;
            // With false this matches Clear(). With true the vector is first handed to
            // Module1.aiou, and in both cases the count is reset to zero afterwards.
            if (theReleaseMemory)
            {
                global::Module1.aiou(__local_this);
            }
            *(int*)__local_this = 0;
            global::System.GC.KeepAlive(this);
        }

        public unsafe IntPtr GetArray()
        {
            IntPtr ret;
            // The array address is read as a 32-bit int at offset 8 and widened into an IntPtr.
            ret = new IntPtr(*(int*)((byte*)this.NativeInstance + 8));
            IntPtr __retVal = ret;
            global::System.GC.KeepAlive(this);
            return __retVal;
        }

        public void Append(IntPtr thePnt)
        {
            global::Module1.akso(this.NativeInstance, thePnt.ToPointer());
            global::System.GC.KeepAlive(this);
        }

        public void SetValue(ulong theInd,
            IntPtr thePnt)
        {
            // theInd is truncated to uint before the call, so only its low 32 bits reach the
            // native routine.
            global::Module1.apcl(this.NativeInstance, (uint)theInd, thePnt.ToPointer());
            global::System.GC.KeepAlive(this);
        }
    }
}
