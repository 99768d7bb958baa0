/*
 * Wraps a native Graphic3d_MarkerImage; the colored-image query is forwarded to a native function.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public sealed unsafe partial class Graphic3d_MarkerImage : Standard_Transient
{
    public Graphic3d_MarkerImage(void* nativeInstance) : base(nativeInstance) { }
    /// <summary>
    /// The typed constructor, pointer property and factory are internal, so code outside the
    /// assembly can only use the void* constructor.
    /// </summary>
    internal Graphic3d_MarkerImage(global::Graphic3d_MarkerImage* nativeInstance) : base(nativeInstance) { }
    internal global::Graphic3d_MarkerImage* NativeInstance { get => (global::Graphic3d_MarkerImage*)_NativeInstance; }
    public bool IsColoredImage()
    {
        bool __ret = Graphic3d_MarkerImage_IsColoredImage(_NativeInstance);
        GC.KeepAlive(this);
        return __ret;
    }
    // Downcast static methods
    internal static new Graphic3d_MarkerImage CreateDowncasted(global::Graphic3d_MarkerImage* instance)
    {
        return new Graphic3d_MarkerImage(instance);
    }
}
