/*
 * Base wrapper for native command objects. Check forwards to the native check, and the
 * constructors choose between adopting an existing pointer and the uninitialized mode handled by
 * CommandNativeBase.
 */
namespace TELVIBEX.Occt;

public unsafe partial class BRepBuilderAPI_Command : CommandNativeBase
{
    public BRepBuilderAPI_Command(CommandNativeBase.InitMode init) : base(init)
    {
    }

    /// <summary>
    /// Parameterless constructor for subclasses; the base routes it to InitMode.Uninitialized,
    /// which leaves the native pointer null.
    /// </summary>
    protected BRepBuilderAPI_Command() { }

    /// <summary>
    /// Adopts the pointer without ownership, because deleteOnFinalize is false.
    /// </summary>
    public BRepBuilderAPI_Command(BRepBuilderAPI_Command.BRepBuilderAPI_Command_* nativeInstance)
        : base(nativeInstance, false)
    { }

    public BRepBuilderAPI_Command(BRepBuilderAPI_Command.BRepBuilderAPI_Command_* nativeInstance, bool deleteOnFinalize)
        : base(nativeInstance, deleteOnFinalize)
    { }

    public BRepBuilderAPI_Command.BRepBuilderAPI_Command_* NativeInstance
    {
        get { return _NativeInstance; }
    }

    public void Check()
    {
        Module1.BRepBuilderAPI_Command_Check(NativeInstance);
        GC.KeepAlive(this);
    }
}
