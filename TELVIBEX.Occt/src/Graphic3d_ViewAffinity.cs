/*
 * Keeps per-view visibility as bits of the int at byte offset 8 of a native
 * Graphic3d_ViewAffinity, one bit per view id, read and written directly in memory.
 */
namespace TELVIBEX.Occt;
using System;
using static Module1;
    
public sealed partial class Graphic3d_ViewAffinity : Standard_Transient
{
    public unsafe Graphic3d_ViewAffinity(global::Graphic3d_ViewAffinity* nativeInstance) : base(
        (global::Standard_Transient*)nativeInstance)
    {
    }

    public unsafe Graphic3d_ViewAffinity(global::Graphic3d_ViewAffinity* nativeInstance, bool is_owner_) : base(
        (global::Standard_Transient*)nativeInstance)
    {
    }

    public unsafe global::Graphic3d_ViewAffinity* NativeInstance => (global::Graphic3d_ViewAffinity*)_NativeInstance;

    public unsafe bool IsVisible(int theViewId)
    {
        bool ret_val;
        // Example: theViewId 3 gives mask 8, and a stored 10 (binary 1010) has that bit set, so
        // the view is visible. C# uses only the low five bits of a shift count, so ids repeat
        // every 32.
        ret_val = (((int*)((nint)_NativeInstance + 8))[0] & (1 << theViewId)) != 0;
        GC.KeepAlive(this);
        return ret_val;
    }

    public unsafe void SetVisible(int theViewId, bool theIsVisible)
    {
        var me = (global::Graphic3d_ViewAffinity*)this._NativeInstance;

        // Example: clearing id 1 from a stored 10 ANDs it with ~2 and leaves 8.
        uint mask = 1U << theViewId;
        if (theIsVisible)
        {
            ((uint*)((nint)me + 8))[0] |= mask;
        }
        else
        {
            ((uint*)((nint)me + 8))[0] &= ~mask;
        }

        GC.KeepAlive(this);
    }

    public static unsafe Graphic3d_ViewAffinity CreateDowncasted(global::Graphic3d_ViewAffinity* instance)
    {
        return new Graphic3d_ViewAffinity(instance);
    }
}
