/*
 * Wraps a native shape modifier whose two Perform overloads both reach one native entry point,
 * passing the shape's native pointer and a copy flag as a byte.
 */
namespace TELVIBEX.Occt;

public unsafe sealed partial class BRepBuilderAPI_GTransform : BRepBuilderAPI_ModifyShape
{
    /// <summary>
    /// Hides the base property and reinterprets the same stored pointer as this derived native
    /// type, with no conversion.
    /// </summary>
    public new BRepBuilderAPI_GTransform.BRepBuilderAPI_GTransform_* NativeInstance
    {
        get { return (BRepBuilderAPI_GTransform.BRepBuilderAPI_GTransform_*)_NativeInstance; }
    }

    public void Perform(TopoDS_Shape S)
    {
        // Same as Perform(S, false): the Copy byte is 0.
        Module1.BRepBuilderAPI_GTransform_Perform_0(NativeInstance, S.NativeInstance, 0);
        // Keeps the wrapper reachable until the native call returns, so its finalizer cannot run
        // mid-call.
        GC.KeepAlive(this);
    }

    public void Perform(TopoDS_Shape S, bool Copy)
    {
        // Copy is marshalled as byte 1 or 0.
        Module1.BRepBuilderAPI_GTransform_Perform_0(NativeInstance, S.NativeInstance, (Copy)?((byte)1):((byte)0));
        GC.KeepAlive(this);
    }
}
