/*
 * Presents a native one-dimensional array of doubles as a managed list of double. Each member maps
 * the managed base pointer back 20 bytes to the array start, then reads or writes the header
 * fields or calls into native code for element access and resizing. The bound setters shift the
 * index range while keeping the length, and the enumerators take the bounds as they stand when
 * created.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public sealed partial class TColStd_HArray1OfReal : Standard_Transient, IDoubleList
{
    /// <summary>
    /// Offsets from the array start: the lower bound at 4, the element count at 8 and the one-byte
    /// deletable flag at 16.
    /// </summary>
    private const int LowerOffset = 4;
    private const int LengthOffset = 8;
    private const int DeletableOffset = 16;

    /// <summary>
    /// Initializes a new instance of <see cref="TColStd_HArray1OfReal"/> from an existing native instance of <see cref="global::TColStd_HArray1OfReal"/>.
    /// </summary>
    public unsafe TColStd_HArray1OfReal(global::TColStd_HArray1OfReal* nativeInstance)
    : base((global::Standard_Transient*)((nint)nativeInstance + 20))
    {
    }

    // Accessor for the concrete native instance with the correct this-pointer mapping.
    public unsafe global::TColStd_HArray1OfReal* NativeInstance => _NativeInstance == null ? null : (global::TColStd_HArray1OfReal*)((nint)_NativeInstance - 20);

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
        // With lower 1 and length 3 this gives 1 + 3 - 1 = 3, and with length 0 the result falls
        // below Lower.
        int __0 = *(int*)(__n + LowerOffset) + *(int*)(__n + LengthOffset) - 1;
        GC.KeepAlive(this);
        return __0;
    }

    public unsafe double Value(int theIndex)
    {
        // The native call resolves theIndex to the element's address, and dereferencing it returns
        // the double by value.
        double __0 = *Module1.occt_TColStd_HArray1OfReal_Value((global::NativeRealArray*)NativeInstance, theIndex);
        GC.KeepAlive(this);
        return __0;
    }

    public unsafe double ChangeValue(int theIndex)
    {
        double __0 = *Module1.occt_TColStd_HArray1OfReal_ChangeValue((global::NativeRealArray*)NativeInstance, theIndex);
        GC.KeepAlive(this);
        return __0;
    }

    /// <summary>
    /// Only the lower bound is overwritten and the length stays, so setting lower 3 on a 5-element
    /// array moves the range from 1 to 5 over to 3 to 7.
    /// </summary>
    public unsafe void UpdateLowerBound(int theLower)
    {
        *(int*)((nint)NativeInstance + LowerOffset) = theLower;
        GC.KeepAlive(this);
    }

    public unsafe void UpdateUpperBound(int theUpper)
    {
        nint __n = (nint)NativeInstance;
        *(int*)(__n + LowerOffset) = theUpper - *(int*)(__n + LengthOffset) + 1;
        GC.KeepAlive(this);
    }

    public unsafe void Resize(int theLower, int theUpper, [MarshalAs(UnmanagedType.U1)] bool theToCopyData)
    {
        // Resizing is left entirely to the native call, and theToCopyData is passed as a one-byte
        // boolean.
        Module1.occt_TColStd_HArray1OfReal_Resize((global::NativeRealArray*)NativeInstance, theLower, theUpper, theToCopyData);
        GC.KeepAlive(this);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsDeletable()
    {
        bool __0 = *(byte*)((nint)NativeInstance + DeletableOffset) != 0;
        GC.KeepAlive(this);
        return __0;
    }

    public static unsafe TColStd_HArray1OfReal CreateDowncasted(global::TColStd_HArray1OfReal* instance)
    {
        return new TColStd_HArray1OfReal(instance);
    }

    /// <inheritdoc />
    public IEnumerator<double> GetEnumerator()
    {
        // Lower and Upper are captured here, so the enumerator does not follow any later change to
        // the bounds.
        return new DoubleEnumerator(this, Lower(), Upper());
    }

    public IEnumerator GetEnumerator2()
    {
        return new DoubleEnumerator(this, Lower(), Upper());
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumerator2();
    }
}
