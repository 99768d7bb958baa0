using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

/// <summary>
/// Map that binds extended-string keys to integer values.
/// </summary>
public sealed unsafe class TColStd_DataMapOfStringInteger : IntegerOpaqueMapHandle
{
    public TColStd_DataMapOfStringInteger(NativeIntegerOpaqueMap* nativeInstance) : base(nativeInstance, false)
    {
    }
    /// <summary>
    /// Taking the address of the referenced instance makes this wrapper the owner, so Dispose
    /// deletes it.
    /// </summary>
    public TColStd_DataMapOfStringInteger(ref NativeIntegerOpaqueMap nativeInstance) : base((NativeIntegerOpaqueMap*)Unsafe.AsPointer(ref nativeInstance), true)
    {
    }

    public NativeIntegerOpaqueMap* NativeInstance => _NativeInstance;

    /// <summary>
    /// Exchanges the contents of this map and the given map
    /// </summary>
    /// <param name="theOther">Map to exchange with</param>
    public void Exchange(TColStd_DataMapOfStringInteger theOther)
    {
        Module1.kcf((NCollection_BaseMap*)_NativeInstance, (NCollection_BaseMap*)theOther._NativeInstance);
        // Keeps the wrapper reachable until the native call returns, so its native map cannot be
        // released mid-call.
        GC.KeepAlive(this);
    }
    /// <summary>
    /// Assignment operator; returns a new map holding a copy of the result
    /// </summary>
    /// <param name="theOther">The param of TColStd_DataMapOfStringInteger</param>
    /// <returns>TColStd_DataMapOfStringInteger</returns>
    public TColStd_DataMapOfStringInteger Assign(TColStd_DataMapOfStringInteger theOther)
    {
        // Reserves 32 bytes for a new empty map. If its constructor throws, the finally block
        // frees the raw memory before the exception leaves.
        NativeIntegerOpaqueMap* memory = (NativeIntegerOpaqueMap*)Module1.aipf(32u);
        NativeIntegerOpaqueMap* copy;
        bool constructed = false;
        try
        {
            copy = memory != null ? Module1.aebr(memory) : (NativeIntegerOpaqueMap*)null;
            constructed = true;
        }
        finally
        {
            if (!constructed)
            {
                Module1.___CxxCallUnwindDelDtor((delegate*<void*, void>)(&Module1.kgk), (void*)memory);
            }
        }
        // This map is assigned from theOther first, and the result is then copied into the new
        // map, so both end up holding theOther's bindings.
        NativeIntegerOpaqueMap* assigned = Module1.aebp(_NativeInstance, theOther._NativeInstance);
        Module1.aebp(copy, assigned);
        GC.KeepAlive(this);
        return copy == null ? null : new TColStd_DataMapOfStringInteger(ref *copy);
    }
    /// <summary>
    /// ReSize
    /// </summary>
    /// <param name="N">The param of int</param>
    public void ReSize(int N)
    {
        Module1.aebn(_NativeInstance, N);
        GC.KeepAlive(this);
    }
    /// <summary>
    /// Removes any binding with key theKey.<br/>
    /// Returns true if a binding exists.<br/>
    /// If there was no binding on theKey returns false.
    /// </summary>
    /// <param name="theKey">The param of TCollection_ExtendedString</param>
    /// <returns>bool</returns>
    [return: MarshalAs(UnmanagedType.U1)]
    public bool UnBind(TCollection_ExtendedString theKey)
    {
        // Returns false only when theKey had no binding, and nothing is removed in that case.
        bool removed = Module1.aebk(_NativeInstance, theKey.NativeInstance);
        GC.KeepAlive(this);
        return removed;
    }
    /// <summary>
    /// Returns the value bound to the key theKey.
    /// </summary>
    /// <param name="theKey">The param of TCollection_ExtendedString</param>
    /// <returns>int</returns>
    public int Find(TCollection_ExtendedString theKey)
    {
        int value = *Module1.arfj(_NativeInstance, theKey.NativeInstance);
        GC.KeepAlive(this);
        return value;
    }
    /// <summary>
    /// Returns the value bound to the key theKey, read through the modifiable accessor.
    /// </summary>
    /// <param name="theKey">The param of TCollection_ExtendedString</param>
    /// <returns>int</returns>
    public int ChangeFind(TCollection_ExtendedString theKey)
    {
        // Only the int is copied out, so changing the result leaves the stored value as it was.
        // Writes go through the iterator's ChangeValue.
        int value = *Module1.arfi(_NativeInstance, theKey.NativeInstance);
        GC.KeepAlive(this);
        return value;
    }
    /// <summary>
    /// Size
    /// </summary>
    /// <returns>int</returns>
    public int Size()
    {
        // The binding count is read from byte offset 20 of the native map, and this offset must
        // match the native layout.
        int size = *(int*)((nint)_NativeInstance + 20);
        GC.KeepAlive(this);
        return size;
    }

    public sealed unsafe class Iterator : NativeMapIteratorBase
    {
        public Iterator(NativeIntegerOpaqueMap.Iterator* nativeInstance) : base(nativeInstance, false)
        {
        }
        public Iterator(ref NativeIntegerOpaqueMap.Iterator nativeInstance) : base((NativeIntegerOpaqueMap.Iterator*)Unsafe.AsPointer(ref nativeInstance), false)
        {
        }

        public NativeIntegerOpaqueMap.Iterator* NativeInstance => _NativeInstance;

        /// <summary>
        /// Value of the current item; setting it changes the value stored in the map.
        /// </summary>
        public int ChangeValue
        {
            get
            {
                int value = *Module1.aitz(_NativeInstance);
                GC.KeepAlive(this);
                return value;
            }
            set
            {
                *Module1.aitz(_NativeInstance) = value;
                GC.KeepAlive(this);
            }
        }
        [return: MarshalAs(UnmanagedType.U1)]
        public bool More()
        {
            // A nonzero word at offset 12 means the iterator sits on a node. It reads zero once
            // the iterator is past the last binding.
            bool hasNode = *(int*)((nint)_NativeInstance + 12) != 0;
            GC.KeepAlive(this);
            return hasNode;
        }
        public void Next()
        {
            Module1.kcq((NCollection_BaseMap.Iterator*)_NativeInstance);
            GC.KeepAlive(this);
        }
        public int Value()
        {
            int value = *Module1.arfh(_NativeInstance);
            GC.KeepAlive(this);
            return value;
        }
    }
}
