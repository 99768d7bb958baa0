/*
 * Wraps a native Graphic3d_ShaderAttribute held through the Standard_Transient base and exposes
 * its location read directly from native memory.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public sealed unsafe class Graphic3d_ShaderAttribute : Standard_Transient
{
    public Graphic3d_ShaderAttribute(void* nativeInstance) : base(nativeInstance) { }
    public Graphic3d_ShaderAttribute(global::Graphic3d_ShaderAttribute* nativeInstance) : base(nativeInstance) { }
    public global::Graphic3d_ShaderAttribute* NativeInstance { get => (global::Graphic3d_ShaderAttribute*)_NativeInstance; }
    public int Location()
    {
        // Reads the int at byte offset 16 of the native object rather than calling a native
        // getter; GC.KeepAlive holds the wrapper until the read completes.
        int __ret = (*(int*)((IntPtr)_NativeInstance + 16));
        GC.KeepAlive(this);
        return __ret;
    }
    // Downcast static methods
    public static new Graphic3d_ShaderAttribute CreateDowncasted(global::Graphic3d_ShaderAttribute* instance)
    {
        return new Graphic3d_ShaderAttribute(instance);
    }
}
