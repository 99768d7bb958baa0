using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

[StructLayout(LayoutKind.Sequential)]
public sealed unsafe partial class Graphic3d_ArrayOfTriangleFans : Graphic3d_ArrayOfPrimitives
{
    /// <summary>
    /// Reinterprets the stored base pointer; no second pointer exists that could drift from it.
    /// </summary>
    public global::Graphic3d_ArrayOfTriangleFans* NativeInstance { get => (global::Graphic3d_ArrayOfTriangleFans*)_NativeInstance; }
    // Downcast static methods
    public static new Graphic3d_ArrayOfTriangleFans CreateDowncasted(global::Graphic3d_ArrayOfTriangleFans* instance)
    {
        return new Graphic3d_ArrayOfTriangleFans(instance);
    }
}
