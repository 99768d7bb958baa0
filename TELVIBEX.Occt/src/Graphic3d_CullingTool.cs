/*
 * Wraps a native Graphic3d_CullingTool. Setters and geometric tests forward the pointer to Module1
 * functions, while the viewport size getters read fields straight from native memory.
 */
namespace TELVIBEX.Occt;
using System;
using static Module1;
    
public sealed class Graphic3d_CullingTool : CullingToolBase
{
    /// <summary>
    /// Borrowing overload: the base gets false, so releasing this wrapper never deletes the native
    /// object.
    /// </summary>
    public unsafe Graphic3d_CullingTool(global::Graphic3d_CullingTool* nativeInstance) : base(nativeInstance, false)
    {
    }

    public unsafe Graphic3d_CullingTool(global::Graphic3d_CullingTool* nativeInstance, bool is_owner_) : base(
        nativeInstance, true)
    {
    }

    public unsafe global::Graphic3d_CullingTool* NativeInstance => _NativeInstance;

    public unsafe void SetViewportSize(int theViewportWidth, int theViewportHeight, double theResolutionRatio)
    {
        aolj(_NativeInstance, theViewportWidth, theViewportHeight, theResolutionRatio);
        GC.KeepAlive(this);
    }

    public unsafe void CacheClipPtsProjections()
    {
        aoli(_NativeInstance);
        GC.KeepAlive(this);
    }

    public unsafe int ViewportWidth()
    {
        int ret_val;
        // Reads the int at byte offset 720 directly, so the result depends on the native object's
        // memory layout; ViewportHeight reads the next int, at offset 724.
        ret_val = ((int*)((long)_NativeInstance + 720))[0];
        GC.KeepAlive(this);
        return ret_val;
    }

    public unsafe int ViewportHeight()
    {
        int ret_val;
        ret_val = ((int*)((long)_NativeInstance + 724))[0];
        GC.KeepAlive(this);
        return ret_val;
    }

    public unsafe double SignedPlanePointDistance(Graphic3d_Vec4d theNormal, Graphic3d_Vec4d thePnt)
    {
        // Reading NativeInstance from a null vector throws NullReferenceException before the
        // native call is made.
        var ret_val = aolh(_NativeInstance, theNormal.NativeInstance, thePnt.NativeInstance);
        GC.KeepAlive(this);
        return ret_val;
    }

    public unsafe bool IsOutFrustum(Graphic3d_Vec3d theMinPnt, Graphic3d_Vec3d theMaxPnt)
    {
        var ret_val = wsx(_NativeInstance, theMinPnt.NativeInstance, theMaxPnt.NativeInstance, 0);
        GC.KeepAlive(this);
        return ret_val;
    }
}
