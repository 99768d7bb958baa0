/*
 * Typed wrapper for a native Graphic3d_ArrayOfTriangles. The pointer passes to the primitives base
 * as a base-type pointer, and NativeInstance casts it back to the triangles type.
 */
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public sealed unsafe partial class Graphic3d_ArrayOfTriangles : Graphic3d_ArrayOfPrimitives
{
    /// <summary>
    /// Initializes a wrapper that owns the native instance
    /// </summary>
    public unsafe Graphic3d_ArrayOfTriangles(global::Graphic3d_ArrayOfTriangles* nativeInstance) : base((global::Graphic3d_ArrayOfPrimitives*)nativeInstance)
    {
    }

    public global::Graphic3d_ArrayOfTriangles* NativeInstance { get => (global::Graphic3d_ArrayOfTriangles*)_NativeInstance; }
    // Downcast static methods
    public static new Graphic3d_ArrayOfTriangles CreateDowncasted(global::Graphic3d_ArrayOfTriangles* instance)
    {
        // Creates a new wrapper per call; nothing verifies the pointer's actual native type.
        return new Graphic3d_ArrayOfTriangles(instance);
    }
}
