/*
 * Wraps a native map object and forwards its operations to Module1 functions. Only Size reads the
 * native object directly, taking the count at offset 20. Assign is the one member that allocates:
 * it builds a new native object, runs oyy on it, and returns a wrapper that owns the result.
 */
using System;

namespace TELVIBEX.Occt
{
    public sealed partial class Aspect_XRActionMap : CollectionBase
    {
        /// <summary>
        /// This constructor passes deleteOnFinalize false, so the wrapper never releases the native
        /// object it is given.
        /// </summary>
        public unsafe Aspect_XRActionMap(NativeCollection* nativeInstance)
            : base(nativeInstance, false)
        {}

        public unsafe Aspect_XRActionMap(NativeCollection* nativeInstance, bool deleteOnFinalize)
            : base(nativeInstance, deleteOnFinalize)
        {}

        public unsafe NativeCollection* NativeInstance
        {
            get
            {
                return (NativeCollection*)_NativeInstance;
            }
        }

        public unsafe void Exchange(Aspect_XRActionMap theOther)
        {
            Module1.kcf((NCollection_BaseMap*)_NativeInstance, (NCollection_BaseMap*)theOther._NativeInstance);
            GC.KeepAlive(this);
        }

        public unsafe Aspect_XRActionMap Assign(Aspect_XRActionMap theOther)
        {
            // Allocates 32 bytes and initializes them with Module1.oza only when the allocation is
            // non-null. If that throws, the unwind helper runs kgk on the block and the exception
            // is rethrown.
            NativeCollection* retVal = (NativeCollection*)Module1.aipf(32);
            try
            {
                if (retVal != null)
                {
                    retVal = Module1.oza(retVal);
                }
            }
            catch (Exception)
            {
                Module1.___CxxCallUnwindDelDtor((delegate* <void*, void>) &Module1.kgk, retVal);
                throw;
            }
            var otherInstance = (NativeCollection*)theOther._NativeInstance;
            var thisInstance = (NativeCollection*)_NativeInstance;
            // oyy runs first with this and theOther, then with the new object and that first
            // result.
            var ret = ((NativeCollection*)Module1.oyy(thisInstance, otherInstance));
            Module1.oyy(retVal, ret);
            GC.KeepAlive(this);
            // The returned wrapper is built with deleteOnFinalize true, so it owns the new native
            // object.
            return retVal == null ? null : new Aspect_XRActionMap(retVal, true);
        }

        public unsafe void ReSize(Int32 N)
        {
            Module1.pjr((NativeCollection*)_NativeInstance, (Int32)N);
            GC.KeepAlive(this);
        }

        public unsafe void Swap(Int32 theIndex1, Int32 theIndex2)
        {
            Module1.akbq((NativeCollection*)_NativeInstance, (Int32)theIndex1, (Int32)theIndex2);
            GC.KeepAlive(this);
        }

        public unsafe void RemoveLast()
        {
            Module1.akbp((NativeCollection*)_NativeInstance);
            GC.KeepAlive(this);
        }

        public unsafe void RemoveFromIndex(Int32 theIndex)
        {
            Module1.akbo((NativeCollection*)_NativeInstance, (Int32)theIndex);
            GC.KeepAlive(this);
        }

        public unsafe void RemoveKey(TCollection_AsciiString theKey1)
        {
            Module1.oyu((NativeCollection*)_NativeInstance, ((global::TCollection_AsciiString*)theKey1.NativeInstance));
            GC.KeepAlive(this);
        }

        public unsafe Int32 Size()
        {
            var ret = (Int32)(*(Int32*)((byte*)_NativeInstance + 20));
            GC.KeepAlive(this);
            return ret;
        }
    }
}
