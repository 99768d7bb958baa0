/*
 * Managed wrapper around a native background pointer held by NativeObjectBase9. SetColor passes a
 * color's native pointer to native code.
 */
using System;

namespace TELVIBEX.Occt
{
  public unsafe class Aspect_Background : NativeObjectBase9
  {
    /// <summary>
    /// Passes false as the delete flag, so this wrapper never frees the borrowed struct; the
    /// pointer overload below passes true and owns it.
    /// </summary>
    public Aspect_Background (ref global::Aspect_Background nativeInstance) : base((global::Aspect_Background*)System.Runtime.CompilerServices.Unsafe.AsPointer(ref nativeInstance), false) { }

    public Aspect_Background (global::Aspect_Background* nativeInstance) : base(nativeInstance, true) { }

    public global::Aspect_Background* NativeInstance
    {
      get { return (global::Aspect_Background*)_NativeInstance; }
    }

    public void SetColor (Quantity_Color AColor)
    {
      Module1.akec((global::Aspect_Background*)_NativeInstance, AColor.NativeInstance);
      GC.KeepAlive(this);
    }
  }
}
