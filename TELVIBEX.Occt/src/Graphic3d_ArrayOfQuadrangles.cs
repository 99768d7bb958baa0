/*
 * Typed wrapper for a native Graphic3d_ArrayOfQuadrangles. The pointer is kept by the primitives
 * base, and NativeInstance returns it reinterpreted as the quadrangle type.
 */
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public sealed unsafe partial class Graphic3d_ArrayOfQuadrangles : Graphic3d_ArrayOfPrimitives
{
    /// <summary>
    /// Initializes a wrapper that owns the native instance
    /// </summary>
    public unsafe Graphic3d_ArrayOfQuadrangles(global::Graphic3d_ArrayOfQuadrangles* nativeInstance) : base((global::Graphic3d_ArrayOfPrimitives*)nativeInstance)
    {
    }

    public global::Graphic3d_ArrayOfQuadrangles* NativeInstance { get => (global::Graphic3d_ArrayOfQuadrangles*)_NativeInstance; }
    // Downcast static methods
    public static new Graphic3d_ArrayOfQuadrangles CreateDowncasted(global::Graphic3d_ArrayOfQuadrangles* instance)
    {
        // The new modifier hides the base factory and returns a new wrapper per call, unchecked.
        return new Graphic3d_ArrayOfQuadrangles(instance);
    }
}
