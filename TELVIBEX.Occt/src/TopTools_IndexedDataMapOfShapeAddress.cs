/*
 * Exposes a native TopTools_IndexedDataMapOfShapeAddress to managed code by forwarding each
 * operation to Module1 with the stored pointer. Reading Size and stepping the nested Iterator are
 * done by reading and writing integers at fixed byte offsets in the native object. After each
 * native call or memory access, GC.KeepAlive(this) holds the wrapper so its finalizer cannot free
 * owned memory mid-operation. The nested Iterator uses the same pattern on top of
 * NativeObjectIteratorBase.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public sealed unsafe partial class TopTools_IndexedDataMapOfShapeAddress : NativeObjectBase25
{
    /// <summary>
    /// A typed pointer is borrowed: the wrapper never deletes it.
    /// </summary>
    public TopTools_IndexedDataMapOfShapeAddress(TopTools_IndexedDataMapOfShapeAddress.__Internal* nativeInstance) : base(nativeInstance, false)
    {
    }
    /// <summary>
    /// A void pointer is adopted with deleteOnFinalize set, so disposing this wrapper deletes the
    /// native map.
    /// </summary>
    public TopTools_IndexedDataMapOfShapeAddress(void* nativeInstance) : base((__Internal*) nativeInstance, deleteOnFinalize: true)
    {
    }

    public __Internal* NativeInstance => _NativeInstance;
    
    public void Exchange(TopTools_IndexedDataMapOfShapeAddress theOther)
    {
        // Both maps are passed as NCollection_BaseMap pointers, so theOther must be undisposed or
        // a null pointer reaches native code.
        Module1.exchange((NCollection_BaseMap*) _NativeInstance, (NCollection_BaseMap*) theOther.NativeInstance);
        GC.KeepAlive(this);
    }
    
    public unsafe TopTools_IndexedDataMapOfShapeAddress Assign(TopTools_IndexedDataMapOfShapeAddress theOther)
    {
        TopTools_IndexedDataMapOfShapeAddress.__Internal* __ptr2_1;
        // Allocates 32 bytes for a fresh native map; if allocation returns null, the method
        // returns null instead of a wrapper.
        var native = (TopTools_IndexedDataMapOfShapeAddress.__Internal *) Module1.AllocateNative(32U);
        bool constructed = false;
        try
        {
        	if (native != null)
        	{
        		__ptr2_1 = TopTools_IndexedDataMapOfShapeAddress.__Internal.__CreateInstance(native);
        		constructed = true;
        	}
        	else
        	{
        		__ptr2_1 = null;
        		constructed = true;
        	}
        }
        finally
        {
        	// constructed is set in both branches, so this cleanup runs only when __CreateInstance
        	// throws, and then it frees the raw allocation.
        	if (!constructed)
        	{
        		Module1.___CxxCallUnwindDelDtor((delegate*<void*, void>)(&Module1.DeleteNativeObject), (void*)native);
        	}
        }
        TopTools_IndexedDataMapOfShapeAddress.__Internal* nativeInstance1 = NativeInstance;
        TopTools_IndexedDataMapOfShapeAddress.__Internal* other = theOther.NativeInstance;
        // Passes this map's and theOther's pointers to Module1.assign, then assigns the returned
        // map into the freshly created one.
        TopTools_IndexedDataMapOfShapeAddress.__Internal* __ptr2_2 = Module1.assign(nativeInstance1, other);

        Module1.assign(__ptr2_1, __ptr2_2);
        GC.KeepAlive(this);
        // The result is wrapped through the void* constructor, so the caller owns it and must
        // dispose it.
        return __ptr2_1 == null ? null : new TopTools_IndexedDataMapOfShapeAddress((void*) __ptr2_1);
    }
    
    public void ReSize(int N)
    {
        Module1.ReSize(_NativeInstance, N);
        GC.KeepAlive(this);
    }
    
    public void Swap(int theIndex1, int theIndex2)
    {
        Module1.Swap(_NativeInstance, theIndex1, theIndex2);
        GC.KeepAlive(this);
    }
    
    public void RemoveLast()
    {
        Module1.RemoveLast(_NativeInstance);
        GC.KeepAlive(this);
    }
    
    public void RemoveFromIndex(int theIndex)
    {
        Module1.RemoveFromIndex(_NativeInstance, theIndex);
        GC.KeepAlive(this);
    }
    
    public void RemoveKey(TopoDS_Shape theKey1)
    {
        Module1.RemoveKey(_NativeInstance, theKey1.NativeInstance);
        GC.KeepAlive(this);
    }
    
    public int Size()
    {
        // Reads the 32-bit integer stored 20 bytes into the native map.
        int __ret = *(int*)((nint)_NativeInstance + 20);
        GC.KeepAlive(this);
        return __ret;
    }

    public sealed partial class Iterator : NativeObjectIteratorBase
    {
        public Iterator(TopTools_IndexedDataMapOfShapeAddress.Iterator.__Internal* nativeInstance) : base(nativeInstance, false)
        {
        }
        public Iterator(void* nativeInstance) : base((__Internal*) nativeInstance, deleteOnFinalize: true)
        {
        }

        public __Internal* NativeInstance => _NativeInstance;
        
        public void Next()
        {
            // Advances by adding one to the integer at byte offset 4 of the native iterator;
            // nothing stops it from moving past the end.
            Iterator.__Internal* instance = _NativeInstance;
            *(int*)((nint)instance + 4) = *(int*)((nint)instance + 4) + 1;
            GC.KeepAlive(this);
        }
        
        [return: MarshalAsAttribute(UnmanagedType.U1)]
        public bool IsEqual(TopTools_IndexedDataMapOfShapeAddress.Iterator theOther)
        {
            Iterator.__Internal* __ptr1 = theOther.NativeInstance;
            var iter_index = *(int *)((nint) _NativeInstance + 4);
            // Two iterators are equal when both the integer at offset 0 and the integer at offset
            // 4 match. A null theOther throws NullReferenceException.
            bool __ret = *(int *)_NativeInstance == *(int*)__ptr1 && iter_index == *(int*)((nint) __ptr1 + 4);
            GC.KeepAlive(this);
            return __ret;
        }
        
        [return: MarshalAsAttribute(UnmanagedType.U1)]
        public override bool Equals(object obj)
        {
            if (object.ReferenceEquals(this, obj))
                return true;
            if (object.ReferenceEquals(null, obj))
            {
                GC.KeepAlive(this);
                return false;
            }
            // Accepts an object of the same runtime type or a subclass, then applies the same
            // two-integer comparison as IsEqual.
            if (base.GetType() != obj.GetType() && !obj.GetType().IsSubclassOf(base.GetType()))
            {
                GC.KeepAlive(this);
                return false;
            }
            Iterator.__Internal* __ptr1 = ((TopTools_IndexedDataMapOfShapeAddress.Iterator)obj).NativeInstance;
            var iter_index = *(int *)((nint) _NativeInstance + 4);
            bool __ret = *(int *)_NativeInstance == *(int*)__ptr1 && iter_index == *(int*)((nint) __ptr1 + 4);
            GC.KeepAlive(this);
            return __ret;
        }
    }
}
