/*
 * Reads the current error status of a native BRepFeat_RibSlot through Module1 and casts the native
 * enum value to the managed BRepFeat_StatusError.
 */
using System;

namespace TELVIBEX.Occt;

public unsafe class BRepFeat_RibSlot: BRepBuilderAPI_MakeShape
{
    public global::BRepFeat_RibSlot* NativeInstance => (global::BRepFeat_RibSlot*) _NativeInstance;
    
    public BRepFeat_StatusError CurrentStatusError()
    {
        global::BRepFeat_StatusError value = Module1.akzj(NativeInstance);
        GC.KeepAlive(this);
        return (BRepFeat_StatusError) value;
    }
}
