/*
 * Exposes a native map from transient objects to transient objects through a managed wrapper. Each
 * method passes its native pointer to a native routine or reads a field at a fixed offset. It then
 * calls GC.KeepAlive, so the wrapper stays reachable, and the native map is not released, while
 * that call runs. Assign builds a new owned map and fills it from the assignment result. The
 * nested Iterator walks the entries with More and Next.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

/// <summary>
/// Map that binds transient objects to transient objects.
/// </summary>
public sealed unsafe class TColStd_DataMapOfTransientTransient : NativeTransientMapBase
{
    /// <summary>
    /// Non-owning: the caller stays responsible for freeing the native map.
    /// </summary>
    public TColStd_DataMapOfTransientTransient(NativeTransientMap* nativeInstance) : base(nativeInstance, false)
    {
    }
    /// <summary>
    /// Owning: the wrapper deletes the native map when it is released.
    /// </summary>
    public TColStd_DataMapOfTransientTransient(ref NativeTransientMap nativeInstance) : base((NativeTransientMap*)Unsafe.AsPointer(ref nativeInstance), true)
    {
    }

    public NativeTransientMap* NativeInstance => _NativeInstance;

    /// <summary>
    /// Exchanges the contents of this map and the given map
    /// </summary>
    /// <param name="theOther">Map to exchange with</param>
    public void Exchange(TColStd_DataMapOfTransientTransient theOther)
    {
        Module1.kcf((NCollection_BaseMap*)_NativeInstance, (NCollection_BaseMap*)theOther._NativeInstance);
        GC.KeepAlive(this);
    }
    /// <summary>
    /// Assignment operator; returns a new map holding a copy of the result
    /// </summary>
    /// <param name="theOther">The param of TColStd_DataMapOfTransientTransient</param>
    /// <returns>TColStd_DataMapOfTransientTransient</returns>
    public TColStd_DataMapOfTransientTransient Assign(TColStd_DataMapOfTransientTransient theOther)
    {
        // Raw memory for the new map; if constructing the map throws, the finally block frees this
        // memory through the unwind helper.
        NativeTransientMap* memory = (NativeTransientMap*)Module1.aipf(32u);
        NativeTransientMap* copy;
        bool constructed = false;
        try
        {
            copy = memory != null ? Module1.aebg(memory) : (NativeTransientMap*)null;
            constructed = true;
        }
        finally
        {
            if (!constructed)
            {
                Module1.___CxxCallUnwindDelDtor((delegate*<void*, void>)(&Module1.kgk), (void*)memory);
            }
        }
        // This map and theOther go to the assignment routine first; the map it returns is then
        // assigned into the new copy, which the ref constructor wraps as owned.
        NativeTransientMap* assigned = Module1.aebe(_NativeInstance, theOther._NativeInstance);
        Module1.aebe(copy, assigned);
        GC.KeepAlive(this);
        return copy == null ? null : new TColStd_DataMapOfTransientTransient(ref *copy);
    }
    /// <summary>
    /// ReSize
    /// </summary>
    /// <param name="N">The param of int</param>
    public void ReSize(int N)
    {
        Module1.aebc(_NativeInstance, N);
        GC.KeepAlive(this);
    }
    /// <summary>
    /// Size
    /// </summary>
    /// <returns>int</returns>
    public int Size()
    {
        // The entry count is read directly from a fixed offset in the native map.
        int size = *(int*)((nint)_NativeInstance + 20);
        GC.KeepAlive(this);
        return size;
    }

    public sealed unsafe class Iterator : NativeTransientMapIteratorBase
    {
        public Iterator(NativeTransientMap.Iterator* nativeInstance) : base(nativeInstance, false)
        {
        }
        /// <summary>
        /// Both iterator constructors pass false, so disposing an Iterator never frees the native
        /// iterator.
        /// </summary>
        public Iterator(ref NativeTransientMap.Iterator nativeInstance) : base((NativeTransientMap.Iterator*)Unsafe.AsPointer(ref nativeInstance), false)
        {
        }

        public NativeTransientMap.Iterator* NativeInstance => _NativeInstance;

        [return: MarshalAs(UnmanagedType.U1)]
        public bool More()
        {
            // Nonzero at this offset means there is a current entry; loop while More() is true and
            // advance with Next().
            bool hasNode = *(int*)((nint)_NativeInstance + 12) != 0;
            GC.KeepAlive(this);
            return hasNode;
        }
        public void Next()
        {
            Module1.kcq((NCollection_BaseMap.Iterator*)_NativeInstance);
            GC.KeepAlive(this);
        }
    }
}
