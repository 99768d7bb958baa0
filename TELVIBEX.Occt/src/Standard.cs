/*
 * Gives static access to the native memory manager. Allocation, aligned allocation, reallocation,
 * freeing and purging all forward to Module1 routines, and addresses pass in and out as IntPtr.
 * GetAllocatorType casts Module1.aqsi's int result to AllocatorType. The instance wrapper adds
 * nothing beyond what NativeStandardBase provides.
 */
namespace TELVIBEX.Occt
{
    using System;

    public sealed unsafe class Standard
        : global::TELVIBEX.Occt.NativeStandardBase
    {
        /// <summary>
        /// GetAllocatorType casts the native int into this enum, so a value outside 0 to 3 still
        /// casts and gives an unnamed member.
        /// </summary>
        public enum AllocatorType : int
        {
            NATIVE = 0,
            OPT = 1,
            TBB = 2,
            JEMALLOC = 3,
        }

        /// <summary>
        /// A borrowing wrapper: deleteOnFinalize is false, so releasing it never calls
        /// DeleteInstance.
        /// </summary>
        public Standard(global::Standard* nativeInstance)
            : base(nativeInstance, false)
        {
        }

        public Standard(global::Standard* nativeInstance, bool deleteOnFinalize)
            : base(nativeInstance, deleteOnFinalize)
        {
        }

        public global::Standard* NativeInstance
        {
            get
            {
                return (global::Standard*)this._NativeInstance;
            }
        }

        public static global::TELVIBEX.Occt.Standard.AllocatorType GetAllocatorType()
        {
            global::TELVIBEX.Occt.Standard.AllocatorType ret;
            ret = (global::TELVIBEX.Occt.Standard.AllocatorType)global::Module1.aqsi();
            return ret;
        }

        public static unsafe IntPtr Allocate(ulong theSize)
        {
            IntPtr ret;
            // theSize must fit in uint; a larger value throws OverflowException. AllocateOptimal,
            // Reallocate and AllocateAligned convert their sizes the same way.
            void* retval = global::Module1.aipf(checked((uint)theSize));
            ret = new IntPtr(retval);
            return ret;
        }

        public static unsafe IntPtr AllocateOptimal(ulong theSize)
        {
            IntPtr ret;
            // The native result is returned as an IntPtr without any null check.
            void* retval = global::Module1.ajmf(checked((uint)theSize));
            ret = new IntPtr(retval);
            return ret;
        }

        public static unsafe void Free(IntPtr thePtr)
        {
            // The pointer goes to Module1.aiop, the same routine NativeStandardBase.DeleteInstance
            // uses for owned instances.
            global::Module1.aiop(thePtr.ToPointer());
        }

        public static unsafe IntPtr Reallocate(IntPtr theStorage,
            ulong theNewSize)
        {
            IntPtr ret;
            // The old address is passed on unchanged, and the returned address may differ from it.
            void* retval = global::Module1.aipq(theStorage.ToPointer(), checked((uint)theNewSize));
            ret = new IntPtr(retval);
            return ret;
        }

        public static unsafe IntPtr AllocateAligned(ulong theSize,
            ulong theAlign)
        {
            IntPtr ret;
            // Only theSize is checked; theAlign is truncated to uint without a check, so
            // 0x1_0000_0040 would pass 64.
            void* retval = global::Module1.aqsh(checked((uint)theSize), (uint)theAlign);
            ret = new IntPtr(retval);
            return ret;
        }

        public static unsafe void FreeAligned(IntPtr thePtrAligned)
        {
            // Uses its own routine, Module1.aqsg, rather than the aiop routine behind Free.
            global::Module1.aqsg(thePtrAligned.ToPointer());
        }

        public static int Purge()
        {
            // Returns Module1.aqsf's int result unchanged.
            int ret = global::Module1.aqsf();
            return ret;
        }
    }
}
