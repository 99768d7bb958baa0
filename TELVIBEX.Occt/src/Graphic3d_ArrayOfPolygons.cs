/*
 * Typed wrapper for a native Graphic3d_ArrayOfPolygons. The base class keeps the pointer as a
 * primitives pointer, and NativeInstance restores the polygon type with a plain cast.
 */
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public sealed unsafe partial class Graphic3d_ArrayOfPolygons : Graphic3d_ArrayOfPrimitives
{
    /// <summary>
    /// Initializes a wrapper that owns the native instance
    /// </summary>
    public unsafe Graphic3d_ArrayOfPolygons(global::Graphic3d_ArrayOfPolygons* nativeInstance) : base((global::Graphic3d_ArrayOfPrimitives*)nativeInstance)
    {
    }

    public global::Graphic3d_ArrayOfPolygons* NativeInstance { get => (global::Graphic3d_ArrayOfPolygons*)_NativeInstance; }
    // Downcast static methods
    public static new Graphic3d_ArrayOfPolygons CreateDowncasted(global::Graphic3d_ArrayOfPolygons* instance)
    {
        // The new modifier hides the base factory; each call creates another wrapper with no type
        // check.
        return new Graphic3d_ArrayOfPolygons(instance);
    }
}
