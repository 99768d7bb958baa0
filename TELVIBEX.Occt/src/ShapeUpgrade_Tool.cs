/*
 * Gives C# access to the precision and tolerance bounds of a native ShapeUpgrade tool, and picks
 * the most specific wrapper for a native pointer. Precision, minimum tolerance and maximum
 * tolerance are doubles read and written directly in native memory at offsets 16, 24 and 32.
 * SetPrecision keeps the three values consistent, while the single-value setters write without
 * checks. CreateDowncasted tests the native runtime type to choose a subclass wrapper.
 */
namespace TELVIBEX.Occt;

using System;
using System.Runtime.CompilerServices;

#nullable enable

/// <summary>
/// Describes shape upgrade tool
/// Root class for all ShapeUpgrade tools
/// </summary>
public unsafe class ShapeUpgrade_Tool : Standard_Transient
{
    /// <inheritdoc />
    public ShapeUpgrade_Tool(global::ShapeUpgrade_Tool* nativeInstance) : base((global::Standard_Transient*)nativeInstance)
    {
    }

    /// <inheritdoc />
    public new global::ShapeUpgrade_Tool* NativeInstance => (global::ShapeUpgrade_Tool*)_NativeInstance;

    /// <inheritdoc />
    public void SetPrecision(
        double preci)
    {
        var nativeInstance = (global::ShapeUpgrade_Tool*)_NativeInstance;
        *(double*)((nint)nativeInstance + 16) = preci;
        // Raises the maximum to the new precision if the maximum is smaller, and the next check
        // lowers the minimum if it is larger, so for ordinary numbers min ≤ precision ≤ max
        // afterwards. For example, min 1e-7, max 1e-3 and preci 0.01 give max 0.01 with min
        // unchanged.
        if (*(double*)((nint)nativeInstance + 32) < preci)
            *(double*)((nint)nativeInstance + 32) = preci;
        if (*(double*)((nint)nativeInstance + 24) > preci)
            *(double*)((nint)nativeInstance + 24) = preci;
        GC.KeepAlive(this);
    }

    /// <inheritdoc />
    public double Precision()
    {
        var __ret = *(double*)((nint)_NativeInstance + 16);
        GC.KeepAlive(this);
        return __ret;
    }

    /// <inheritdoc />
    public void SetMinTolerance(
        double mintol)
    {
        *(double*)((nint)_NativeInstance + 24) = mintol;
        // Written as given, with no clamping against the precision or the maximum.
        GC.KeepAlive(this);
    }

    /// <inheritdoc />
    public double MinTolerance()
    {
        var __ret = *(double*)((nint)_NativeInstance + 24);
        GC.KeepAlive(this);
        return __ret;
    }

    /// <inheritdoc />
    public void SetMaxTolerance(
        double maxtol)
    {
        *(double*)((nint)_NativeInstance + 32) = maxtol;
        GC.KeepAlive(this);
    }

    /// <inheritdoc />
    public double MaxTolerance()
    {
        var __ret = *(double*)((nint)_NativeInstance + 32);
        GC.KeepAlive(this);
        return __ret;
    }

    /// <inheritdoc />
    public double LimitTolerance(double toler)
    {
        var maxTol = *(double*)((nint)_NativeInstance + 32);

        // Caps only from above: with max 1e-3, toler 0.5 gives 1e-3 and toler 1e-5 gives 1e-5. The
        // minimum tolerance plays no part.
        var ret = maxTol <= toler ? maxTol : toler;

        GC.KeepAlive(this);

        return ret;
    }

    /// <inheritdoc />
    public static new ShapeUpgrade_Tool? CreateDowncasted(global::ShapeUpgrade_Tool* instance)
    {
        // A null pointer gives null. Otherwise the first matching type test wins: EdgeDivide,
        // FaceDivide and FixSmallCurves matches are refined further by those classes' own
        // CreateDowncasted, and a pointer that matches no test gets a plain ShapeUpgrade_Tool.
        if (instance == null) return null;
        if (global::Module1.Standard_Transient_IsInstance((global::Standard_Transient*)(instance), global::Module1.ShapeUpgrade_EdgeDivide_get_type())) return ShapeUpgrade_EdgeDivide.CreateDowncasted((global::ShapeUpgrade_EdgeDivide*)(instance));
        if (global::Module1.Standard_Transient_IsInstance((global::Standard_Transient*)(instance), global::Module1.ShapeUpgrade_WireDivide_get_type())) return new ShapeUpgrade_WireDivide((global::ShapeUpgrade_WireDivide*)(instance));
        if (global::Module1.Standard_Transient_IsInstance((global::Standard_Transient*)(instance), global::Module1.ShapeUpgrade_FaceDivide_get_type())) return ShapeUpgrade_FaceDivide.CreateDowncasted((global::ShapeUpgrade_FaceDivide*)(instance));
        if (global::Module1.Standard_Transient_IsInstance((global::Standard_Transient*)(instance), global::Module1.ShapeUpgrade_FixSmallCurves_get_type())) return ShapeUpgrade_FixSmallCurves.CreateDowncasted((global::ShapeUpgrade_FixSmallCurves*)(instance));
        if (global::Module1.Standard_Transient_IsInstance((global::Standard_Transient*)(instance), global::Module1.ShapeUpgrade_RemoveInternalWires_get_type())) return new ShapeUpgrade_RemoveInternalWires((global::ShapeUpgrade_RemoveInternalWires*)(instance));
        return new ShapeUpgrade_Tool(instance);
    }
}
