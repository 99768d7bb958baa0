/*
 * Wraps a native binary input stream. Each query either calls a native function or reads a field
 * of the native struct directly, then converts the raw value to the managed enum or integer type.
 * Every method calls GC.KeepAlive after touching the native pointer, so the wrapper stays
 * reachable until that work is done. The single-argument constructor leaves ownership of the
 * pointer with the caller.
 */
using System;
using System.Runtime.CompilerServices;

namespace TELVIBEX.Occt;

public sealed unsafe class BinTools_IStream : StreamHandleBase
{
    public BinTools_IStream(global::BinTools_IStream* nativeInstance) : base(nativeInstance, false)
    {
    }

    public BinTools_IStream(global::BinTools_IStream* nativeInstance, bool ownsNativeInstance) : base(nativeInstance, ownsNativeInstance)
    {
    }

    public global::BinTools_IStream* NativeInstance => _NativeInstance;

    public BinTools_ObjectType ReadType()
    {
        // Goes through a native call, unlike LastType, which reads a field directly.
        var __ret_tmp = Module1.BinTools_IStream_ReadType(_NativeInstance);
        GC.KeepAlive(this);
        return (BinTools_ObjectType) __ret_tmp;
    }

    public BinTools_ObjectType LastType()
    {
        // Reads the MyLastType field with no native call, then casts it to the enum.
        var __ret_tmp = (*(global::BinTools_IStream*) _NativeInstance).MyLastType;
        GC.KeepAlive(this);
        return (BinTools_ObjectType) __ret_tmp;
    }

    public TopAbs_ShapeEnum ShapeType()
    {
        var __ret_tmp = Module1.BinTools_IStream_ShapeType(_NativeInstance);
        GC.KeepAlive(this);
        return (TopAbs_ShapeEnum) __ret_tmp;
    }

    public TopAbs_Orientation ShapeOrientation()
    {
        var __ret_tmp = Module1.BinTools_IStream_ShapeOrientation(_NativeInstance);
        GC.KeepAlive(this);
        return (TopAbs_Orientation) __ret_tmp;
    }

    public ulong Position()
    {
        // Returns the start field of the native buffer, widened to ulong.
        var __ret_tmp = (*(global::BinTools_IStream*) _NativeInstance).myBuf.myStart;
        GC.KeepAlive(this);
        return (ulong) __ret_tmp;
    }

    public bool IsReference()
    {
        var __ret_tmp = Module1.BinTools_IStream_IsReference(_NativeInstance);
        GC.KeepAlive(this);
        return __ret_tmp;
    }

    public ulong ReadReference()
    {
        var __ret_tmp = Module1.BinTools_IStream_ReadReference(_NativeInstance);
        GC.KeepAlive(this);
        return __ret_tmp;
    }
}
