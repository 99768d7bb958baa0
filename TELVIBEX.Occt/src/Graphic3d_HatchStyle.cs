/*
 * Wraps a native Graphic3d_HatchStyle held through the Standard_Transient base and reads its hatch
 * type directly from native memory.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public sealed unsafe class Graphic3d_HatchStyle : Standard_Transient
{
    public Graphic3d_HatchStyle(void* nativeInstance) : base(nativeInstance) { }
    public Graphic3d_HatchStyle(global::Graphic3d_HatchStyle* nativeInstance) : base(nativeInstance) { }
    public global::Graphic3d_HatchStyle* NativeInstance { get => (global::Graphic3d_HatchStyle*)_NativeInstance; }
    public int HatchType()
    {
        // Reads the int at byte offset 12 of the native object instead of calling native code;
        // GC.KeepAlive keeps the wrapper alive until the read finishes.
        int __ret = (*(int*)((IntPtr)_NativeInstance + 12));
        GC.KeepAlive(this);
        return __ret;
    }
    // Downcast static methods
    public static new Graphic3d_HatchStyle CreateDowncasted(global::Graphic3d_HatchStyle* instance)
    {
        return new Graphic3d_HatchStyle(instance);
    }
}
