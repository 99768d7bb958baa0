/*
 * Typed wrapper for a native Graphic3d_ArrayOfTriangleStrips. The primitives base stores the
 * pointer, and NativeInstance reinterprets it as the triangle-strip type whenever it is read.
 */
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public sealed unsafe partial class Graphic3d_ArrayOfTriangleStrips : Graphic3d_ArrayOfPrimitives
{
    /// <summary>
    /// Initializes a wrapper that owns the native instance
    /// </summary>
    public unsafe Graphic3d_ArrayOfTriangleStrips(global::Graphic3d_ArrayOfTriangleStrips* nativeInstance) : base((global::Graphic3d_ArrayOfPrimitives*)nativeInstance)
    {
    }

    public global::Graphic3d_ArrayOfTriangleStrips* NativeInstance { get => (global::Graphic3d_ArrayOfTriangleStrips*)_NativeInstance; }
    // Downcast static methods
    public static new Graphic3d_ArrayOfTriangleStrips CreateDowncasted(global::Graphic3d_ArrayOfTriangleStrips* instance)
    {
        // Returns another wrapper on each call, trusting that the pointer really has this native
        // type.
        return new Graphic3d_ArrayOfTriangleStrips(instance);
    }
}
