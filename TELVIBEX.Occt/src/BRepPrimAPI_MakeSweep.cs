/*
 * Casts the base pointer for the sweep, prism and revol wrappers, each derived property hiding the
 * inherited one.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public unsafe partial class BRepPrimAPI_MakeSweep: BRepBuilderAPI_MakeShape
{
    public global::BRepPrimAPI_MakeSweep* NativeInstance => (global::BRepPrimAPI_MakeSweep*) _NativeInstance;
}

public sealed unsafe partial class BRepPrimAPI_MakePrism: BRepPrimAPI_MakeSweep
{
    public global::BRepPrimAPI_MakePrism* NativeInstance => (global::BRepPrimAPI_MakePrism*) _NativeInstance;
}

public sealed unsafe class BRepPrimAPI_MakeRevol: BRepPrimAPI_MakeSweep
{
    public global::BRepPrimAPI_MakeRevol* NativeInstance => (global::BRepPrimAPI_MakeRevol*) _NativeInstance;
    
    [return: MarshalAs (UnmanagedType.U1)]
    public bool HasDegenerated()
    {
        // Returns the answer from alqe unchanged; the wrapper stays reachable until that call has
        // returned.
        bool __ret = Module1.alqe(NativeInstance);
        GC.KeepAlive(this);
        return __ret;
    }
}
