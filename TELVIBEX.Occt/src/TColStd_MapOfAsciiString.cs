/*
 * Exposes a native map of ASCII strings to .NET. Each method passes the wrapped pointer, and the
 * operands' pointers, to a Module1 routine and returns its result. It then calls
 * GC.KeepAlive(this), so the wrapper, and through its finalizer the native map, outlive the call.
 * Enumeration allocates a fresh 16-byte native iterator per call, wraps it in the nested Iterator
 * that owns it, and reads keys through More, Value and Next. The base-map routines kcf, kbd and
 * kcq are shared with the integer map through casts to NCollection_BaseMap.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public sealed class TColStd_MapOfAsciiString : NativeCollectionBase, IEnumerable<TCollection_AsciiString>, IEnumerable
{
    public unsafe new CollectionListHandle* NativeInstance => _NativeInstance;

    /// <summary>
    /// Borrowing constructor: it passes false for ownership, so disposing this wrapper never frees
    /// the native map.
    /// </summary>
    public unsafe TColStd_MapOfAsciiString(CollectionListHandle* nativeInstance)
		: base(nativeInstance, false)
    {
    }

    public unsafe TColStd_MapOfAsciiString(CollectionListHandle* nativeInstance, bool ownsNativeInstance)
		: base(nativeInstance, ownsNativeInstance)
    {
    }

    public unsafe void Exchange(TColStd_MapOfAsciiString theOther)
    {
        // Both maps are cast to the shared base-map type for kcf; a null theOther throws
        // NullReferenceException before the native call.
        Module1.kcf((NCollection_BaseMap*)_NativeInstance, (NCollection_BaseMap*)theOther._NativeInstance);
        GC.KeepAlive(this);
    }

    public unsafe TColStd_MapOfAsciiString Assign(TColStd_MapOfAsciiString theOther)
    {
        // Allocates a 32-byte block and constructs a map in it. The constructed flag lets the
        // finally free the raw block with kgk only when construction threw. A null block skips
        // construction and yields a null result.
        CollectionListHandle* memory = (CollectionListHandle*)Module1.aipf(32u);
        bool constructed = false;
        CollectionListHandle* ptr;
        try
        {
            ptr = (memory != null) ? Module1.advt(memory) : null;
            constructed = true;
        }
        finally
        {
            if (!constructed)
            {
                Module1.kgk((void*)memory);
            }
        }
        // advr runs twice: first with this map and theOther, then with the new map and the pointer
        // that the first call returned. The returned wrapper owns the new map.
        CollectionListHandle* assigned = Module1.advr(_NativeInstance, theOther._NativeInstance);
        Module1.advr(ptr, assigned);
        GC.KeepAlive(this);
        TColStd_MapOfAsciiString result;
        if (ptr == null)
        {
            result = null;
        }
        else
        {
            result = new TColStd_MapOfAsciiString(ptr, true);
        }
        return result;
    }

    public unsafe void ReSize(int N)
    {
        // N is passed through without managed validation.
        Module1.advp(_NativeInstance, N);
        GC.KeepAlive(this);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool Add(TCollection_AsciiString theKey)
    {
        // A null key throws NullReferenceException when its NativeInstance is read, before any
        // native call.
        bool result = Module1.advo(_NativeInstance, theKey.NativeInstance);
        GC.KeepAlive(this);
        return result;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool Remove(TCollection_AsciiString K)
    {
        bool result = Module1.advl(_NativeInstance, K.NativeInstance);
        GC.KeepAlive(this);
        return result;
    }

    public unsafe int Size()
    {
        // Reads the int 20 bytes into the native map directly, with no native call, so this offset
        // must match the native map's layout.
        int result = *(int*)((nint)_NativeInstance + 20);
        GC.KeepAlive(this);
        return result;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsEqual(TColStd_MapOfAsciiString theOther)
    {
        // Uses aenm, the same routine Equals uses, so both give the same answer for two distinct
        // maps of this type.
        bool result = Module1.aenm(_NativeInstance, theOther._NativeInstance);
        GC.KeepAlive(this);
        return result;
    }

    public unsafe void Union(TColStd_MapOfAsciiString theLeft, TColStd_MapOfAsciiString theRight)
    {
        // The three-argument forms (Union, Intersection, Subtraction, Difference) pass this map
        // first and both operands after it. The single-operand forms pass this map and one other
        // and return the native bool.
        Module1.aenl(_NativeInstance, theLeft._NativeInstance, theRight._NativeInstance);
        GC.KeepAlive(this);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool Unite(TColStd_MapOfAsciiString theOther)
    {
        bool result = Module1.aenk(_NativeInstance, theOther._NativeInstance);
        GC.KeepAlive(this);
        return result;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool HasIntersection(TColStd_MapOfAsciiString theMap)
    {
        bool result = Module1.aenj(_NativeInstance, theMap._NativeInstance);
        GC.KeepAlive(this);
        return result;
    }

    public unsafe void Intersection(TColStd_MapOfAsciiString theLeft, TColStd_MapOfAsciiString theRight)
    {
        Module1.aeni(_NativeInstance, theLeft._NativeInstance, theRight._NativeInstance);
        GC.KeepAlive(this);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool Intersect(TColStd_MapOfAsciiString theOther)
    {
        bool result = Module1.aenh(_NativeInstance, theOther._NativeInstance);
        GC.KeepAlive(this);
        return result;
    }

    public unsafe void Subtraction(TColStd_MapOfAsciiString theLeft, TColStd_MapOfAsciiString theRight)
    {
        Module1.aeng(_NativeInstance, theLeft._NativeInstance, theRight._NativeInstance);
        GC.KeepAlive(this);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool Subtract(TColStd_MapOfAsciiString theOther)
    {
        bool result = Module1.aenf(_NativeInstance, theOther._NativeInstance);
        GC.KeepAlive(this);
        return result;
    }

    public unsafe void Difference(TColStd_MapOfAsciiString theLeft, TColStd_MapOfAsciiString theRight)
    {
        Module1.aene(_NativeInstance, theLeft._NativeInstance, theRight._NativeInstance);
        GC.KeepAlive(this);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool Differ(TColStd_MapOfAsciiString theOther)
    {
        bool result = Module1.aend(_NativeInstance, theOther._NativeInstance);
        GC.KeepAlive(this);
        return result;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public override unsafe bool Equals(object obj)
    {
        if (object.ReferenceEquals(this, obj))
        {
            return true;
        }

        if (object.ReferenceEquals(null, obj))
        {
            GC.KeepAlive(this);
            return false;
        }

        Type type = GetType();
        Type type2 = obj.GetType();
        // The class is sealed, so this test passes only when obj is exactly a
        // TColStd_MapOfAsciiString.
        if (!type.Equals(type2) && !type2.IsSubclassOf(type))
        {
            GC.KeepAlive(this);
            return false;
        }

        // Compares through aenm, the same routine IsEqual uses.
        bool result = Module1.aenm(_NativeInstance, ((TColStd_MapOfAsciiString)obj)._NativeInstance);
        GC.KeepAlive(this);
        return result;
    }

    public unsafe IEnumerator<TCollection_AsciiString> GetEnumerator()
    {
        // Each call allocates its own 16-byte iterator, so separate enumerations do not share a
        // position; the delete below frees the same size.
        CollectionListHandle.Iterator* memory = (CollectionListHandle.Iterator*)Module1.@new(16u);
        bool constructed = false;
        CollectionListHandle.Iterator* iterator;
        try
        {
            if (memory != null)
            {
                // kbd sets up the iterator over this map; if it throws, the finally deletes the
                // block because constructed is still false.
                Module1.kbd((NCollection_BaseMap.Iterator*)memory, (NCollection_BaseMap*)_NativeInstance);
                iterator = memory;
            }
            else
            {
                iterator = null;
            }
            constructed = true;
        }
        finally
        {
            if (!constructed)
            {
                Module1.delete((void*)memory, 16u);
            }
        }
        // The Iterator owns the block (true), so disposing the enumerator frees it. If @new
        // returned null, the wrapper holds a null pointer.
        Iterator result = new Iterator(iterator, true);
        GC.KeepAlive(this);
        return result;
    }

    public unsafe IEnumerator GetEnumerator2()
    {
        // Same construction as GetEnumerator, returned as the non-generic IEnumerator that
        // IEnumerable.GetEnumerator hands out.
        CollectionListHandle.Iterator* memory = (CollectionListHandle.Iterator*)Module1.@new(16u);
        bool constructed = false;
        CollectionListHandle.Iterator* iterator;
        try
        {
            if (memory != null)
            {
                Module1.kbd((NCollection_BaseMap.Iterator*)memory, (NCollection_BaseMap*)_NativeInstance);
                iterator = memory;
            }
            else
            {
                iterator = null;
            }
            constructed = true;
        }
        finally
        {
            if (!constructed)
            {
                Module1.delete((void*)memory, 16u);
            }
        }
        Iterator result = new Iterator(iterator, true);
        GC.KeepAlive(this);
        return result;
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return this.GetEnumerator2();
    }


    public sealed class Iterator : NativeAsciiStringCollectionIterator
    {
        /// <summary>
        /// Key of the current node (the iterator keeps the node at 12), stored after the node's next
        /// link.
        /// The string is assigned into a new native string of its own.
        /// </summary>
        public sealed override unsafe TCollection_AsciiString Value()
        {
            // The node pointer is read with no More check, so call Value only while More is true.
            byte* __item = (byte*)*(uint*)((byte*)_NativeInstance + 12) + 4;
            var __copy = Module1.ConstructAsciiString((global::TCollection_AsciiString*)Module1.@new(8u));
            Module1.AssignAsciiString(__copy, (global::TCollection_AsciiString*)__item);
            GC.KeepAlive(this);
            return new TCollection_AsciiString(__copy);
        }


        public unsafe new CollectionListHandle.Iterator* NativeInstance => _NativeInstance;

        public unsafe Iterator(CollectionListHandle.Iterator* nativeInstance)
            : base(nativeInstance, false)
        {
        }

        public unsafe Iterator(CollectionListHandle.Iterator* nativeInstance, bool ownsNativeInstance)
            : base(nativeInstance, ownsNativeInstance)
        {
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public sealed override unsafe bool More()
        {
            // True while the iterator's slot at offset 12, the one Value reads its node from, is
            // nonzero.
            bool result = *(int*)((nint)_NativeInstance + 12) != 0;
            GC.KeepAlive(this);
            return result;
        }

        public sealed override unsafe void Next()
        {
            // Advances through the shared base-map routine kcq, the same one the integer map
            // iterator uses.
            Module1.kcq((NCollection_BaseMap.Iterator*)_NativeInstance);
            GC.KeepAlive(this);
        }
    }
}
