/*
 * Wraps a native shell builder and exposes only its native error code through Error. The pointer
 * is the one stored by CommandNativeBase, cast to the shell type.
 */
namespace TELVIBEX.Occt;

public unsafe sealed partial class BRepBuilderAPI_MakeShell : BRepBuilderAPI_MakeShape
{
    public new BRepBuilderAPI_MakeShell.BRepBuilderAPI_MakeShell_* NativeInstance
    {
        get { return (BRepBuilderAPI_MakeShell.BRepBuilderAPI_MakeShell_*)_NativeInstance; }
    }

    public BRepBuilderAPI_ShellError Error()
    {
        var __ret = Module1.BRepBuilderAPI_MakeShell_Error(NativeInstance);
        GC.KeepAlive(this);
        return __ret;
    }
}
