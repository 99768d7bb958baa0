/*
 * Typed wrapper for a native Graphic3d_ArrayOfSegments. The base primitives class owns the stored
 * pointer, and NativeInstance casts it back to the segment type.
 */
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public sealed unsafe partial class Graphic3d_ArrayOfSegments : Graphic3d_ArrayOfPrimitives
{
    /// <summary>
    /// Initializes a wrapper that owns the native instance
    /// </summary>
    public unsafe Graphic3d_ArrayOfSegments(global::Graphic3d_ArrayOfSegments* nativeInstance) : base((global::Graphic3d_ArrayOfPrimitives*)nativeInstance)
    {
    }

    public global::Graphic3d_ArrayOfSegments* NativeInstance { get => (global::Graphic3d_ArrayOfSegments*)_NativeInstance; }
    // Downcast static methods
    public static new Graphic3d_ArrayOfSegments CreateDowncasted(global::Graphic3d_ArrayOfSegments* instance)
    {
        // Builds a new wrapper on each call with no check of the native type.
        return new Graphic3d_ArrayOfSegments(instance);
    }
}
