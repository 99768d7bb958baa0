/*
 * Exposes queries on a native cube map order. Each method passes the stored pointer to its own
 * Module1 function and returns the result unchanged. It then keeps the wrapper alive so the
 * finalizer cannot free the native object while the call is running.
 */
namespace TELVIBEX.Occt;
using System;
using static Module1;
    
public sealed class Graphic3d_CubeMapOrder : CubeMapOrderBase
{
    public unsafe Graphic3d_CubeMapOrder(global::Graphic3d_CubeMapOrder* nativeInstance) : base(nativeInstance, false)
    {
    }

    /// <summary>
    /// This overload makes the wrapper an owner: the base always receives true, so the native
    /// object is deleted when the wrapper is released.
    /// </summary>
    public unsafe Graphic3d_CubeMapOrder(global::Graphic3d_CubeMapOrder* nativeInstance, bool is_owner_) : base(
        nativeInstance, true)
    {
    }

    public unsafe global::Graphic3d_CubeMapOrder* NativeInstance => _NativeInstance;

    public unsafe byte Get(Graphic3d_CubeMapSide theCubeMapSide)
    {
        var ret_val = aolw(_NativeInstance, (global::Graphic3d_CubeMapSide)theCubeMapSide);
        GC.KeepAlive(this);
        return ret_val;
    }

    public unsafe bool IsEmpty()
    {
        var ret_val = aolu(_NativeInstance);
        GC.KeepAlive(this);
        return ret_val;
    }

    public unsafe bool HasRepetitions()
    {
        var ret_val = aolt(_NativeInstance);
        GC.KeepAlive(this);
        return ret_val;
    }

    public unsafe bool HasOverflows()
    {
        var ret_val = aols(_NativeInstance);
        GC.KeepAlive(this);
        return ret_val;
    }

    public unsafe bool IsValid()
    {
        var ret_val = aolr(_NativeInstance);
        GC.KeepAlive(this);
        return ret_val;
    }
}
