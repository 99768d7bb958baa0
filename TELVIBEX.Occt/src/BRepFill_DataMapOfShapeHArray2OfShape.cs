/*
 * Wraps a native hash map keyed by TopoDS_Shape, held as the _NativeInstance pointer of
 * NativeArrayHandle2. Exchange, Assign, ReSize and UnBind are passed to
 * BRepFill_DataMapOfShapeHArray2OfShapeModule. After each native access, GC.KeepAlive(this) keeps
 * the wrapper, and any native map it owns, alive until the call is done. The nested Iterator reads
 * its More flag straight from native memory and advances through the module's IteratorNext.
 */
using System;
using System.Runtime.CompilerServices;

namespace TELVIBEX.Occt;

public sealed unsafe class BRepFill_DataMapOfShapeHArray2OfShape : NativeArrayHandle2
{
    // Constructors wrapping the native instance.
    // The one taking a pointer owns the native instance and deletes it on dispose.
    public BRepFill_DataMapOfShapeHArray2OfShape(ref NativeShapeArrayMap nativeInstance) : base((NativeShapeArrayMap*)Unsafe.AsPointer(ref nativeInstance), false)
    {
    }
    public BRepFill_DataMapOfShapeHArray2OfShape(NativeShapeArrayMap* nativeInstance) : base(nativeInstance, true)
    {
    }

    public NativeShapeArrayMap* NativeInstance => _NativeInstance;

    public void Exchange(BRepFill_DataMapOfShapeHArray2OfShape theOther)
    {
        BRepFill_DataMapOfShapeHArray2OfShapeModule.Exchange(_NativeInstance, theOther._NativeInstance);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Fills this map from theOther, then copies the result into a new map built in 32 bytes from
    /// OcctModule.Allocate; the returned wrapper owns that copy and must be disposed separately
    /// from this one.
    /// </summary>
    public BRepFill_DataMapOfShapeHArray2OfShape Assign(BRepFill_DataMapOfShapeHArray2OfShape theOther)
    {
        var memory = (NativeShapeArrayMap*)OcctModule.Allocate(32u);
        NativeShapeArrayMap* copy = null;
        try
        {
            if (memory != null)
                copy = BRepFill_DataMapOfShapeHArray2OfShapeModule.Construct(memory);
        }
        catch
        {
            // A throwing Construct leaves the block with no owner, so it is released before
            // rethrowing.
            OcctModule.Free(memory);
            throw;
        }
        // The inner call assigns theOther into this map first; whatever it returns is then copied
        // into the new map.
        BRepFill_DataMapOfShapeHArray2OfShapeModule.Assign(copy, BRepFill_DataMapOfShapeHArray2OfShapeModule.Assign(_NativeInstance, theOther._NativeInstance));
        GC.KeepAlive(this);
        if (copy == null) return null;
        return new BRepFill_DataMapOfShapeHArray2OfShape(copy);
    }

    public void ReSize(System.Int32 N)
    {
        BRepFill_DataMapOfShapeHArray2OfShapeModule.ReSize(_NativeInstance, N);
        GC.KeepAlive(this);
    }

    public System.Boolean UnBind(TopoDS_Shape theKey)
    {
        var ret = BRepFill_DataMapOfShapeHArray2OfShapeModule.UnBind(_NativeInstance, theKey.NativeInstance);
        GC.KeepAlive(this);
        return ret;
    }

    public System.Int32 Size()
    {
        // Taken from the 32-bit field at byte offset 20 of the native map, with no native call, so
        // it relies on that layout.
        var ret = *(int*)((byte*)_NativeInstance + 20);
        GC.KeepAlive(this);
        return ret;
    }

    public sealed unsafe class Iterator : NativeArrayIteratorHandle
    {
        // Constructors wrapping the native instance.
        // The one taking a pointer owns the native instance and deletes it on dispose.
        public Iterator(ref NativeShapeArrayMap.Iterator nativeInstance) : base((NativeShapeArrayMap.Iterator*)Unsafe.AsPointer(ref nativeInstance), false)
        {
        }
        public Iterator(NativeShapeArrayMap.Iterator* nativeInstance) : base(nativeInstance, true)
        {
        }

        public NativeShapeArrayMap.Iterator* NativeInstance => _NativeInstance;

        public System.Boolean More()
        {
            // More is true when the 32-bit field at byte offset 12 of the native iterator is
            // non-zero.
            var ret = *(int*)((byte*)_NativeInstance + 12) != 0;
            GC.KeepAlive(this);
            return ret;
        }

        public void Next()
        {
            BRepFill_DataMapOfShapeHArray2OfShapeModule.IteratorNext(_NativeInstance);
            GC.KeepAlive(this);
        }
    }
}
