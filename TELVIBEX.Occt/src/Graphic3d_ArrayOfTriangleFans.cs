/*
 * Typed wrapper for a native Graphic3d_ArrayOfTriangleFans. The primitives base keeps the pointer
 * in base-type form, and NativeInstance converts it back to the fan type by cast.
 */
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public sealed unsafe partial class Graphic3d_ArrayOfTriangleFans : Graphic3d_ArrayOfPrimitives
{
    /// <summary>
    /// Initializes a wrapper that owns the native instance
    /// </summary>
    public unsafe Graphic3d_ArrayOfTriangleFans(global::Graphic3d_ArrayOfTriangleFans* nativeInstance) : base((global::Graphic3d_ArrayOfPrimitives*)nativeInstance)
    {
    }

    public global::Graphic3d_ArrayOfTriangleFans* NativeInstance { get => (global::Graphic3d_ArrayOfTriangleFans*)_NativeInstance; }
    // Downcast static methods
    public static new Graphic3d_ArrayOfTriangleFans CreateDowncasted(global::Graphic3d_ArrayOfTriangleFans* instance)
    {
        // Hides the base factory with new; every call yields a separate wrapper over the same
        // pointer.
        return new Graphic3d_ArrayOfTriangleFans(instance);
    }
}
