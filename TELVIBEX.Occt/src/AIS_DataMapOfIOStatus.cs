/*
 * Wraps a native map for managed callers. The outer class forwards Exchange, Assign and ReSize to
 * Module1 functions and reads Size straight from native memory. The nested Iterator reads More the
 * same way and passes itself to Module1.kcq in Next. In both classes, the ref constructor borrows
 * a caller-owned struct that is never deleted, while the pointer constructor gives the base class
 * ownership for release at dispose or finalization. Each method that touches native memory ends
 * with GC.KeepAlive(this), so the wrapper cannot be finalized, and its native object released,
 * while that access is still running.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using opencascade;


namespace TELVIBEX.Occt
{
    public sealed unsafe class AIS_DataMapOfIOStatus : OwnedNativeHandle
    {
        public sealed unsafe class Iterator : IteratorNativeHandle
        {
            /// <summary>
            /// The struct's address is stored with deleteOnFinalize false, so the caller must keep
            /// the struct alive for as long as this wrapper is used.
            /// </summary>
            public Iterator(ref NativeDataMap3.Iterator nativeInstance) : base((NativeDataMap3.Iterator*) Unsafe.AsPointer(ref nativeInstance), false) { }
            public Iterator(NativeDataMap3.Iterator* nativeInstance) : base(nativeInstance, true) { }
            public NativeDataMap3.Iterator* NativeInstance => _NativeInstance;

            [return : MarshalAs(UnmanagedType.U1)]
            public bool More()
            {
                // Any non-zero int at byte offset 12 of the native iterator counts as true; no
                // native call is made.
                var result = (* (int*)((ulong)_NativeInstance + 12ul) != 0) ? 1 : 0;
                GC.KeepAlive(this);
                return result == 1  ;
            }
            public void Next()
            {
                Module1.kcq((NCollection_BaseMap.Iterator*) _NativeInstance);
                GC.KeepAlive(this);
            }
        }
    
        public AIS_DataMapOfIOStatus(ref NativeDataMap3 nativeInstance) : base((NativeDataMap3*) Unsafe.AsPointer(ref nativeInstance), false) { }
        public AIS_DataMapOfIOStatus(NativeDataMap3* nativeInstance) : base(nativeInstance, true) { }
        public NativeDataMap3* NativeInstance => _NativeInstance;

        public void Exchange(AIS_DataMapOfIOStatus theOther)
        {
            // A null theOther throws when its pointer is read, before any native call happens.
            Module1.kcf((NCollection_BaseMap*) _NativeInstance, (NCollection_BaseMap*) theOther._NativeInstance);
            GC.KeepAlive(this);
        }

        public AIS_DataMapOfIOStatus Assign(AIS_DataMapOfIOStatus theOther)
        {
            // Module1.nex runs only on a non-null block from Module1.aipf. If nex throws,
            // __constructed stays false and the finally block hands the block to the cleanup call
            // before the exception continues. A null block leaves __result0 null.
            var __ret = (NativeDataMap3*) Module1.aipf(32u);
            NativeDataMap3* __result0;
            bool __constructed = false;
            try
            {
                if (__ret != null)
                {
                    __result0 = Module1.nex(__ret);
                }
                else
                {
                    __result0 = null;
                }
                __constructed = true;
            }
            finally
            {
                if (!__constructed)
                {
                    Module1.___CxxCallUnwindDelDtor((delegate* <void*, void>) &Module1.kgk, __ret);
                }
            }
        
            var __arg0 = theOther._NativeInstance;
            // The result of the first Module1.neu call, made on this map and theOther, becomes the
            // second argument when neu is called on the new map.
            var __ret_send = Module1.neu(_NativeInstance, __arg0);
            Module1.neu(__result0, __ret_send);
            GC.KeepAlive(this);
            // The returned wrapper owns the new native map; this map's own pointer is untouched.
            return __result0 == null ? null : new AIS_DataMapOfIOStatus(__result0);
        }

        public void ReSize(int N)
        {
            Module1.nes(_NativeInstance, N);
            GC.KeepAlive(this);
        }

        public int Size()
        {
            // Size comes from the int at byte offset 20 of the map, with no native call.
            var __ret = * (int*)((ulong)_NativeInstance + 20ul);;
            GC.KeepAlive(this);
            return __ret;
        }
    }
}
