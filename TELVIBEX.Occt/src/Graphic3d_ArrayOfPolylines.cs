/*
 * Typed wrapper for a native Graphic3d_ArrayOfPolylines. Storage and lifetime live in the
 * primitives base, and NativeInstance only reinterprets the stored pointer as the polyline type.
 */
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public sealed unsafe partial class Graphic3d_ArrayOfPolylines : Graphic3d_ArrayOfPrimitives
{
    /// <summary>
    /// Initializes a wrapper that owns the native instance
    /// </summary>
    public unsafe Graphic3d_ArrayOfPolylines(global::Graphic3d_ArrayOfPolylines* nativeInstance) : base((global::Graphic3d_ArrayOfPrimitives*)nativeInstance)
    {
    }

    public global::Graphic3d_ArrayOfPolylines* NativeInstance { get => (global::Graphic3d_ArrayOfPolylines*)_NativeInstance; }
    // Downcast static methods
    public static new Graphic3d_ArrayOfPolylines CreateDowncasted(global::Graphic3d_ArrayOfPolylines* instance)
    {
        // Returns a fresh wrapper for every call; the pointer's real native type is not verified.
        return new Graphic3d_ArrayOfPolylines(instance);
    }
}
