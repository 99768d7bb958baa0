/*
 * Wraps a native XR action set whose raw handle is read and written as a 64-bit value at offset 16
 * of the native object.
 */
using System;

namespace TELVIBEX.Occt
{
  public sealed unsafe class Aspect_XRActionSet : Standard_Transient
  {
    public Aspect_XRActionSet (ref global::Aspect_XRActionSet nativeInstance) : base((global::Standard_Transient*)System.Runtime.CompilerServices.Unsafe.AsPointer(ref nativeInstance)) { }

    public Aspect_XRActionSet (global::Aspect_XRActionSet* nativeInstance) : base((global::Standard_Transient*)nativeInstance) { }

    public new global::Aspect_XRActionSet* NativeInstance
    {
      get { return (global::Aspect_XRActionSet*)_NativeInstance; }
    }

    public ulong RawHandle ()
    {
      ulong __result0;
      __result0 = (ulong)*(long*)((byte*)_NativeInstance + 16);
      GC.KeepAlive(this);
      return __result0;
    }

    /// <summary>
    /// The ulong is stored as its long bit pattern, and RawHandle reverses the cast, so the value
    /// read back equals the one written.
    /// </summary>
    public void SetRawHandle (ulong theHande)
    {
      *(long*)((byte*)_NativeInstance + 16) = (long)theHande;
      GC.KeepAlive(this);
    }

    public static Aspect_XRActionSet CreateDowncasted (global::Aspect_XRActionSet* instance)
    {
      return new Aspect_XRActionSet(instance);
    }
  }
}
