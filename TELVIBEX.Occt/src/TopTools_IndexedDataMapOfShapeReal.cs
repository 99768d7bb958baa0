/*
 * Gives managed access to a native TopTools_IndexedDataMapOfShapeReal, mapping TopoDS_Shape keys
 * to double values. Lookups by index or key dereference the pointer Module1 returns and return the
 * double by value. Size reads a fixed offset of the native map. The nested Iterator reads and
 * writes the current value through Module1.ChangeValue and steps by incrementing an offset field.
 * GC.KeepAlive(this) after each call keeps an owned native map from being freed while it is in
 * use.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public sealed unsafe partial class TopTools_IndexedDataMapOfShapeReal : NativeRealMapBase
{
    /// <summary>
    /// Borrowing constructor; the native map outlives this wrapper.
    /// </summary>
    public TopTools_IndexedDataMapOfShapeReal(TopTools_IndexedDataMapOfShapeReal.__Internal* nativeInstance) : base(nativeInstance, false)
    {
    }
    /// <summary>
    /// Owning constructor; Dispose or the finalizer deletes the native map.
    /// </summary>
    public TopTools_IndexedDataMapOfShapeReal(void* nativeInstance) : base((__Internal*) nativeInstance, deleteOnFinalize: true)
    {
    }

    public __Internal* NativeInstance => _NativeInstance;
    
    public void Exchange(TopTools_IndexedDataMapOfShapeReal theOther)
    {
        Module1.exchange((NCollection_BaseMap*) _NativeInstance, (NCollection_BaseMap*) theOther.NativeInstance);
        GC.KeepAlive(this);
    }
    
    public unsafe TopTools_IndexedDataMapOfShapeReal Assign(TopTools_IndexedDataMapOfShapeReal theOther)
    {
        TopTools_IndexedDataMapOfShapeReal.__Internal* __ptr2_1;
        // Gets 32 bytes for a new native map; a null allocation makes the method return null.
        var native = (TopTools_IndexedDataMapOfShapeReal.__Internal *) Module1.AllocateNative(32U);
        bool constructed = false;
        try
        {
        	if (native != null)
        	{
        		__ptr2_1 = TopTools_IndexedDataMapOfShapeReal.__Internal.__CreateInstance(native);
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
        	// Runs the unwind delete only if __CreateInstance threw, since both normal branches
        	// set constructed.
        	if (!constructed)
        	{
        		Module1.___CxxCallUnwindDelDtor((delegate*<void*, void>)(&Module1.DeleteNativeObject), (void*)native);
        	}
        }
        TopTools_IndexedDataMapOfShapeReal.__Internal* nativeInstance1 = NativeInstance;
        TopTools_IndexedDataMapOfShapeReal.__Internal* other = theOther.NativeInstance;
        // Module1.assign is first given this map and theOther; its returned map is then assigned
        // into the new instance.
        TopTools_IndexedDataMapOfShapeReal.__Internal* __ptr2_2 = Module1.assign(nativeInstance1, other);

        Module1.assign(__ptr2_1, __ptr2_2);
        GC.KeepAlive(this);
        // Wrapped with the owning constructor, so the caller must dispose the result.
        return __ptr2_1 == null ? null : new TopTools_IndexedDataMapOfShapeReal((void*) __ptr2_1);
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
    
    public double FindFromIndex(int theIndex)
    {
        // The double is copied out of the pointer Module1 returns, so later changes to the map do
        // not affect the returned value.
        double __ret = *Module1.FindFromIndex(_NativeInstance, theIndex);
        GC.KeepAlive(this);
        return __ret;
    }
    
    public double ChangeFromIndex(int theIndex)
    {
        // Only a copy of the double comes back, so changing the returned value leaves the map's
        // entry as it was.
        double __ret = *Module1.ChangeFromIndex(_NativeInstance, theIndex);
        GC.KeepAlive(this);
        return __ret;
    }
    
    public double FindFromKey(TopoDS_Shape theKey1)
    {
        // Reads the double through the pointer returned for theKey1; theKey1 must not be null,
        // since its NativeInstance is read.
        double __ret = *Module1.FindFromKey(_NativeInstance, theKey1.NativeInstance);
        GC.KeepAlive(this);
        return __ret;
    }
    
    public double ChangeFromKey(TopoDS_Shape theKey1)
    {
        double __ret = *Module1.ChangeFromKey(_NativeInstance, theKey1.NativeInstance);
        GC.KeepAlive(this);
        return __ret;
    }
    
    public int Size()
    {
        // Integer at byte offset 20 of the native map.
        int __ret = *(int*)((nint)_NativeInstance + 20);
        GC.KeepAlive(this);
        return __ret;
    }

    public sealed partial class Iterator : NativeRealMapIteratorBase
    {
        public Iterator(TopTools_IndexedDataMapOfShapeReal.Iterator.__Internal* nativeInstance) : base(nativeInstance, false)
        {
        }
        public Iterator(void* nativeInstance) : base((__Internal*) nativeInstance, deleteOnFinalize: true)
        {
        }

        public __Internal* NativeInstance => _NativeInstance;
        
        public double ChangeValue
        {
            get
            {
                // Dereferences the pointer from Module1.ChangeValue and returns a copy of the
                // double.
                double __ret = *Module1.ChangeValue(_NativeInstance);
                GC.KeepAlive(this);
                return __ret;
            }

            set
            {
                *Module1.ChangeValue(_NativeInstance) = value;
                GC.KeepAlive(this);
            }
        }
        
        public void Next()
        {
            // Adds one to the integer at offset 4 of the native iterator; a managed check for the
            // end is absent.
            Iterator.__Internal* instance = _NativeInstance;
            *(int*)((nint)instance + 4) = *(int*)((nint)instance + 4) + 1;
            GC.KeepAlive(this);
        }
        
        public double Value()
        {
            // Reads the current double through Module1.Value without changing it.
            double __ret = *Module1.Value(_NativeInstance);
            GC.KeepAlive(this);
            return __ret;
        }
        
        [return: MarshalAsAttribute(UnmanagedType.U1)]
        public bool IsEqual(TopTools_IndexedDataMapOfShapeReal.Iterator theOther)
        {
            Iterator.__Internal* __ptr1 = theOther.NativeInstance;
            var iter_index = *(int *)((nint) _NativeInstance + 4);
            // Equal only if the integers at offsets 0 and 4 of both iterators match; a null
            // theOther throws NullReferenceException.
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
            // Rejects objects that are neither the same runtime type nor a subclass before casting
            // and comparing offsets.
            if (base.GetType() != obj.GetType() && !obj.GetType().IsSubclassOf(base.GetType()))
            {
                GC.KeepAlive(this);
                return false;
            }
            Iterator.__Internal* __ptr1 = ((TopTools_IndexedDataMapOfShapeReal.Iterator)obj).NativeInstance;
            var iter_index = *(int *)((nint) _NativeInstance + 4);
            bool __ret = *(int *)_NativeInstance == *(int*)__ptr1 && iter_index == *(int*)((nint) __ptr1 + 4);
            GC.KeepAlive(this);
            return __ret;
        }
    }
}
