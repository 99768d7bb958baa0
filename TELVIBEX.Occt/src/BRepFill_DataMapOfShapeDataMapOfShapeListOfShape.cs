using System;
using System.Runtime.CompilerServices;

namespace TELVIBEX.Occt;

/// <summary>
/// Maps each shape to a nested shape-to-list map. ChangeFind and the iterator's ChangeValue hand
/// back borrowing views of the nested map stored in this one, not copies.
/// </summary>
public sealed unsafe class BRepFill_DataMapOfShapeDataMapOfShapeListOfShape : NativeHandle12
{
    // Constructors wrapping the native instance.
    // The one taking a pointer owns the native instance and deletes it on dispose.
    public BRepFill_DataMapOfShapeDataMapOfShapeListOfShape(ref NativeShapeListMap nativeInstance) : base((NativeShapeListMap*)Unsafe.AsPointer(ref nativeInstance), false)
    {
    }
    public BRepFill_DataMapOfShapeDataMapOfShapeListOfShape(NativeShapeListMap* nativeInstance) : base(nativeInstance, true)
    {
    }

    public NativeShapeListMap* NativeInstance => _NativeInstance;

    public void Exchange(BRepFill_DataMapOfShapeDataMapOfShapeListOfShape theOther)
    {
        BRepFill_DataMapOfShapeDataMapOfShapeListOfShapeModule.Exchange(_NativeInstance, theOther._NativeInstance);
        GC.KeepAlive(this);
    }

    public BRepFill_DataMapOfShapeDataMapOfShapeListOfShape Assign(BRepFill_DataMapOfShapeDataMapOfShapeListOfShape theOther)
    {
        var memory = (NativeShapeListMap*)OcctModule.Allocate(32u);
        NativeShapeListMap* copy = null;
        try
        {
            if (memory != null)
                copy = BRepFill_DataMapOfShapeDataMapOfShapeListOfShapeModule.Construct(memory);
        }
        catch
        {
            OcctModule.Free(memory);
            throw;
        }
        // The inner call assigns theOther into this map. The outer call copies that result into
        // the new block, so this map and the returned one end up with the same contents.
        BRepFill_DataMapOfShapeDataMapOfShapeListOfShapeModule.Assign(copy, BRepFill_DataMapOfShapeDataMapOfShapeListOfShapeModule.Assign(_NativeInstance, theOther._NativeInstance));
        GC.KeepAlive(this);
        if (copy == null) return null;
        return new BRepFill_DataMapOfShapeDataMapOfShapeListOfShape(copy);
    }

    public void ReSize(System.Int32 N)
    {
        BRepFill_DataMapOfShapeDataMapOfShapeListOfShapeModule.ReSize(_NativeInstance, N);
        GC.KeepAlive(this);
    }

    public System.Boolean Bind(TopoDS_Shape theKey, TopTools_DataMapOfShapeListOfShape theItem)
    {
        var ret = BRepFill_DataMapOfShapeDataMapOfShapeListOfShapeModule.Bind(_NativeInstance, theKey.NativeInstance, theItem.NativeInstance);
        GC.KeepAlive(this);
        return ret;
    }

    public TopTools_DataMapOfShapeListOfShape Bound(TopoDS_Shape theKey, TopTools_DataMapOfShapeListOfShape theItem)
    {
        var __retVal = BRepFill_DataMapOfShapeDataMapOfShapeListOfShapeModule.Bound(_NativeInstance, theKey.NativeInstance, theItem.NativeInstance);
        GC.KeepAlive(this);
        TopTools_DataMapOfShapeListOfShape __result0;
        if (__retVal == null) __result0 = null;
        else __result0 = new TopTools_DataMapOfShapeListOfShape(__retVal);
        return __result0;
    }

    public System.Boolean UnBind(TopoDS_Shape theKey)
    {
        var ret = BRepFill_DataMapOfShapeDataMapOfShapeListOfShapeModule.UnBind(_NativeInstance, theKey.NativeInstance);
        GC.KeepAlive(this);
        return ret;
    }

    /// <summary>
    /// The returned map is the nested map stored for theKey. Edits to it change this map, and the
    /// wrapper borrows it, so disposing it leaves the nested map alone.
    /// </summary>
    public TopTools_DataMapOfShapeListOfShape ChangeFind(TopoDS_Shape theKey)
    {
        var __retVal = BRepFill_DataMapOfShapeDataMapOfShapeListOfShapeModule.ChangeFind(_NativeInstance, theKey.NativeInstance);
        GC.KeepAlive(this);
        TopTools_DataMapOfShapeListOfShape __result0;
        if (__retVal == null) __result0 = null;
        else __result0 = new TopTools_DataMapOfShapeListOfShape((NativeShapeListDataMap*)__retVal);
        return __result0;
    }

    public System.Int32 Size()
    {
        // Reads the count at byte offset 20 of the native instance without a module call, so this
        // ties the wrapper to that layout.
        var ret = *(int*)((byte*)_NativeInstance + 20);
        GC.KeepAlive(this);
        return ret;
    }

    public sealed unsafe class Iterator : NativeIteratorHandle6
    {
        // Constructors wrapping the native instance.
        // The one taking a pointer owns the native instance and deletes it on dispose.
        public Iterator(ref NativeShapeListMap.Iterator nativeInstance) : base((NativeShapeListMap.Iterator*)Unsafe.AsPointer(ref nativeInstance), false)
        {
        }
        public Iterator(NativeShapeListMap.Iterator* nativeInstance) : base(nativeInstance, true)
        {
        }

        public NativeShapeListMap.Iterator* NativeInstance => _NativeInstance;

        public System.Boolean More()
        {
            // An int at byte offset 12 is nonzero while elements remain.
            var ret = *(int*)((byte*)_NativeInstance + 12) != 0;
            GC.KeepAlive(this);
            return ret;
        }

        public void Next()
        {
            BRepFill_DataMapOfShapeDataMapOfShapeListOfShapeModule.IteratorNext(_NativeInstance);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Like ChangeFind, this borrows the current element's nested map. Changes to the result
        /// reach the map being iterated.
        /// </summary>
        public TopTools_DataMapOfShapeListOfShape ChangeValue()
        {
            var __retVal = BRepFill_DataMapOfShapeDataMapOfShapeListOfShapeModule.IteratorChangeValue(_NativeInstance);
            GC.KeepAlive(this);
            TopTools_DataMapOfShapeListOfShape __result0;
            if (__retVal == null) __result0 = null;
            else __result0 = new TopTools_DataMapOfShapeListOfShape((NativeShapeListDataMap*)__retVal);
            return __result0;
        }
    }
}
