/*
 * Shared base for the shape builders here. It adds nothing beyond constructors and a
 * NativeInstance that reinterprets the command pointer as a shape builder.
 */
namespace TELVIBEX.Occt;

public unsafe partial class BRepBuilderAPI_MakeShape : BRepBuilderAPI_Command
{
    public BRepBuilderAPI_MakeShape(CommandNativeBase.InitMode init) : base(init)
    {
    }

    /// <summary>
    /// For subclasses; chains to the uninitialized base constructor.
    /// </summary>
    protected BRepBuilderAPI_MakeShape() { }

    public new BRepBuilderAPI_MakeShape.BRepBuilderAPI_MakeShape_* NativeInstance
    {
        get { return (BRepBuilderAPI_MakeShape.BRepBuilderAPI_MakeShape_*)_NativeInstance; }
    }
}
