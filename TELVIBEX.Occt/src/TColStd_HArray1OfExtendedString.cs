/*
 * Wraps a native one-dimensional array of extended strings and reaches the array start by stepping
 * 20 bytes back from the managed base pointer. The header holds the lower bound, the element
 * count, a pointer to contiguous 8-byte elements and a deletable flag. Bound queries read these
 * fields directly, and Init, ChangeFirst and ChangeLast compute element addresses themselves from
 * the data pointer. Every element read allocates and constructs a fresh native string and assigns
 * the element into it, so the caller gets an independent copy in a new managed object. Writes go
 * through the native SetValue call or through the assignment loop in Init.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public sealed partial class TColStd_HArray1OfExtendedString : Standard_Transient, ITCollectionExtendedStringList
{
    /// <summary>
    /// Same item as ChangeValue: a copy of the item at theIndex.
    /// </summary>
    public TCollection_ExtendedString Value(int theIndex)
    {
        return ChangeValue(theIndex);
    }

    /// <summary>
    /// Header layout relative to the array start: the lower bound at 4, the count at 8, the data
    /// pointer at 12 and the one-byte deletable flag at 16.
    /// </summary>
    private const int LowerOffset = 4;
    private const int LengthOffset = 8;
    /// <summary>
    /// The field at this offset holds a pointer to element 0, not the element itself, and the
    /// following elements lie ElementSize bytes apart.
    /// </summary>
    private const int DataOffset = 12;
    private const int DeletableOffset = 16;
    private const int ElementSize = 8;

    /// <summary>
    /// Initializes a new instance of <see cref="TColStd_HArray1OfExtendedString"/> from an existing native instance of <see cref="global::TColStd_HArray1OfExtendedString"/>.
    /// </summary>
    public unsafe TColStd_HArray1OfExtendedString(global::TColStd_HArray1OfExtendedString* nativeInstance)
    : base((global::Standard_Transient*)((nint)nativeInstance + 20))
    {
    }

    // Accessor for the concrete native instance with the correct this-pointer mapping.
    public unsafe global::TColStd_HArray1OfExtendedString* NativeInstance => _NativeInstance == null ? null : (global::TColStd_HArray1OfExtendedString*)((nint)_NativeInstance - 20);

    public unsafe void Init(TCollection_ExtendedString theValue)
    {
        nint __n = (nint)NativeInstance;
        global::TCollection_ExtendedString* __0 = theValue.NativeInstance;
        // The count is read again from native memory on every pass, and with a count of 0 the loop
        // body never runs.
        for (uint i = 0u; i < (uint)*(int*)(__n + LengthOffset); i++)
        {
            // Element i lies at data + i * 8, so i = 3 is written at data + 24, and each slot is
            // assigned the same source string.
            Module1.AssignExtendedString((global::TCollection_ExtendedString*)(*(nint*)(__n + DataOffset) + (nint)i * ElementSize), __0);
        }
        GC.KeepAlive(this);
    }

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
        int __0 = *(int*)(__n + LowerOffset) + *(int*)(__n + LengthOffset) - 1;
        GC.KeepAlive(this);
        return __0;
    }

    public unsafe TCollection_ExtendedString ChangeFirst()
    {
        // An 8-byte native block is allocated and an empty string is constructed in it; if
        // construction throws, the block is freed before the exception is rethrown, so it does not
        // leak.
        global::TCollection_ExtendedString* __0 = (global::TCollection_ExtendedString*)Module1.AllocateBlock(8u);
        if (__0 != null)
        {
            try
            {
                __0 = Module1.ConstructExtendedString(__0);
            }
            catch
            {
                Module1.FreeBlock(__0);
                throw;
            }
        }
        // The data pointer already addresses element 0, so it serves as the copy source with no
        // index added.
        Module1.AssignExtendedString(__0, *(global::TCollection_ExtendedString**)((nint)NativeInstance + DataOffset));
        GC.KeepAlive(this);
        global::TCollection_ExtendedString* __1 = __0;
        // The result wraps the copy, not the stored element, so changes to the returned string do
        // not reach the array.
        return __1 == null ? null : new global::TELVIBEX.Occt.TCollection_ExtendedString(__1);
    }

    public unsafe TCollection_ExtendedString ChangeLast()
    {
        global::TCollection_ExtendedString* __0 = (global::TCollection_ExtendedString*)Module1.AllocateBlock(8u);
        if (__0 != null)
        {
            try
            {
                __0 = Module1.ConstructExtendedString(__0);
            }
            catch
            {
                Module1.FreeBlock(__0);
                throw;
            }
        }
        nint __n = (nint)NativeInstance;
        // The last element is at data + (length - 1) * 8, so a length of 4 reads the slot at data
        // + 24.
        Module1.AssignExtendedString(__0, (global::TCollection_ExtendedString*)(*(nint*)(__n + DataOffset) + (nint)(*(int*)(__n + LengthOffset) - 1) * ElementSize));
        GC.KeepAlive(this);
        global::TCollection_ExtendedString* __1 = __0;
        return __1 == null ? null : new global::TELVIBEX.Occt.TCollection_ExtendedString(__1);
    }

    public unsafe TCollection_ExtendedString ChangeValue(int theIndex)
    {
        global::TCollection_ExtendedString* __0 = (global::TCollection_ExtendedString*)Module1.AllocateBlock(8u);
        if (__0 != null)
        {
            try
            {
                __0 = Module1.ConstructExtendedString(__0);
            }
            catch
            {
                Module1.FreeBlock(__0);
                throw;
            }
        }
        // Unlike ChangeFirst and ChangeLast, the native lookup resolves theIndex against the array
        // bounds and returns the element's address, which is then copied into the fresh string.
        global::TCollection_ExtendedString* __2 = Module1.occt_TColStd_HArray1OfExtendedString_ChangeValue((global::ExtendedStringArrayData*)NativeInstance, theIndex);
        Module1.AssignExtendedString(__0, __2);
        GC.KeepAlive(this);
        global::TCollection_ExtendedString* __1 = __0;
        return __1 == null ? null : new global::TELVIBEX.Occt.TCollection_ExtendedString(__1);
    }

    public unsafe void SetValue(int theIndex, TCollection_ExtendedString theItem)
    {
        // The item's native pointer is handed to the native setter, which stores it at theIndex.
        Module1.occt_TColStd_HArray1OfExtendedString_SetValue((global::ExtendedStringArrayData*)NativeInstance, theIndex, theItem.NativeInstance);
        GC.KeepAlive(this);
    }

    public unsafe void UpdateLowerBound(int theLower)
    {
        *(int*)((nint)NativeInstance + LowerOffset) = theLower;
        GC.KeepAlive(this);
    }

    public unsafe void UpdateUpperBound(int theUpper)
    {
        // The length is kept and only the lower bound moves: length 3 with theUpper 7 gives lower
        // 5, so the indices become 5 to 7.
        nint __n = (nint)NativeInstance;
        *(int*)(__n + LowerOffset) = theUpper - *(int*)(__n + LengthOffset) + 1;
        GC.KeepAlive(this);
    }

    public unsafe void Resize(int theLower, int theUpper, [MarshalAs(UnmanagedType.U1)] bool theToCopyData)
    {
        // Resizing is left wholly to the native call, and theToCopyData is passed through as a
        // one-byte boolean.
        Module1.occt_TColStd_HArray1OfExtendedString_Resize((global::ExtendedStringArrayData*)NativeInstance, theLower, theUpper, theToCopyData);
        GC.KeepAlive(this);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsDeletable()
    {
        // Any nonzero byte at offset 16 counts as true, and only that single byte is read.
        bool __0 = *(byte*)((nint)NativeInstance + DeletableOffset) != 0;
        GC.KeepAlive(this);
        return __0;
    }

    public static unsafe TColStd_HArray1OfExtendedString CreateDowncasted(global::TColStd_HArray1OfExtendedString* instance)
    {
        return new TColStd_HArray1OfExtendedString(instance);
    }

    /// <inheritdoc />
    public IEnumerator<TCollection_ExtendedString> GetEnumerator()
    {
        // The bounds are captured now, so a later Resize or bound update does not change the range
        // this enumerator walks.
        return new ExtendedStringEnumerator(this, Lower(), Upper());
    }

    public IEnumerator GetEnumerator2()
    {
        return new ExtendedStringEnumerator(this, Lower(), Upper());
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumerator2();
    }
}
