/*
 * Exposes a native integer map to .NET as an enumerable of int keys. Each method forwards the
 * wrapped pointer, and any operand's pointer, to a Module1 routine. It then calls
 * GC.KeepAlive(this), so the finalizer cannot free the map while native code runs. Ownership and
 * release come from NativeIntegerObject. Enumeration creates a fresh, owned 16-byte native
 * iterator per call and reads it through the nested Iterator's More, Value, Key and Next.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public sealed class TColStd_MapOfInteger : NativeIntegerObject, IEnumerable<int>, IEnumerable
{
    public unsafe NativeIntegerMap* NativeInstance => _NativeInstance;

    /// <summary>
    /// Borrowing constructor: the wrapper never frees the native map it is given.
    /// </summary>
    public unsafe TColStd_MapOfInteger(NativeIntegerMap* nativeInstance)
		: base(nativeInstance, false)
    {
    }

    public unsafe TColStd_MapOfInteger(NativeIntegerMap* nativeInstance, bool ownsNativeInstance)
		: base(nativeInstance, ownsNativeInstance)
    {
    }

    public unsafe void Exchange(TColStd_MapOfInteger theOther)
    {
        // A null theOther throws NullReferenceException when its field is read; the casts let kcf
        // serve both this map and the ASCII-string map.
        Module1.kcf((NCollection_BaseMap*)_NativeInstance, (NCollection_BaseMap*)theOther._NativeInstance);
        GC.KeepAlive(this);
    }

    public unsafe TColStd_MapOfInteger Assign(TColStd_MapOfInteger theOther)
    {
        // Allocates 32 bytes and constructs a map in them with aduw. If construction throws, the
        // finally frees the raw block with kgk. A null block leaves ptr null, so the method
        // returns null.
        NativeIntegerMap* memory = (NativeIntegerMap*)Module1.aipf(32u);
        bool constructed = false;
        NativeIntegerMap* ptr;
        try
        {
            ptr = (memory != null) ? Module1.aduw(memory) : null;
            constructed = true;
        }
        finally
        {
            if (!constructed)
            {
                Module1.kgk((void*)memory);
            }
        }
        // aduu is called first with this map and theOther, then with the new map and that call's
        // result. The returned wrapper owns the new map and frees it on Dispose.
        NativeIntegerMap* assigned = Module1.aduu(_NativeInstance, theOther._NativeInstance);
        Module1.aduu(ptr, assigned);
        GC.KeepAlive(this);
        TColStd_MapOfInteger result;
        if (ptr == null)
        {
            result = null;
        }
        else
        {
            result = new TColStd_MapOfInteger(ptr, true);
        }
        return result;
    }

    public unsafe void ReSize(int N)
    {
        Module1.afgi(_NativeInstance, N);
        GC.KeepAlive(this);
    }

    public unsafe int Size()
    {
        // Read straight from native memory at offset 20, with no native call.
        int result = *(int*)((nint)_NativeInstance + 20);
        GC.KeepAlive(this);
        return result;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsEqual(TColStd_MapOfInteger theOther)
    {
        // Equals uses the same routine for distinct maps, so both report the same content
        // comparison.
        bool result = Module1.aenc(_NativeInstance, theOther._NativeInstance);
        GC.KeepAlive(this);
        return result;
    }

    public unsafe void Union(TColStd_MapOfInteger theLeft, TColStd_MapOfInteger theRight)
    {
        // Passes this map as the first argument together with both operands; a null operand throws
        // before reaching native code.
        Module1.aenb(_NativeInstance, theLeft._NativeInstance, theRight._NativeInstance);
        GC.KeepAlive(this);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool Unite(TColStd_MapOfInteger theOther)
    {
        bool result = Module1.aena(_NativeInstance, theOther._NativeInstance);
        GC.KeepAlive(this);
        return result;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool HasIntersection(TColStd_MapOfInteger theMap)
    {
        bool result = Module1.aemz(_NativeInstance, theMap._NativeInstance);
        GC.KeepAlive(this);
        return result;
    }

    public unsafe void Intersection(TColStd_MapOfInteger theLeft, TColStd_MapOfInteger theRight)
    {
        Module1.aemy(_NativeInstance, theLeft._NativeInstance, theRight._NativeInstance);
        GC.KeepAlive(this);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool Intersect(TColStd_MapOfInteger theOther)
    {
        bool result = Module1.aemx(_NativeInstance, theOther._NativeInstance);
        GC.KeepAlive(this);
        return result;
    }

    public unsafe void Subtraction(TColStd_MapOfInteger theLeft, TColStd_MapOfInteger theRight)
    {
        Module1.aemw(_NativeInstance, theLeft._NativeInstance, theRight._NativeInstance);
        GC.KeepAlive(this);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool Subtract(TColStd_MapOfInteger theOther)
    {
        bool result = Module1.aemv(_NativeInstance, theOther._NativeInstance);
        GC.KeepAlive(this);
        return result;
    }

    public unsafe void Difference(TColStd_MapOfInteger theLeft, TColStd_MapOfInteger theRight)
    {
        Module1.aemu(_NativeInstance, theLeft._NativeInstance, theRight._NativeInstance);
        GC.KeepAlive(this);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool Differ(TColStd_MapOfInteger theOther)
    {
        bool result = Module1.aemt(_NativeInstance, theOther._NativeInstance);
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
        // The class is sealed, so only an exact TColStd_MapOfInteger gets past this check.
        if (!type.Equals(type2) && !type2.IsSubclassOf(type))
        {
            GC.KeepAlive(this);
            return false;
        }

        bool result = Module1.aenc(_NativeInstance, ((TColStd_MapOfInteger)obj)._NativeInstance);
        GC.KeepAlive(this);
        return result;
    }

    public override int GetHashCode()
    {
        // Returns the base hash, the native pointer value cast to int.
        return base.GetHashCode();
    }

    public unsafe IEnumerator<int> GetEnumerator()
    {
        // Each call allocates a separate 16-byte native iterator, so nested or parallel
        // enumerations do not share a position.
        NativeIntegerMap.Iterator* memory = (NativeIntegerMap.Iterator*)Module1.@new(16u);
        bool constructed = false;
        NativeIntegerMap.Iterator* iterator;
        try
        {
            if (memory != null)
            {
                // kbd binds the iterator to this map; the constructed flag makes the finally
                // delete the block only if kbd throws.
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
        // The enumerator owns the iterator and deletes it on Dispose, which foreach calls
        // automatically for IEnumerator<int>.
        Iterator result = new Iterator(iterator, true);
        GC.KeepAlive(this);
        return result;
    }

    public unsafe IEnumerator GetEnumerator2()
    {
        // Same steps as GetEnumerator, exposed as the non-generic IEnumerator that
        // IEnumerable.GetEnumerator returns.
        NativeIntegerMap.Iterator* memory = (NativeIntegerMap.Iterator*)Module1.@new(16u);
        bool constructed = false;
        NativeIntegerMap.Iterator* iterator;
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


    public sealed class Iterator : IntegerIteratorBase
    {
        public unsafe NativeIntegerMap.Iterator* NativeInstance => _NativeInstance;

        public unsafe Iterator(NativeIntegerMap.Iterator* nativeInstance)
            : base(nativeInstance, false)
        {
        }

        public unsafe Iterator(NativeIntegerMap.Iterator* nativeInstance, bool ownsNativeInstance)
            : base(nativeInstance, ownsNativeInstance)
        {
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public sealed override unsafe bool More()
        {
            // True while the int 12 bytes into the native iterator is nonzero; read Value and Key
            // only while this is true.
            bool result = *(int*)((nint)_NativeInstance + 12) != 0;
            GC.KeepAlive(this);
            return result;
        }

        public sealed override unsafe void Next()
        {
            // Advances through the shared base-map routine kcq, as the ASCII-string map iterator
            // does.
            Module1.kcq((NCollection_BaseMap.Iterator*)_NativeInstance);
            GC.KeepAlive(this);
        }

        public sealed override unsafe int Value()
        {
            // Value and Key each dereference the int pointer returned by their accessor, ardk or
            // ardj, without checking More.
            int result = *Module1.ardk(_NativeInstance);
            GC.KeepAlive(this);
            return result;
        }

        public unsafe int Key()
        {
            int result = *Module1.ardj(_NativeInstance);
            GC.KeepAlive(this);
            return result;
        }
    }
}
