/*
 * Wraps a native one-dimensional array whose elements are integer lists. It exposes only the
 * bounds, the size, resizing and the deletable flag, with no element access. Like the other array
 * wrappers, it maps the managed base pointer back 20 bytes to the array start and reads the header
 * fields at fixed offsets, calling GC.KeepAlive after each access.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public sealed partial class TColStd_HArray1OfListOfInteger : Standard_Transient
{
    /// <summary>
    /// Offsets from the array start: the lower bound at 4, the element count at 8 and the one-byte
    /// deletable flag at 16.
    /// </summary>
    private const int LowerOffset = 4;
    private const int LengthOffset = 8;
    private const int DeletableOffset = 16;

    /// <summary>
    /// Initializes a new instance of <see cref="TColStd_HArray1OfListOfInteger"/> from an existing native instance of <see cref="global::TColStd_HArray1OfListOfInteger"/>.
    /// </summary>
    public unsafe TColStd_HArray1OfListOfInteger(global::TColStd_HArray1OfListOfInteger* nativeInstance)
    : base((global::Standard_Transient*)((nint)nativeInstance + 20))
    {
    }

    // Accessor for the concrete native instance with the correct this-pointer mapping.
    public unsafe global::TColStd_HArray1OfListOfInteger* NativeInstance => _NativeInstance == null ? null : (global::TColStd_HArray1OfListOfInteger*)((nint)_NativeInstance - 20);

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
        // The upper bound is computed as lower + length - 1, so lower -2 with length 4 gives 1,
        // and length 0 gives lower - 1.
        int __0 = *(int*)(__n + LowerOffset) + *(int*)(__n + LengthOffset) - 1;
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
        // Moving the upper bound rewrites only the lower field from the kept length: length 6 with
        // theUpper 10 gives lower 5.
        nint __n = (nint)NativeInstance;
        *(int*)(__n + LowerOffset) = theUpper - *(int*)(__n + LengthOffset) + 1;
        GC.KeepAlive(this);
    }

    public unsafe void Resize(int theLower, int theUpper, [MarshalAs(UnmanagedType.U1)] bool theToCopyData)
    {
        // The element lists are resized or reallocated entirely by the native call, and
        // theToCopyData is passed through as a one-byte boolean.
        Module1.occt_TColStd_HArray1OfListOfInteger_Resize((global::IntegerListArrayData*)NativeInstance, theLower, theUpper, theToCopyData);
        GC.KeepAlive(this);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsDeletable()
    {
        // Only one byte is read, and any nonzero value counts as deletable.
        bool __0 = *(byte*)((nint)NativeInstance + DeletableOffset) != 0;
        GC.KeepAlive(this);
        return __0;
    }

    public static unsafe TColStd_HArray1OfListOfInteger CreateDowncasted(global::TColStd_HArray1OfListOfInteger* instance)
    {
        // The pointer is wrapped directly in a new wrapper, with no type check made here.
        return new TColStd_HArray1OfListOfInteger(instance);
    }
}
