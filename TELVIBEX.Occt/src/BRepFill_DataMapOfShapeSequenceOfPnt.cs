/*
 * Wraps a native hash map from TopoDS_Shape keys to TColgp_SequenceOfPnt values, held as the
 * _NativeInstance pointer of NativeSequenceHandle5. Every operation that needs the map's logic is
 * passed to BRepFill_DataMapOfShapeSequenceOfPntModule, and GC.KeepAlive(this) follows each native
 * access so finalization cannot free an owned map mid-call. Size and the nested Iterator's More
 * read fields straight from native memory instead.
 */
using System;
using System.Runtime.CompilerServices;

namespace TELVIBEX.Occt;

public sealed unsafe class BRepFill_DataMapOfShapeSequenceOfPnt : NativeSequenceHandle5
{
    // Constructors wrapping the native instance.
    // The one taking a pointer owns the native instance and deletes it on dispose.
    public BRepFill_DataMapOfShapeSequenceOfPnt(ref NativeShapeSequenceMap nativeInstance) : base((NativeShapeSequenceMap*)Unsafe.AsPointer(ref nativeInstance), false)
    {
    }
    public BRepFill_DataMapOfShapeSequenceOfPnt(NativeShapeSequenceMap* nativeInstance) : base(nativeInstance, true)
    {
    }

    public NativeShapeSequenceMap* NativeInstance => _NativeInstance;

    /// <summary>
    /// Swaps the contents of the two native maps; neither wrapper's pointer is reassigned.
    /// </summary>
    public void Exchange(BRepFill_DataMapOfShapeSequenceOfPnt theOther)
    {
        BRepFill_DataMapOfShapeSequenceOfPntModule.Exchange(_NativeInstance, theOther._NativeInstance);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Copies theOther into this map and then into a newly constructed 32-byte native map. The
    /// result is an owning wrapper over that second map, not this object.
    /// </summary>
    public BRepFill_DataMapOfShapeSequenceOfPnt Assign(BRepFill_DataMapOfShapeSequenceOfPnt theOther)
    {
        var memory = (NativeShapeSequenceMap*)OcctModule.Allocate(32u);
        NativeShapeSequenceMap* copy = null;
        try
        {
            if (memory != null)
                copy = BRepFill_DataMapOfShapeSequenceOfPntModule.Construct(memory);
        }
        catch
        {
            // Construct failed before any wrapper took the block, so the raw memory is freed here
            // and the exception rethrown.
            OcctModule.Free(memory);
            throw;
        }
        // The order matters: this map is filled from theOther first, and the inner call's result
        // is what the outer Assign copies into the new map.
        BRepFill_DataMapOfShapeSequenceOfPntModule.Assign(copy, BRepFill_DataMapOfShapeSequenceOfPntModule.Assign(_NativeInstance, theOther._NativeInstance));
        GC.KeepAlive(this);
        if (copy == null) return null;
        return new BRepFill_DataMapOfShapeSequenceOfPnt(copy);
    }

    public void ReSize(System.Int32 N)
    {
        BRepFill_DataMapOfShapeSequenceOfPntModule.ReSize(_NativeInstance, N);
        GC.KeepAlive(this);
    }

    public System.Boolean Bind(TopoDS_Shape theKey, TColgp_SequenceOfPnt theItem)
    {
        var ret = BRepFill_DataMapOfShapeSequenceOfPntModule.Bind(_NativeInstance, theKey.NativeInstance, theItem.NativeInstance);
        GC.KeepAlive(this);
        return ret;
    }

    /// <summary>
    /// Hands key and item to the native Bound and wraps the returned pointer as a sequence; a null
    /// pointer comes back as null.
    /// </summary>
    public TColgp_SequenceOfPnt Bound(TopoDS_Shape theKey, TColgp_SequenceOfPnt theItem)
    {
        var __retVal = BRepFill_DataMapOfShapeSequenceOfPntModule.Bound(_NativeInstance, theKey.NativeInstance, theItem.NativeInstance);
        GC.KeepAlive(this);
        TColgp_SequenceOfPnt __result0;
        if (__retVal == null) __result0 = null;
        else __result0 = new TColgp_SequenceOfPnt(__retVal);
        return __result0;
    }

    public System.Boolean UnBind(TopoDS_Shape theKey)
    {
        var ret = BRepFill_DataMapOfShapeSequenceOfPntModule.UnBind(_NativeInstance, theKey.NativeInstance);
        GC.KeepAlive(this);
        return ret;
    }

    public System.Int32 Size()
    {
        // Read from the 32-bit field at byte offset 20 of the native map, without a native call.
        var ret = *(int*)((byte*)_NativeInstance + 20);
        GC.KeepAlive(this);
        return ret;
    }

    public sealed unsafe class Iterator : NativeSequenceIteratorHandle3
    {
        // Constructors wrapping the native instance.
        // The one taking a pointer owns the native instance and deletes it on dispose.
        public Iterator(ref NativeShapeSequenceMap.Iterator nativeInstance) : base((NativeShapeSequenceMap.Iterator*)Unsafe.AsPointer(ref nativeInstance), false)
        {
        }
        public Iterator(NativeShapeSequenceMap.Iterator* nativeInstance) : base(nativeInstance, true)
        {
        }

        public NativeShapeSequenceMap.Iterator* NativeInstance => _NativeInstance;

        public System.Boolean More()
        {
            // A non-zero 32-bit value at byte offset 12 of the native iterator makes More true.
            var ret = *(int*)((byte*)_NativeInstance + 12) != 0;
            GC.KeepAlive(this);
            return ret;
        }

        public void Next()
        {
            BRepFill_DataMapOfShapeSequenceOfPntModule.IteratorNext(_NativeInstance);
            GC.KeepAlive(this);
        }
    }
}
