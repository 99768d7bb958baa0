/*
 * Wraps a native text object. Both SetText overloads go through CString_Assign into the string
 * field at byte offset 12. Height, the alignments and the plane and anchor flags are read and
 * written directly at fixed offsets, with no native call. Each setter writes the same offset its
 * getter reads, so a value that is set comes back unchanged. Every member ends with
 * GC.KeepAlive(this) to keep the wrapper reachable while the raw pointer is in use.
 */
using System;
using System.Runtime.InteropServices;
using static global::Module1;

namespace TELVIBEX.Occt;

public sealed class Graphic3d_Text : Standard_Transient
{
    public unsafe Graphic3d_Text(global::Graphic3d_Text* nativeInstance) : base((global::Standard_Transient*) nativeInstance)
    {
    }

    public unsafe global::Graphic3d_Text* NativeInstance => (global::Graphic3d_Text*) _NativeInstance;

    public unsafe void SetText(string theText)
    {
        // Converts the string to a temporary ANSI buffer in unmanaged memory. Characters outside
        // the system ANSI code page do not survive the conversion, and a null string yields a null
        // pointer.
        var native1 = (sbyte*) Marshal.StringToHGlobalAnsi(theText);
        CString_Assign((global::NativeCString*) ((byte*) _NativeInstance + 12), native1);
        // The buffer is freed as soon as the assign call returns, so the pointer is valid only
        // during CString_Assign.
        Marshal.FreeHGlobal((IntPtr) (void*) native1);
        GC.KeepAlive(this);
    }

    public unsafe void SetText(TCollection_AsciiString theText)
    {
        global::TCollection_AsciiString* native1 = theText.NativeInstance;
        // Treats the first pointer-sized field of the native AsciiString as its character buffer
        // and passes it on, with no temporary allocation.
        CString_Assign((global::NativeCString*) ((byte*) _NativeInstance + 12), *(sbyte**) native1);
        GC.KeepAlive(this);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool HasPlane()
    {
        // The plane flag is the byte at offset 132; the anchor flag follows at 133.
        var _ret = ((byte*) _NativeInstance)[132] != 0;
        GC.KeepAlive(this);
        return _ret;
    }

    public unsafe void ResetOrientation()
    {
        Text_ResetOrientation((global::Graphic3d_Text*) _NativeInstance);
        GC.KeepAlive(this);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool HasOwnAnchorPoint()
    {
        var _ret = ((byte*) _NativeInstance)[133] != 0;
        GC.KeepAlive(this);
        return _ret;
    }

    public unsafe void SetOwnAnchorPoint([MarshalAs(UnmanagedType.U1)] bool theHasOwnAnchor)
    {
        // Writes the flag byte in place; no native setter is called, so only this byte changes.
        var _ref = (byte*) _NativeInstance + 133;
        *(bool*) _ref = theHasOwnAnchor;
        GC.KeepAlive(this);
    }

    public unsafe float Height()
    {
        // Float index 30 is byte offset 120, which is where SetHeight writes.
        var _ret = ((float*) _NativeInstance)[30];
        GC.KeepAlive(this);
        return _ret;
    }

    public unsafe void SetHeight(float theHeight)
    {
        var _ref = (byte*) _NativeInstance + 120;
        *(float*) _ref = theHeight;
        GC.KeepAlive(this);
    }

    public unsafe Graphic3d_HorizontalTextAlignment HorizontalAlignment()
    {
        // Int index 31 is byte 124. Any stored int is cast to the enum, even one that names no
        // member.
        var _ret = ((int*) _NativeInstance)[31];
        GC.KeepAlive(this);
        return (Graphic3d_HorizontalTextAlignment) _ret;
    }

    public unsafe void SetHorizontalAlignment(Graphic3d_HorizontalTextAlignment theJustification)
    {
        // The enum is stored as its raw int, and undefined values are written without a check.
        var _ref = (byte*) _NativeInstance + 124;
        *(int*) _ref = (int) theJustification;
        GC.KeepAlive(this);
    }

    public unsafe Graphic3d_VerticalTextAlignment VerticalAlignment()
    {
        // Int index 32 is byte 128, the offset that SetVerticalAlignment writes.
        var _ret = ((int*) _NativeInstance)[32];
        GC.KeepAlive(this);
        return (Graphic3d_VerticalTextAlignment) _ret;
    }

    public unsafe void SetVerticalAlignment(Graphic3d_VerticalTextAlignment theJustification)
    {
        var _ref = (byte*) _NativeInstance + 128;
        *(int*) _ref = (int) theJustification;
        GC.KeepAlive(this);
    }

    public static unsafe Graphic3d_Text CreateDowncasted(global::Graphic3d_Text* instance)
    {
        return new Graphic3d_Text(instance);
    }
}
