/*
 * Wraps a native grid display object with forwarding setters and two status readers. Each setter
 * hands this wrapper's native pointer plus plain numbers, flags or a color's native pointer to a
 * single native entry point in Module1. After each native access the method calls
 * GC.KeepAlive(this), which keeps the wrapper reachable until the native pointer is no longer in
 * use. The two readers call no native code; they read flag bytes straight out of the native
 * object's memory.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt.Extensions;

/// <summary>
/// Represents a grid display object.
/// </summary>
public unsafe sealed class AISX_Grid : AIS_InteractiveObject
{
    /// <summary>
    /// Hides the base property and reinterprets the inherited _NativeInstance pointer as the native
    /// grid type, which the offset reads and the native calls below rely on.
    /// </summary>
    public new global::AISX_Grid* NativeInstance => (global::AISX_Grid*)_NativeInstance;

    /// <summary>
    /// Determines if desired grid has geometry that cannot be displayed.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public bool HasUnrepresentableGeometry()
    {
        // Reads one byte at a fixed offset of 288 bytes into the native object, and any nonzero
        // value yields true. The offset has to match the native object's layout, so a change to
        // that layout must be mirrored here.
        bool r = *((byte*)NativeInstance + 288) != 0;
        // Placed after the read so the wrapper cannot be collected while its native memory is
        // still being dereferenced.
        GC.KeepAlive(this);
        return r;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public bool IsDensityLimited()
    {
        // Same pattern as above, reading the next byte at offset 289.
        bool r = *((byte*)NativeInstance + 289) != 0;
        GC.KeepAlive(this);
        return r;
    }

    public void SetExtents(double x, double y)
    {
        global::Module1.dbc((this).NativeInstance, x, y);
        GC.KeepAlive(this);
    }

    public void SetDivisions(double linearStep, int angularCount)
    {
        // Takes one linear step plus an angular count, while SetDivisionsXY below accepts separate
        // X and Y steps with the same angular count and goes to a different native function.
        global::Module1.GridSetStep((this).NativeInstance, linearStep, angularCount);
        GC.KeepAlive(this);
    }

    public void SetDivisionsXY(double stepX, double stepY, int angularCount)
    {
        global::Module1.dbf((this).NativeInstance, stepX, stepY, angularCount);
        GC.KeepAlive(this);
    }

    public void SetLimitRectSize(double width, double height)
    {
        global::Module1.dbg((this).NativeInstance, width, height);
        GC.KeepAlive(this);
    }

    public void SetLimitRectOrigin(double originX, double originY)
    {
        global::Module1.dbh((this).NativeInstance, originX, originY);
        GC.KeepAlive(this);
    }

    public void SetLimitRectShadowOffset(double x, double y)
    {
        global::Module1.dbi((this).NativeInstance, x, y);
        GC.KeepAlive(this);
    }

    public void SetLimitRectShadowColor(Quantity_Color color)
    {
        // Passes the color's native pointer, cast to the native color type, rather than the
        // managed wrapper.
        global::Module1.dbj((this).NativeInstance, (global::Quantity_Color*)color.NativeInstance);
        GC.KeepAlive(this);
    }

    public void SetLimitRectFillColor(Quantity_Color color)
    {
        global::Module1.dbk((this).NativeInstance, (global::Quantity_Color*)color.NativeInstance);
        GC.KeepAlive(this);
    }

    public void SetShowBasePlane([MarshalAs(UnmanagedType.U1)] bool show)
    {
        global::Module1.dbl((this).NativeInstance, show);
        GC.KeepAlive(this);
    }

    public void SetShowLimitRectFill([MarshalAs(UnmanagedType.U1)] bool show)
    {
        global::Module1.dbm((this).NativeInstance, show);
        GC.KeepAlive(this);
    }

    public void SetShowLimitRectShadow([MarshalAs(UnmanagedType.U1)] bool show)
    {
        global::Module1.dbn((this).NativeInstance, show);
        GC.KeepAlive(this);
    }

    public void SetShowLimitRect([MarshalAs(UnmanagedType.U1)] bool show)
    {
        global::Module1.dbo((this).NativeInstance, show);
        GC.KeepAlive(this);
    }

    public void SetShowAxes([MarshalAs(UnmanagedType.U1)] bool show)
    {
        global::Module1.dbp((this).NativeInstance, show);
        GC.KeepAlive(this);
    }

    public void SetShowCenterCross([MarshalAs(UnmanagedType.U1)] bool show)
    {
        global::Module1.dbq((this).NativeInstance, show);
        GC.KeepAlive(this);
    }

    public void SetCircularWorkspace([MarshalAs(UnmanagedType.U1)] bool circular)
    {
        global::Module1.dbr((this).NativeInstance, circular);
        GC.KeepAlive(this);
    }

    public void SetLimitRectBorderColor(Quantity_Color color, double width)
    {
        // Sends both the border color and its width in one native call, GridSetAxisLineStyle.
        global::Module1.GridSetAxisLineStyle((this).NativeInstance, (global::Quantity_Color*)color.NativeInstance, width);
        GC.KeepAlive(this);
    }

    public void SetGridLineColor(Quantity_Color color)
    {
        global::Module1.dbv((this).NativeInstance, (global::Quantity_Color*)color.NativeInstance);
        GC.KeepAlive(this);
    }

    public void SetXAxisColor(Quantity_Color color)
    {
        global::Module1.dbt((this).NativeInstance, (global::Quantity_Color*)color.NativeInstance);
        GC.KeepAlive(this);
    }

    public void SetYAxisColor(Quantity_Color color)
    {
        global::Module1.dbu((this).NativeInstance, (global::Quantity_Color*)color.NativeInstance);
        GC.KeepAlive(this);
    }

    public void SetBackgroundImageEnabled([MarshalAs(UnmanagedType.U1)] bool enabled)
    {
        global::Module1.GridSetBackgroundImageEnabled((this).NativeInstance, enabled);
        GC.KeepAlive(this);
    }

    public void SetBackgroundImageSize(double width, double height)
    {
        global::Module1.GridSetImageSize((this).NativeInstance, width, height);
        GC.KeepAlive(this);
    }

    public void SetBackgroundImageOffset(double offsetX, double offsetY)
    {
        global::Module1.GridSetImageOffset((this).NativeInstance, offsetX, offsetY);
        GC.KeepAlive(this);
    }

    public void SetBackgroundImageRotation(double angleDeg)
    {
        global::Module1.GridSetImageRotation((this).NativeInstance, angleDeg);
        GC.KeepAlive(this);
    }

    public void ClearBackgroundImage()
    {
        // Takes no arguments; only the native pointer identifies which grid's image is cleared.
        global::Module1.GridClearBackgroundImage((this).NativeInstance);
        GC.KeepAlive(this);
    }
}
