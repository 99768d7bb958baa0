/*
 * Wraps a native list of transient objects, offering the count read at byte offset 16 and in-place
 * reversal through aivh. Its Iterator holds an 8-byte native block; More reports that an item
 * remains when the block's first word is non-zero. The Iterator owns that block and frees it on
 * Dispose or finalization through NativeTransientIterator.
 */
namespace TELVIBEX.Occt
{
    using System;

    public sealed class TColStd_ListOfTransient : NCollection_BaseList
    {

        /// <summary>
        /// Returns the underlying native pointer
        /// </summary>
        public unsafe TransientListHandle* NativeInstance
        {
            get
            {
                return (TransientListHandle*)_NativeInstance;
            }
        }

        public unsafe int Size()
        {
            // Reads the int at offset 16 directly, as the other lists do, and keeps the wrapper
            // alive until the read completes.
            int returnVal = (int)(*(int*)((nint)_NativeInstance + (nint)16u));
            System.GC.KeepAlive(this);
            return returnVal;
        }

        /// <summary>
        /// Reverses the order of items in the list
        /// </summary>
        public unsafe void Reverse()
        {
            global::Module1.aivh(_NativeInstance);
            System.GC.KeepAlive(this);
        }

        public sealed class Iterator : NativeTransientIterator
        {

            /// <summary>
            /// deleteOnFinalize is fixed to true, so the Iterator frees the block it is given.
            /// </summary>
            public unsafe Iterator(TransientIteratorHandle* nativeInstance) : base(nativeInstance, (bool)(true))
            {
            }

            /// <summary>
            /// Returns the underlying native pointer
            /// </summary>
            public unsafe TransientIteratorHandle* NativeInstance
            {
                get
                {
                    return (TransientIteratorHandle*)_NativeInstance;
                }
            }

            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
            public unsafe bool More()
            {
                // Looks only at the first 32-bit word of the block; zero means there is no current
                // item.
                bool returnVal = (bool)((*(int*)_NativeInstance != (int)0) ? ((bool)(true)) : ((bool)(false)));
                System.GC.KeepAlive(this);
                return returnVal;
            }
        }
    }

}
