/*
 * Forwards Init with the three extents theDX, theDY and theDZ to Module1.alra on the native
 * BRepPrimAPI_MakeBox.
 */
using System;

namespace TELVIBEX.Occt;

public sealed unsafe partial class BRepPrimAPI_MakeBox: BRepBuilderAPI_MakeShape
{
    internal global::BRepPrimAPI_MakeBox* NativeInstance => (global::BRepPrimAPI_MakeBox*) _NativeInstance;
    
    public void Init(double theDX, double theDY, double theDZ)
    {
         Module1.alra(NativeInstance, theDX, theDY, theDZ);
        GC.KeepAlive(this);
    }
}
