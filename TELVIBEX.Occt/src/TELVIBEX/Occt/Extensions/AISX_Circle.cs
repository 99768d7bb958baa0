/*
 * Wraps a native circle display object: each setter passes this wrapper's native pointer and its
 * numeric arguments to one native entry point, then calls GC.KeepAlive so the wrapper stays
 * reachable until the native call has returned.
 */
using System;

namespace TELVIBEX.Occt.Extensions;

/// <summary>
/// Represents a custom circle display object.
/// </summary>
public unsafe sealed class AISX_Circle : AIS_InteractiveObject
{
    public new global::AISX_Circle* NativeInstance => (global::AISX_Circle*)_NativeInstance;

    public void SetCircle(gp_Circ circle)
    {
        // Passes the gp_Circ wrapper's native pointer, cast to the native circle type, rather than
        // the managed wrapper itself.
        global::Module1.dab((this).NativeInstance, (global::gp_Circ*)circle.NativeInstance);
        GC.KeepAlive(this);
    }

    public void SetLimits(double startParam, double endParam)
    {
        global::Module1.CircleSetRange((this).NativeInstance, startParam, endParam);
        GC.KeepAlive(this);
    }

    public void SetSector(double startParam, double endParam)
    {
        global::Module1.CircleSetDisplayRange((this).NativeInstance, startParam, endParam);
        GC.KeepAlive(this);
    }

    public void SetKnobPosition(double param)
    {
        global::Module1.CircleSetMarkerParameter((this).NativeInstance, param);
        GC.KeepAlive(this);
    }
}
