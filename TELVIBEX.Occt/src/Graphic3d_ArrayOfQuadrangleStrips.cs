/*
 * Typed wrapper for a native Graphic3d_ArrayOfQuadrangleStrips. The base class holds the pointer
 * as a primitives pointer, and NativeInstance casts it back to the strip type for callers needing
 * it.
 */
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public sealed unsafe partial class Graphic3d_ArrayOfQuadrangleStrips : Graphic3d_ArrayOfPrimitives
{
    /// <summary>
    /// Initializes a wrapper that owns the native instance
    /// </summary>
    public unsafe Graphic3d_ArrayOfQuadrangleStrips(global::Graphic3d_ArrayOfQuadrangleStrips* nativeInstance) : base((global::Graphic3d_ArrayOfPrimitives*)nativeInstance)
    {
    }

    public global::Graphic3d_ArrayOfQuadrangleStrips* NativeInstance { get => (global::Graphic3d_ArrayOfQuadrangleStrips*)_NativeInstance; }
    // Downcast static methods
    public static new Graphic3d_ArrayOfQuadrangleStrips CreateDowncasted(global::Graphic3d_ArrayOfQuadrangleStrips* instance)
    {
        // Each call wraps the pointer anew, without checking what native type it really points to.
        return new Graphic3d_ArrayOfQuadrangleStrips(instance);
    }
}
