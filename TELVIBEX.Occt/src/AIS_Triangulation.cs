/*
 * Wraps a native triangulation object and answers whether it has per-vertex colors by reading a
 * flag field straight from the native struct.
 */
using System;

namespace TELVIBEX.Occt;

public sealed unsafe partial class AIS_Triangulation : AIS_InteractiveObject
{
    /// <summary>
    /// Initializes a wrapper that owns the native instance
    /// </summary>
    public unsafe AIS_Triangulation(global::AIS_Triangulation* nativeInstance) : base((global::AIS_InteractiveObject*)nativeInstance)
    {
    }

    public global::AIS_Triangulation* NativeInstance => (global::AIS_Triangulation*) _NativeInstance;

    /// <summary>
    /// Only a flag value of exactly 1 counts as true, so 0, 2 or any other value give false.
    /// </summary>
    public bool HasVertexColors()
    {
        var __ret_tmp =
            (*(global::AIS_Triangulation*) _NativeInstance).myFlagColor == 1;

        // Keeps the wrapper reachable until the native field read has finished.
        GC.KeepAlive(this);
        // The round trip through byte gives back the same boolean as __ret_tmp.
        return (byte) (__ret_tmp ? 1 : 0) != 0;
    }

    public static AIS_Triangulation CreateDowncasted(global::AIS_Triangulation* instance)
    {
        return new AIS_Triangulation(instance);
    }
}
