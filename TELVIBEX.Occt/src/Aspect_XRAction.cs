/*
 * Wraps a native XR action, reading its type and raw handle directly from fixed offsets in native
 * memory instead of through native calls.
 */
using System;

namespace TELVIBEX.Occt
{
  public sealed unsafe class Aspect_XRAction : Standard_Transient
  {
    public Aspect_XRAction (ref global::Aspect_XRAction nativeInstance) : base((global::Standard_Transient*)System.Runtime.CompilerServices.Unsafe.AsPointer(ref nativeInstance)) { }

    public Aspect_XRAction (global::Aspect_XRAction* nativeInstance) : base((global::Standard_Transient*)nativeInstance) { }

    public new global::Aspect_XRAction* NativeInstance
    {
      get { return (global::Aspect_XRAction*)_NativeInstance; }
    }

    public Aspect_XRActionType Type ()
    {
      int __result0;
      __result0 = *(int*)((byte*)_NativeInstance + 24);
      GC.KeepAlive(this);
      return (Aspect_XRActionType)__result0;
    }

    public bool IsValid ()
    {
      bool __result0;
      // Valid means the 64-bit handle at offset 16 is nonzero, so SetRawHandle(0) makes the action
      // invalid.
      __result0 = (bool)(*(long*)((byte*)_NativeInstance + 16) != 0L ? true : false);
      GC.KeepAlive(this);
      return __result0;
    }

    public ulong RawHandle ()
    {
      ulong __result0;
      // The stored long is reinterpreted as ulong, so values round-trip bit for bit:
      // ulong.MaxValue is stored as -1 and read back unchanged.
      __result0 = (ulong)*(long*)((byte*)_NativeInstance + 16);
      GC.KeepAlive(this);
      return __result0;
    }

    public void SetRawHandle (ulong theHande)
    {
      *(long*)((byte*)_NativeInstance + 16) = (long)theHande;
      GC.KeepAlive(this);
    }

    public static Aspect_XRAction CreateDowncasted (global::Aspect_XRAction* instance)
    {
      return new Aspect_XRAction(instance);
    }
  }
}
