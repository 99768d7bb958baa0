/*
 * Wraps a native Graphic3d_Fresnel; the void* constructor borrows the object and the typed
 * constructor owns it.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public sealed unsafe class Graphic3d_Fresnel : FresnelBase
{
    public Graphic3d_Fresnel(void* nativeInstance) : base((global::Graphic3d_Fresnel*)nativeInstance, false) { }
    public Graphic3d_Fresnel(global::Graphic3d_Fresnel* nativeInstance) : base(nativeInstance, true) { }
    public global::Graphic3d_Fresnel* NativeInstance { get => (global::Graphic3d_Fresnel*)_NativeInstance; }
    public Graphic3d_FresnelModel FresnelType()
    {
        // Reads the first int of the native object and casts it to the enum without any native
        // call.
        Graphic3d_FresnelModel __ret = (Graphic3d_FresnelModel)(*(int*)_NativeInstance);
        GC.KeepAlive(this);
        return __ret;
    }
}
