/*
 * Exposes a native TCollection_HAsciiString through the Standard_Transient wrapper, storing the
 * pointer as Standard_Transient and casting it back for each call. Most members forward the
 * pointer and their arguments to a Module1 function. Length and ToCString instead read fields at
 * fixed byte offsets, and AssignCat hands Module1 the string object embedded at offset 8. Managed
 * string arguments are copied into a NUL-terminated ANSI buffer in unmanaged memory for the
 * duration of the call and freed right after.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public sealed class TCollection_HAsciiString : Standard_Transient
{
    /// <summary>
    /// Both constructors hand the base a pointer cast to Standard_Transient; the typed view is
    /// restored by NativeInstance and by each member's cast.
    /// </summary>
    public unsafe TCollection_HAsciiString(ref global::TCollection_HAsciiString nativeInstance) : base((global::Standard_Transient*)Unsafe.AsPointer(ref nativeInstance))
    {
    }

    public unsafe TCollection_HAsciiString(global::TCollection_HAsciiString* nativeInstance) : base((global::Standard_Transient*)nativeInstance)
    {
    }

    public unsafe global::TCollection_HAsciiString* NativeInstance => (global::TCollection_HAsciiString*)_NativeInstance;

    public unsafe void AssignCat(string other)
    {
        // Converts the managed string using the system ANSI code page into unmanaged memory that
        // must be freed after the call.
        sbyte* other_ = (sbyte*)Marshal.StringToHGlobalAnsi(other);
        // The embedded TCollection_AsciiString starts 8 bytes into the native object, so the
        // append targets that inner string.
        Module1.aotr((global::TCollection_AsciiString*)((nint)_NativeInstance + 8), other_);
        Marshal.FreeHGlobal((IntPtr)other_);
        GC.KeepAlive(this);
    }

    public unsafe void Capitalize()
    {
        Module1.aqzu((global::TCollection_HAsciiString*)_NativeInstance);
        GC.KeepAlive(this);
    }

    public unsafe void Center(int Width, sbyte Filler)
    {
        Module1.aqzs((global::TCollection_HAsciiString*)_NativeInstance, Width, Filler);
        GC.KeepAlive(this);
    }

    public unsafe void ChangeAll(sbyte aChar, sbyte NewChar)
    {
        // This overload fixes CaseSensitive to true.
        Module1.aqzr((global::TCollection_HAsciiString*)_NativeInstance, aChar, NewChar, true);
        GC.KeepAlive(this);
    }

    public unsafe void ChangeAll(sbyte aChar, sbyte NewChar, [MarshalAs(UnmanagedType.U1)] bool CaseSensitive)
    {
        Module1.aqzr((global::TCollection_HAsciiString*)_NativeInstance, aChar, NewChar, CaseSensitive);
        GC.KeepAlive(this);
    }

    public unsafe void Clear()
    {
        Module1.aqzq((global::TCollection_HAsciiString*)_NativeInstance);
        GC.KeepAlive(this);
    }

    public unsafe void Insert(int where, sbyte what)
    {
        Module1.aqzn((global::TCollection_HAsciiString*)_NativeInstance, where, what);
        GC.KeepAlive(this);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsEmpty()
    {
        bool result = Module1.aqzk((global::TCollection_HAsciiString*)_NativeInstance);
        GC.KeepAlive(this);
        return result;
    }

    public unsafe int IntegerValue()
    {
        int result = Module1.aqzh((global::TCollection_HAsciiString*)_NativeInstance);
        GC.KeepAlive(this);
        return result;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsIntegerValue()
    {
        bool result = Module1.aqzg((global::TCollection_HAsciiString*)_NativeInstance);
        GC.KeepAlive(this);
        return result;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsRealValue()
    {
        bool result = Module1.aqzf((global::TCollection_HAsciiString*)_NativeInstance);
        GC.KeepAlive(this);
        return result;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsAscii()
    {
        bool result = Module1.aqze((global::TCollection_HAsciiString*)_NativeInstance);
        GC.KeepAlive(this);
        return result;
    }

    public unsafe void LeftAdjust()
    {
        Module1.aqzb((global::TCollection_HAsciiString*)_NativeInstance);
        GC.KeepAlive(this);
    }

    public unsafe void LeftJustify(int Width, sbyte Filler)
    {
        Module1.aqza((global::TCollection_HAsciiString*)_NativeInstance, Width, Filler);
        GC.KeepAlive(this);
    }

    public unsafe int Length()
    {
        // The length is read directly from the int at byte offset 12, without a native call.
        int result = *(int*)((nint)_NativeInstance + 12);
        GC.KeepAlive(this);
        return result;
    }

    public unsafe int Location(int N, sbyte C, int FromIndex, int ToIndex)
    {
        int result = Module1.aqyz((global::TCollection_HAsciiString*)_NativeInstance, N, C, FromIndex, ToIndex);
        GC.KeepAlive(this);
        return result;
    }

    public unsafe void LowerCase()
    {
        Module1.aqyy((global::TCollection_HAsciiString*)_NativeInstance);
        GC.KeepAlive(this);
    }

    public unsafe double RealValue()
    {
        double result = Module1.aqyv((global::TCollection_HAsciiString*)_NativeInstance);
        GC.KeepAlive(this);
        return result;
    }

    public unsafe void RemoveAll(sbyte what)
    {
        Module1.aqyu((global::TCollection_HAsciiString*)_NativeInstance, what);
        GC.KeepAlive(this);
    }

    public unsafe void RemoveAll(sbyte C, [MarshalAs(UnmanagedType.U1)] bool CaseSensitive)
    {
        Module1.aqyu((global::TCollection_HAsciiString*)_NativeInstance, C, CaseSensitive);
        GC.KeepAlive(this);
    }

    public unsafe void Remove(int where)
    {
        // Removes exactly one character by passing a count of 1 to the same native function as
        // Remove(where, ahowmany).
        Module1.aqyt((global::TCollection_HAsciiString*)_NativeInstance, where, 1);
        GC.KeepAlive(this);
    }

    public unsafe void Remove(int where, int ahowmany)
    {
        Module1.aqyt((global::TCollection_HAsciiString*)_NativeInstance, where, ahowmany);
        GC.KeepAlive(this);
    }

    public unsafe void RightAdjust()
    {
        Module1.aqys((global::TCollection_HAsciiString*)_NativeInstance);
        GC.KeepAlive(this);
    }

    public unsafe void RightJustify(int Width, sbyte Filler)
    {
        Module1.aqyr((global::TCollection_HAsciiString*)_NativeInstance, Width, Filler);
        GC.KeepAlive(this);
    }

    public unsafe int Search(string what)
    {
        sbyte* what_ = (sbyte*)Marshal.StringToHGlobalAnsi(what);
        int result = Module1.aqyq((global::TCollection_HAsciiString*)_NativeInstance, what_);
        // Freed after the search returns, so Module1 must not keep the pointer.
        Marshal.FreeHGlobal((IntPtr)what_);
        GC.KeepAlive(this);
        return result;
    }

    public unsafe int SearchFromEnd(string what)
    {
        sbyte* what_ = (sbyte*)Marshal.StringToHGlobalAnsi(what);
        int result = Module1.aqyp((global::TCollection_HAsciiString*)_NativeInstance, what_);
        Marshal.FreeHGlobal((IntPtr)what_);
        GC.KeepAlive(this);
        return result;
    }

    public unsafe void SetValue(int where, sbyte what)
    {
        Module1.aqyo((global::TCollection_HAsciiString*)_NativeInstance, where, what);
        GC.KeepAlive(this);
    }

    public unsafe string ToCString()
    {
        // Reads the int at offset 8 and uses it as a NUL-terminated char pointer, so the text is
        // copied into a new managed string up to the first zero byte.
        int intPtr = *(int*)((nint)_NativeInstance + 8);
        var result = new string((sbyte*)intPtr);
        GC.KeepAlive(this);
        return result;
    }

    public unsafe void Trunc(int ahowmany)
    {
        Module1.aqyk((global::TCollection_HAsciiString*)_NativeInstance, ahowmany);
        GC.KeepAlive(this);
    }

    public unsafe void UpperCase()
    {
        Module1.aqyj((global::TCollection_HAsciiString*)_NativeInstance);
        GC.KeepAlive(this);
    }

    public unsafe int UsefullLength()
    {
        int result = Module1.aqyi((global::TCollection_HAsciiString*)_NativeInstance);
        GC.KeepAlive(this);
        return result;
    }

    public unsafe sbyte Value(int @where)
    {
        sbyte result = Module1.aqyh((global::TCollection_HAsciiString*)_NativeInstance, where);
        GC.KeepAlive(this);
        return result;
    }

    /// <summary>
    /// Wraps the given pointer with the pointer constructor without checking its runtime native
    /// type.
    /// </summary>
    public static unsafe TCollection_HAsciiString CreateDowncasted(global::TCollection_HAsciiString* instance)
    {
        return new global::TELVIBEX.Occt.TCollection_HAsciiString(instance);
    }
}
