/*
 * Wraps a native avg map through NativeMapBase4, forwarding operations to Module1 and reading its
 * size as an Int32 at byte offset 20. Assign follows the same pattern as the indexed map: it
 * obtains and builds a new native map, fills it through two zpb calls, and returns it in a new
 * owning wrapper. The nested Iterator wraps an avg Iterator pointer through NativeMapIteratorBase4
 * and exposes its state and Int32 value.
 */
namespace TELVIBEX.Occt;

using System;
using System.Diagnostics.CodeAnalysis;
using NativeMapOfOwners = global::avg;

public sealed unsafe class SelectMgr_MapOfOwners :
    NativeMapBase4
{
    public SelectMgr_MapOfOwners(NativeMapOfOwners* nativeInstance, Boolean deleteOnFinalize) : base(nativeInstance, deleteOnFinalize) 
    {
    }   

    public SelectMgr_MapOfOwners(NativeMapOfOwners* nativeInstance) : base(nativeInstance, true)
    {
    }   

    public NativeMapOfOwners* NativeInstance 
    {
        get => (NativeMapOfOwners*)_NativeInstance;   
    }

    public void Exchange(SelectMgr_MapOfOwners theOther)
    {
        Module1.kcf((global::NCollection_BaseMap*)_NativeInstance, (global::NCollection_BaseMap*)theOther._NativeInstance);
        GC.KeepAlive(this);
    }

    public SelectMgr_MapOfOwners Assign(SelectMgr_MapOfOwners theOther)
    {
        NativeMapOfOwners* __ret;
        // If aipf returns null, __ret stays null and the method returns null instead of a wrapper.
        var __nativeResult1 = (NativeMapOfOwners*)Module1.aipf(32u);
        var r = false;
        try
        {
            if (__nativeResult1 is not null)
            {
                __ret = Module1.zpd(__nativeResult1);
                r = true;
            }
            else
            {
                __ret = null;
                r = true;
            }
        }
        finally
        {
            if (!r)
            {
                // Runs only when zpd threw, handing the pointer from aipf and Module1.kgk to
                // ___CxxCallUnwindDelDtor.
                Module1.___CxxCallUnwindDelDtor ((delegate*<void*, void>)(&Module1.kgk), (void*)__nativeResult1);
            }
        }
        NativeMapOfOwners* _1 = theOther._NativeInstance;
        var __result0 = Module1.zpb(_NativeInstance, _1);
        Module1.zpb(__ret, __result0);
        GC.KeepAlive(this);
        return __ret is null ? null : new SelectMgr_MapOfOwners(__ret);
    }
    
    public void ReSize(System.Int32 N)
    {
        Module1.zoz (_NativeInstance, N);
        GC.KeepAlive(this);
    }

    public System.Int32 Size()
    {
        System.Int32 __ret = (*(System.Int32*) ((System.Byte*) _NativeInstance + 20));
        GC.KeepAlive(this);
        return __ret;
    }

    public sealed unsafe class Iterator : NativeMapIteratorBase4
    {
        public Iterator(NativeMapOfOwners.Iterator* nativeInstance, Boolean deleteOnFinalize) : base(nativeInstance, deleteOnFinalize) 
        {
        }   

        public Iterator(NativeMapOfOwners.Iterator* nativeInstance) : base(nativeInstance, true)
        {
        }   

        public NativeMapOfOwners.Iterator* NativeInstance 
        {
            get => (NativeMapOfOwners.Iterator*)_NativeInstance;   
        }

        public System.Int32 ChangeValue
        {
            get
            {
                // Reads through the address returned by ajfo, and the setter writes through the
                // same address, so a change lands in native storage rather than in a copy.
                System.Int32 __ret = *Module1.ajfo (_NativeInstance);
                GC.KeepAlive(this);
                return __ret;
            }

            set
            {

                *Module1.ajfo (_NativeInstance) = value;
                GC.KeepAlive(this);
            }
        }
        
        public System.Boolean More()
        {
            // More is derived from an Int32 at byte offset 12 of the native iterator: any nonzero
            // value means true.
            var __ret = (*(System.Int32*) ((System.Byte*) _NativeInstance + 12)) != 0;
            GC.KeepAlive(this);
            return __ret;
        }
        
        public void Next()
        {
            // Next casts to the base iterator type, so it relies on the avg iterator starting with
            // that base layout.
            Module1.kcq ((global::NCollection_BaseMap.Iterator*)_NativeInstance);
            GC.KeepAlive(this);
        }

        public System.Int32 Value()
        {
            System.Int32 __ret = *Module1.apnt (_NativeInstance);
            GC.KeepAlive(this);
            return __ret;
        }
    }
}
