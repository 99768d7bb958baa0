/*
 * Wraps a native Graphic3d_SequenceOfHClipPlane. It reads the count and the override flag directly
 * from native memory and forwards Clear to wuh.
 */
namespace TELVIBEX.Occt;
using System;
using static Module1;
    
public sealed class Graphic3d_SequenceOfHClipPlane : Standard_Transient
{
    public unsafe Graphic3d_SequenceOfHClipPlane(global::Graphic3d_SequenceOfHClipPlane* nativeInstance) : base(
        (global::Standard_Transient*)nativeInstance)
    {
    }

    public unsafe Graphic3d_SequenceOfHClipPlane(global::Graphic3d_SequenceOfHClipPlane* nativeInstance, bool is_owner_) : base(
        (global::Standard_Transient*)nativeInstance)
    {
    }

    public unsafe global::Graphic3d_SequenceOfHClipPlane* NativeInstance =>
        (global::Graphic3d_SequenceOfHClipPlane*)_NativeInstance;

    public unsafe bool ToOverrideGlobal()
    {
        bool ret_val;
        // The byte at offset 36 holds the flag; any nonzero value reads as true, and
        // SetOverrideGlobal writes only 1 or 0.
        ret_val = ((byte*)_NativeInstance + 36)[0] != 0;
        GC.KeepAlive(this);
        return ret_val;
    }

    public unsafe void SetOverrideGlobal(bool theToOverride)
    {
        ((byte*)_NativeInstance + 36)[0] = theToOverride ? (byte)1 : (byte)0;
        GC.KeepAlive(this);
    }

    public unsafe bool IsEmpty()
    {
        bool ret_val;
        // IsEmpty and Size read the same int at offset 32, so they always agree: a count of 0
        // gives IsEmpty true and Size 0.
        ret_val = ((int*)((long)_NativeInstance + 32))[0] == 0;
        GC.KeepAlive(this);
        return ret_val;
    }

    public unsafe int Size()
    {
        int ret_val;
        ret_val = ((int*)((long)_NativeInstance + 32))[0];
        GC.KeepAlive(this);
        return ret_val;
    }

    public unsafe void Clear()
    {
        wuh((global::Graphic3d_SequenceOfHClipPlane*)_NativeInstance);
        GC.KeepAlive(this);
    }

    public static unsafe Graphic3d_SequenceOfHClipPlane CreateDowncasted(global::Graphic3d_SequenceOfHClipPlane* instance)
    {
        // No null check or subtype test is made; the class is sealed, so every pointer gets this
        // wrapper.
        return new Graphic3d_SequenceOfHClipPlane(instance);
    }
}
