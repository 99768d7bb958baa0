/*
 * Typed wrapper for a native Graphic3d_ArrayOfPoints. The pointer is stored through the
 * Graphic3d_ArrayOfPrimitives base as a base-type pointer, and NativeInstance casts it back.
 */
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public sealed unsafe partial class Graphic3d_ArrayOfPoints : Graphic3d_ArrayOfPrimitives
{
    /// <summary>
    /// Initializes a wrapper that owns the native instance
    /// </summary>
    public unsafe Graphic3d_ArrayOfPoints(global::Graphic3d_ArrayOfPoints* nativeInstance) : base((global::Graphic3d_ArrayOfPrimitives*)nativeInstance)
    {
    }

    public global::Graphic3d_ArrayOfPoints* NativeInstance { get => (global::Graphic3d_ArrayOfPoints*)_NativeInstance; }
    // Downcast static methods
    public static new Graphic3d_ArrayOfPoints CreateDowncasted(global::Graphic3d_ArrayOfPoints* instance)
    {
        // Builds a new wrapper on every call and does not check the pointer's native type.
        return new Graphic3d_ArrayOfPoints(instance);
    }
}
