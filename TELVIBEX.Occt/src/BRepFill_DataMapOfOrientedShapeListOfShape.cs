/*
 * Wraps a native hash map from TopoDS_Shape keys to TopoDS_ListOfShape values. The map is held as
 * the raw _NativeInstance pointer of NativeNodeSetBase, and each operation goes to
 * BRepFill_DataMapOfOrientedShapeListOfShapeModule. Each method calls GC.KeepAlive(this) after its
 * native work, so the wrapper and any map it owns are not finalized while the call runs. The
 * nested Iterator walks such a map through its own native pointer: More reads a flag from native
 * memory and Next advances natively.
 */
using System;
using System.Runtime.CompilerServices;

namespace TELVIBEX.Occt;

public sealed unsafe class BRepFill_DataMapOfOrientedShapeListOfShape : NativeNodeSetBase
{
    // Constructors wrapping the native instance.
    // The one taking a pointer owns the native instance and deletes it on dispose.
    public BRepFill_DataMapOfOrientedShapeListOfShape(ref NativeNodeSet nativeInstance) : base((NativeNodeSet*)Unsafe.AsPointer(ref nativeInstance), false)
    {
    }
    public BRepFill_DataMapOfOrientedShapeListOfShape(NativeNodeSet* nativeInstance) : base(nativeInstance, true)
    {
    }

    public NativeNodeSet* NativeInstance => _NativeInstance;

    /// <summary>
    /// Swaps what the two native maps hold; both wrappers keep their own pointers.
    /// </summary>
    public void Exchange(BRepFill_DataMapOfOrientedShapeListOfShape theOther)
    {
        BRepFill_DataMapOfOrientedShapeListOfShapeModule.Exchange(_NativeInstance, theOther._NativeInstance);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Assigns theOther into this map. It then copies this map's new contents into a freshly
    /// constructed native map, placed in a 32-byte block from OcctModule.Allocate, and returns an
    /// owning wrapper for it. Afterwards this map and the result each hold theOther's entries, and
    /// each is disposed on its own.
    /// </summary>
    public BRepFill_DataMapOfOrientedShapeListOfShape Assign(BRepFill_DataMapOfOrientedShapeListOfShape theOther)
    {
        var memory = (NativeNodeSet*)OcctModule.Allocate(32u);
        NativeNodeSet* copy = null;
        try
        {
            if (memory != null)
                copy = BRepFill_DataMapOfOrientedShapeListOfShapeModule.Construct(memory);
        }
        catch
        {
            // If Construct throws, no wrapper owns the block yet, so it is freed here before the
            // exception moves on.
            OcctModule.Free(memory);
            throw;
        }
        // The inner Assign fills this map from theOther; its result is the source that the outer
        // Assign copies into the new map.
        BRepFill_DataMapOfOrientedShapeListOfShapeModule.Assign(copy, BRepFill_DataMapOfOrientedShapeListOfShapeModule.Assign(_NativeInstance, theOther._NativeInstance));
        GC.KeepAlive(this);
        if (copy == null) return null;
        return new BRepFill_DataMapOfOrientedShapeListOfShape(copy);
    }

    public void ReSize(System.Int32 N)
    {
        BRepFill_DataMapOfOrientedShapeListOfShapeModule.ReSize(_NativeInstance, N);
        GC.KeepAlive(this);
    }

    public System.Boolean Bind(TopoDS_Shape theKey, TopoDS_ListOfShape theItem)
    {
        var ret = BRepFill_DataMapOfOrientedShapeListOfShapeModule.Bind(_NativeInstance, theKey.NativeInstance, theItem.NativeInstance);
        GC.KeepAlive(this);
        return ret;
    }

    /// <summary>
    /// Passes key and item to the native Bound and wraps the pointer it returns; a null pointer
    /// yields null.
    /// </summary>
    public TopoDS_ListOfShape Bound(TopoDS_Shape theKey, TopoDS_ListOfShape theItem)
    {
        var __retVal = BRepFill_DataMapOfOrientedShapeListOfShapeModule.Bound(_NativeInstance, theKey.NativeInstance, theItem.NativeInstance);
        GC.KeepAlive(this);
        TopoDS_ListOfShape __result0;
        if (__retVal == null) __result0 = null;
        else __result0 = new TopoDS_ListOfShape(__retVal);
        return __result0;
    }

    public System.Boolean UnBind(TopoDS_Shape theKey)
    {
        var ret = BRepFill_DataMapOfOrientedShapeListOfShapeModule.UnBind(_NativeInstance, theKey.NativeInstance);
        GC.KeepAlive(this);
        return ret;
    }

    public System.Int32 Size()
    {
        // Read directly from the 32-bit field at byte offset 20 of the native map, with no native
        // call, so this depends on that layout.
        var ret = *(int*)((byte*)_NativeInstance + 20);
        GC.KeepAlive(this);
        return ret;
    }

    public sealed unsafe class Iterator : NativeNodeSetIteratorBase
    {
        // Constructors wrapping the native instance.
        // The one taking a pointer owns the native instance and deletes it on dispose.
        public Iterator(ref NativeNodeSet.Iterator nativeInstance) : base((NativeNodeSet.Iterator*)Unsafe.AsPointer(ref nativeInstance), false)
        {
        }
        public Iterator(NativeNodeSet.Iterator* nativeInstance) : base(nativeInstance, true)
        {
        }

        public NativeNodeSet.Iterator* NativeInstance => _NativeInstance;

        public System.Boolean More()
        {
            // True when the 32-bit field at byte offset 12 of the native iterator is non-zero;
            // this is read without a native call.
            var ret = *(int*)((byte*)_NativeInstance + 12) != 0;
            GC.KeepAlive(this);
            return ret;
        }

        public void Next()
        {
            BRepFill_DataMapOfOrientedShapeListOfShapeModule.IteratorNext(_NativeInstance);
            GC.KeepAlive(this);
        }
    }
}
