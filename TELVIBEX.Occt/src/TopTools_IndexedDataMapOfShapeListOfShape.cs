/*
 * Forwards operations on a native TopTools_IndexedDataMapOfShapeListOfShape to Module1, keyed by
 * TopoDS_Shape and holding TopoDS_ListOfShape items. Add, Substitute and the removal methods pass
 * the native pointers of their arguments straight through. Size and the nested Iterator read or
 * write integers at fixed offsets of the native memory. GC.KeepAlive(this) follows each access so
 * the wrapper stays alive, and an owned map stays allocated, until the native work is done.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public sealed unsafe partial class TopTools_IndexedDataMapOfShapeListOfShape : NativeListMapBase2
{
    /// <summary>
    /// Borrowed pointer: base is told not to delete it.
    /// </summary>
    public TopTools_IndexedDataMapOfShapeListOfShape(TopTools_IndexedDataMapOfShapeListOfShape.__Internal* nativeInstance) : base(nativeInstance, false)
    {
    }
    /// <summary>
    /// Owned pointer: disposal or finalization deletes the native map.
    /// </summary>
    public TopTools_IndexedDataMapOfShapeListOfShape(void* nativeInstance) : base((__Internal*) nativeInstance, deleteOnFinalize: true)
    {
    }

    public __Internal* NativeInstance => _NativeInstance;
    
    public void Exchange(TopTools_IndexedDataMapOfShapeListOfShape theOther)
    {
        Module1.exchange((NCollection_BaseMap*) _NativeInstance, (NCollection_BaseMap*) theOther.NativeInstance);
        GC.KeepAlive(this);
    }
    
    public unsafe TopTools_IndexedDataMapOfShapeListOfShape Assign(TopTools_IndexedDataMapOfShapeListOfShape theOther)
    {
        TopTools_IndexedDataMapOfShapeListOfShape.__Internal* __ptr2_1;
        // Reserves 32 bytes and creates the native map in place; a null allocation leads to a null
        // return.
        var native = (TopTools_IndexedDataMapOfShapeListOfShape.__Internal *) Module1.AllocateNative(32U);
        bool constructed = false;
        try
        {
        	if (native != null)
        	{
        		__ptr2_1 = TopTools_IndexedDataMapOfShapeListOfShape.__Internal.__CreateInstance(native);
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
        	// Because both branches set constructed, the unwind delete runs only if
        	// __CreateInstance throws before the flag is set.
        	if (!constructed)
        	{
        		Module1.___CxxCallUnwindDelDtor((delegate*<void*, void>)(&Module1.DeleteNativeObject), (void*)native);
        	}
        }
        TopTools_IndexedDataMapOfShapeListOfShape.__Internal* nativeInstance1 = NativeInstance;
        TopTools_IndexedDataMapOfShapeListOfShape.__Internal* other = theOther.NativeInstance;
        // Calls Module1.assign with this map and theOther, then assigns the map it returns into
        // the new instance below.
        TopTools_IndexedDataMapOfShapeListOfShape.__Internal* __ptr2_2 = Module1.assign(nativeInstance1, other);

        Module1.assign(__ptr2_1, __ptr2_2);
        GC.KeepAlive(this);
        // Callers receive an owning wrapper and are responsible for disposing it.
        return __ptr2_1 == null ? null : new TopTools_IndexedDataMapOfShapeListOfShape((void*) __ptr2_1);
    }
    
    public void ReSize(int N)
    {
        Module1.ReSize(_NativeInstance, N);
        GC.KeepAlive(this);
    }
    
    public int Add(TopoDS_Shape theKey1, TopoDS_ListOfShape theItem)
    {
        // Returns the integer that Module1.Add gives back for the key; theKey1 and theItem must
        // not be null, since their NativeInstance is read.
        int __ret = Module1.Add(_NativeInstance, theKey1.NativeInstance, theItem.NativeInstance);
        GC.KeepAlive(this);
        return __ret;
    }
    
    public void Substitute(int theIndex, TopoDS_Shape theKey1, TopoDS_ListOfShape theItem)
    {
        // Passes the index, key and item pointers to native code without any managed range check
        // on theIndex.
        Module1.Substitute(_NativeInstance, theIndex, theKey1.NativeInstance, theItem.NativeInstance);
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
        // Returns the integer stored at byte offset 20 of the native map object.
        int __ret = *(int*)((nint)_NativeInstance + 20);
        GC.KeepAlive(this);
        return __ret;
    }

    public sealed partial class Iterator : NativeListMapIteratorBase2
    {
        public Iterator(TopTools_IndexedDataMapOfShapeListOfShape.Iterator.__Internal* nativeInstance) : base(nativeInstance, false)
        {
        }
        public Iterator(void* nativeInstance) : base((__Internal*) nativeInstance, deleteOnFinalize: true)
        {
        }

        public __Internal* NativeInstance => _NativeInstance;
        
        public void Next()
        {
            // Moves forward by incrementing the integer at offset 4; there is no managed end
            // check.
            Iterator.__Internal* instance = _NativeInstance;
            *(int*)((nint)instance + 4) = *(int*)((nint)instance + 4) + 1;
            GC.KeepAlive(this);
        }
        
        [return: MarshalAsAttribute(UnmanagedType.U1)]
        public bool IsEqual(TopTools_IndexedDataMapOfShapeListOfShape.Iterator theOther)
        {
            Iterator.__Internal* __ptr1 = theOther.NativeInstance;
            var iter_index = *(int *)((nint) _NativeInstance + 4);
            // Matches require equal integers at offsets 0 and 4 of both iterators; a null theOther
            // throws NullReferenceException.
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
            // Objects of another type give false; the same type or a subclass goes on to the
            // offset comparison.
            if (base.GetType() != obj.GetType() && !obj.GetType().IsSubclassOf(base.GetType()))
            {
                GC.KeepAlive(this);
                return false;
            }
            Iterator.__Internal* __ptr1 = ((TopTools_IndexedDataMapOfShapeListOfShape.Iterator)obj).NativeInstance;
            var iter_index = *(int *)((nint) _NativeInstance + 4);
            bool __ret = *(int *)_NativeInstance == *(int*)__ptr1 && iter_index == *(int*)((nint) __ptr1 + 4);
            GC.KeepAlive(this);
            return __ret;
        }
    }
}
