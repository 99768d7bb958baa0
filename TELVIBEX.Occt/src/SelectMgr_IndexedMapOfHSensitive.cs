/*
 * Wraps a native avf map through NativeObjectBase7 and forwards its operations to Module1 calls on
 * the stored pointer. Size instead reads an Int32 at byte offset 20 directly. Assign builds a
 * separate native map and returns it in a new owning wrapper, leaving this wrapper's pointer
 * unchanged.
 */
namespace TELVIBEX.Occt;

using System;
using System.Diagnostics.CodeAnalysis;
using NativeIndexedMapOfHSensitive = global::avf;

public sealed unsafe partial class SelectMgr_IndexedMapOfHSensitive :
    NativeObjectBase7
{
    public SelectMgr_IndexedMapOfHSensitive(NativeIndexedMapOfHSensitive* nativeInstance, Boolean deleteOnFinalize) : base(nativeInstance, deleteOnFinalize) 
    {
    }   

    public SelectMgr_IndexedMapOfHSensitive(NativeIndexedMapOfHSensitive* nativeInstance) : base(nativeInstance, true)
    {
    }   

    public NativeIndexedMapOfHSensitive* NativeInstance 
    {
        get => (NativeIndexedMapOfHSensitive*)_NativeInstance;   
    }

    public void Exchange(SelectMgr_IndexedMapOfHSensitive theOther)
    {
        // Both maps are handed to Module1.kcf as NCollection_BaseMap pointers; a null theOther
        // throws NullReferenceException before the call.
        Module1.kcf((global::NCollection_BaseMap*)_NativeInstance, (global::NCollection_BaseMap*)theOther._NativeInstance);
        GC.KeepAlive(this);
    }

    public SelectMgr_IndexedMapOfHSensitive Assign(SelectMgr_IndexedMapOfHSensitive theOther)
    {
        NativeIndexedMapOfHSensitive* __ret;
        var __nativeResult1 = (NativeIndexedMapOfHSensitive*)Module1.aipf(32u);
        // r stays false only if Module1.zpn throws. In that case the finally block passes the
        // pointer from aipf, with Module1.kgk, to ___CxxCallUnwindDelDtor.
        var r = false;
        try
        {
            if (__nativeResult1 is not null)
            {
                __ret = Module1.zpn(__nativeResult1);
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
                Module1.___CxxCallUnwindDelDtor ((delegate*<void*, void>)(&Module1.kgk), (void*)__nativeResult1);
            }
        }
        NativeIndexedMapOfHSensitive* _1 = theOther._NativeInstance;
        // zpl is first applied to this map and theOther, then its result is applied to the new
        // map.
        var __result0 = Module1.zpl(_NativeInstance, _1);
        Module1.zpl(__ret, __result0);
        GC.KeepAlive(this);
        // A null result from aipf gives null here; otherwise the new wrapper owns the map and
        // frees it on disposal.
        return __ret is null ? null : new SelectMgr_IndexedMapOfHSensitive(__ret);
    }
    
    public void ReSize(System.Int32 theExtent)
    {
        Module1.zpj (_NativeInstance, theExtent);
        GC.KeepAlive(this);
    }

    public void Swap(System.Int32 theIndex1, System.Int32 theIndex2)
    {
        Module1.apnz (_NativeInstance, theIndex1, theIndex2);
        GC.KeepAlive(this);
    }

    public void RemoveLast()
    {
        Module1.apny (_NativeInstance);
        GC.KeepAlive(this);
    }

    public void RemoveFromIndex(System.Int32 theIndex)
    {
        Module1.apnx (_NativeInstance, theIndex);
        GC.KeepAlive(this);
    }

    public System.Int32 Size()
    {
        System.Int32 __ret = (*(System.Int32*) ((System.Byte*) _NativeInstance + 20));
        GC.KeepAlive(this);
        return __ret;
    }
}
