/*
 * Binds a BRepBuilderAPI_MakeShape wrapper to an existing native builder by casting its pointer to
 * the command base type.
 */
namespace TELVIBEX.Occt;

public unsafe partial class BRepBuilderAPI_MakeShape
{
    /// <summary>
    /// Borrowing constructor: disposal leaves the native builder alive.
    /// </summary>
    public BRepBuilderAPI_MakeShape(BRepBuilderAPI_MakeShape.BRepBuilderAPI_MakeShape_* nativeInstance)
        : base((BRepBuilderAPI_Command.BRepBuilderAPI_Command_*)nativeInstance)
    { }

    /// <summary>
    /// Hands deleteOnFinalize unchanged to the command base, so the caller picks ownership.
    /// </summary>
    public BRepBuilderAPI_MakeShape(BRepBuilderAPI_MakeShape.BRepBuilderAPI_MakeShape_* nativeInstance, bool deleteOnFinalize)
        : base((BRepBuilderAPI_Command.BRepBuilderAPI_Command_*)nativeInstance, deleteOnFinalize)
    { }
}
