/*
 * Wraps a native one-dimensional array of signed bytes whose managed base pointer sits 20 bytes
 * into the native object, so every member first steps back to the array start through
 * NativeInstance. Size, bounds and the deletable flag are read straight from header fields at
 * fixed byte offsets. Element reads and resizing go through native calls, and the enumerators walk
 * the bounds read when they are created. Each member calls GC.KeepAlive after touching native
 * memory, so the wrapper stays reachable until that access has finished.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public sealed partial class TColStd_HArray1OfCharacter : Standard_Transient, ISbyteList
{
    /// <summary>
    /// Byte offsets of the header fields from the array start: the lower bound is at 4, the element
    /// count at 8 and the one-byte deletable flag at 16.
    /// </summary>
    private const int LowerOffset = 4;
    private const int LengthOffset = 8;
    private const int DeletableOffset = 16;

    /// <summary>
    /// Initializes a new instance of <see cref="TColStd_HArray1OfCharacter"/> from an existing native instance of <see cref="global::TColStd_HArray1OfCharacter"/>.
    /// </summary>
    public unsafe TColStd_HArray1OfCharacter(global::TColStd_HArray1OfCharacter* nativeInstance)
    : base((global::Standard_Transient*)((nint)nativeInstance + 20))
    {
    }

    // Accessor for the concrete native instance with the correct this-pointer mapping.
    public unsafe global::TColStd_HArray1OfCharacter* NativeInstance => _NativeInstance == null ? null : (global::TColStd_HArray1OfCharacter*)((nint)_NativeInstance - 20);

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
        // The upper bound is not stored but derived: lower 1 with length 5 gives 1 + 5 - 1 = 5,
        // and an empty array gives lower - 1.
        int __0 = *(int*)(__n + LowerOffset) + *(int*)(__n + LengthOffset) - 1;
        GC.KeepAlive(this);
        return __0;
    }

    public unsafe sbyte Value(int theIndex)
    {
        // The native call resolves theIndex and returns a pointer to the element, which is
        // dereferenced here so the caller receives the byte by value.
        sbyte __0 = *Module1.occt_TColStd_HArray1OfCharacter_Value((global::CharacterArrayData*)NativeInstance, theIndex);
        GC.KeepAlive(this);
        return __0;
    }

    public unsafe sbyte ChangeValue(int theIndex)
    {
        sbyte __0 = *Module1.occt_TColStd_HArray1OfCharacter_ChangeValue((global::CharacterArrayData*)NativeInstance, theIndex);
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
        // Only the lower bound is rewritten and the length is kept, so the whole range shifts:
        // length 5 with theUpper 10 gives lower 10 - 5 + 1 = 6.
        nint __n = (nint)NativeInstance;
        *(int*)(__n + LowerOffset) = theUpper - *(int*)(__n + LengthOffset) + 1;
        GC.KeepAlive(this);
    }

    public unsafe void Resize(int theLower, int theUpper, [MarshalAs(UnmanagedType.U1)] bool theToCopyData)
    {
        Module1.occt_TColStd_HArray1OfCharacter_Resize((global::CharacterArrayData*)NativeInstance, theLower, theUpper, theToCopyData);
        GC.KeepAlive(this);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsDeletable()
    {
        bool __0 = *(byte*)((nint)NativeInstance + DeletableOffset) != 0;
        GC.KeepAlive(this);
        return __0;
    }

    public static unsafe TColStd_HArray1OfCharacter CreateDowncasted(global::TColStd_HArray1OfCharacter* instance)
    {
        return new TColStd_HArray1OfCharacter(instance);
    }

    /// <inheritdoc />
    public IEnumerator<sbyte> GetEnumerator()
    {
        // Lower and Upper are read once here, so the enumerator keeps these bounds even if the
        // array is later resized or its bounds are moved.
        return new SByteEnumerator(this, Lower(), Upper());
    }

    public IEnumerator GetEnumerator2()
    {
        return new SByteEnumerator(this, Lower(), Upper());
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumerator2();
    }
}
