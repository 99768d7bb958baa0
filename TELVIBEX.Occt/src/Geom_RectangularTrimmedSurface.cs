/*
 * Wraps a native rectangular trimmed surface. Every SetTrim overload funnels into Module1.amwk,
 * and any sense flag the caller leaves out is filled in as true. The two-bound overloads call a
 * five-argument form, while the four-bound overloads call a seven-argument form.
 */
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public sealed unsafe partial class Geom_RectangularTrimmedSurface : TELVIBEX.Occt.Geom_BoundedSurface
{
    /// <summary>
    /// Initializes a wrapper that owns the native instance
    /// </summary>
    public unsafe Geom_RectangularTrimmedSurface(global::Geom_RectangularTrimmedSurface* nativeInstance) : base((global::Geom_BoundedSurface*)nativeInstance)
    {
    }

    public global::Geom_RectangularTrimmedSurface* NativeInstance => (global::Geom_RectangularTrimmedSurface*)_NativeInstance;

    public void SetTrim(double Param1, double Param2, [MarshalAs(UnmanagedType.U1)] bool UTrim)
    {
        // Sends Sense as true, so it matches calling the four-parameter form with Sense true.
        Module1.amwk((global::Geom_RectangularTrimmedSurface*)_NativeInstance, Param1, Param2, UTrim, true);
        GC.KeepAlive(this);
    }

    public void SetTrim(double Param1, double Param2, [MarshalAs(UnmanagedType.U1)] bool UTrim, [MarshalAs(UnmanagedType.U1)] bool Sense)
    {
        Module1.amwk((global::Geom_RectangularTrimmedSurface*)_NativeInstance, Param1, Param2, UTrim, Sense);
        GC.KeepAlive(this);
    }

    public void SetTrim(double U1, double U2, double V1, double V2)
    {
        // Both sense flags default to true, so this matches the six-parameter overload called with
        // true, true.
        Module1.amwk((global::Geom_RectangularTrimmedSurface*)_NativeInstance, U1, U2, V1, V2, true, true);
        GC.KeepAlive(this);
    }

    public void SetTrim(double U1, double U2, double V1, double V2, [MarshalAs(UnmanagedType.U1)] bool USense)
    {
        // Only USense comes from the caller; VSense is still sent as true.
        Module1.amwk((global::Geom_RectangularTrimmedSurface*)_NativeInstance, U1, U2, V1, V2, USense, true);
        GC.KeepAlive(this);
    }

    public void SetTrim(double U1, double U2, double V1, double V2, [MarshalAs(UnmanagedType.U1)] bool USense, [MarshalAs(UnmanagedType.U1)] bool VSense)
    {
        Module1.amwk((global::Geom_RectangularTrimmedSurface*)_NativeInstance, U1, U2, V1, V2, USense, VSense);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Public factory that wraps the pointer as given.
    /// </summary>
    public static Geom_RectangularTrimmedSurface? CreateDowncasted(global::Geom_RectangularTrimmedSurface* instance)
    {
        return new Geom_RectangularTrimmedSurface(instance);
    }
}
