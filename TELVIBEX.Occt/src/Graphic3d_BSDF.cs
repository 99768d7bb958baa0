/*
 * Wraps a native Graphic3d_BSDF, with ownership set by the constructor. The void* overload borrows
 * the pointer, while the typed overload makes BsdfBase free it when released.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public sealed unsafe partial class Graphic3d_BSDF : BsdfBase
{
    public Graphic3d_BSDF(void* nativeInstance) : base((global::Graphic3d_BSDF*)nativeInstance, false) { }
    public Graphic3d_BSDF(global::Graphic3d_BSDF* nativeInstance) : base(nativeInstance, true) { }
    public global::Graphic3d_BSDF* NativeInstance { get => (global::Graphic3d_BSDF*)_NativeInstance; }
    public void Normalize()
    {
        Graphic3d_BSDF_Normalize(_NativeInstance);
        GC.KeepAlive(this);
    }
}
