/*
 * Exposes a native one-dimensional integer array as a managed list of ints. The managed base
 * pointer sits 20 bytes into the native object, so NativeInstance subtracts 20 before any header
 * field is read. The lower bound and length fields at fixed offsets give Size, Lower, Upper and
 * IsEmpty, while element lookups and Resize are delegated to native functions. Setting either
 * bound moves the index range without touching the length or the elements.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public sealed partial class TColStd_HArray1OfInteger : Standard_Transient, IIntList
{
    /// <summary>
    /// Offsets from the array start: the lower bound at 4, the element count at 8 and the one-byte
    /// deletable flag at 16.
    /// </summary>
    private const int LowerOffset = 4;
    private const int LengthOffset = 8;
    private const int DeletableOffset = 16;

    /// <summary>
    /// Initializes a new instance of <see cref="TColStd_HArray1OfInteger"/> from an existing native instance of <see cref="global::TColStd_HArray1OfInteger"/>.
    /// </summary>
    public unsafe TColStd_HArray1OfInteger(global::TColStd_HArray1OfInteger* nativeInstance)
    : base((global::Standard_Transient*)((nint)nativeInstance + 20))
    {
    }

    // Accessor for the concrete native instance with the correct this-pointer mapping.
    public unsafe global::TColStd_HArray1OfInteger* NativeInstance => _NativeInstance == null ? null : (global::TColStd_HArray1OfInteger*)((nint)_NativeInstance - 20);

    public unsafe int Size()
    {
        int __0 = *(int*)((nint)NativeInstance + LengthOffset);
        GC.KeepAlive(this);
        return __0;
    }

    public unsafe int Length()
    {
        int __0 = *(int*)((nint)NativeInstance + LengthOffset);
        GC.KeepAlive(this);
        return __0;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsEmpty()
    {
        // Emptiness is read from the length field alone, so it agrees with Size returning 0.
        bool __0 = *(int*)((nint)NativeInstance + LengthOffset) == 0;
        GC.KeepAlive(this);
        return __0;
    }

    public unsafe int Lower()
    {
        int __0 = *(int*)((nint)NativeInstance + LowerOffset);
        GC.KeepAlive(this);
        return __0;
    }

    public unsafe int Upper()
    {
        nint __n = (nint)NativeInstance;
        // The upper bound is derived from the other two fields: lower 0 with length 10 gives 9.
        int __0 = *(int*)(__n + LowerOffset) + *(int*)(__n + LengthOffset) - 1;
        GC.KeepAlive(this);
        return __0;
    }

    public unsafe int Value(int theIndex)
    {
        int __0 = *Module1.occt_TColStd_HArray1OfInteger_Value((global::IntegerArrayData*)NativeInstance, theIndex);
        GC.KeepAlive(this);
        return __0;
    }

    public unsafe int ChangeValue(int theIndex)
    {
        // The native call returns the element's address and it is dereferenced here, so the int
        // comes back by value just as it does from Value.
        int __0 = *Module1.occt_TColStd_HArray1OfInteger_ChangeValue((global::IntegerArrayData*)NativeInstance, theIndex);
        GC.KeepAlive(this);
        return __0;
    }

    public unsafe void UpdateLowerBound(int theLower)
    {
        *(int*)((nint)NativeInstance + LowerOffset) = theLower;
        GC.KeepAlive(this);
    }

    public unsafe void UpdateUpperBound(int theUpper)
    {
        // The lower bound is recomputed from the kept length: length 4 with theUpper 4 gives lower
        // 1.
        nint __n = (nint)NativeInstance;
        *(int*)(__n + LowerOffset) = theUpper - *(int*)(__n + LengthOffset) + 1;
        GC.KeepAlive(this);
    }

    public unsafe void Resize(int theLower, int theUpper, [MarshalAs(UnmanagedType.U1)] bool theToCopyData)
    {
        Module1.occt_TColStd_HArray1OfInteger_Resize((global::IntegerArrayData*)NativeInstance, theLower, theUpper, theToCopyData);
        GC.KeepAlive(this);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsDeletable()
    {
        bool __0 = *(byte*)((nint)NativeInstance + DeletableOffset) != 0;
        GC.KeepAlive(this);
        return __0;
    }

    public static unsafe TColStd_HArray1OfInteger CreateDowncasted(global::TColStd_HArray1OfInteger* instance)
    {
        return new TColStd_HArray1OfInteger(instance);
    }

    /// <inheritdoc />
    public IEnumerator<int> GetEnumerator()
    {
        // The bounds are read once when the enumerator is created and stay fixed for its lifetime.
        return new IntEnumerator(this, Lower(), Upper());
    }

    public IEnumerator GetEnumerator2()
    {
        return new IntEnumerator(this, Lower(), Upper());
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumerator2();
    }
}
