/*
 * Exposes a native identifier generator. Free and Next call native code, while HasFree, Available,
 * Lower and Upper read int fields straight from fixed byte offsets in the native object. Lifetime
 * and ownership come from NativeGenIdBase, whose finalizer can release the native object, which is
 * why each method ends with GC.KeepAlive.
 */
using System;

namespace TELVIBEX.Occt
{
  public sealed unsafe class Aspect_GenId : NativeGenIdBase
  {
    public Aspect_GenId (ref global::Aspect_GenId nativeInstance) : base((global::Aspect_GenId*)System.Runtime.CompilerServices.Unsafe.AsPointer(ref nativeInstance), false) { }

    public Aspect_GenId (global::Aspect_GenId* nativeInstance) : base(nativeInstance, true) { }

    public global::Aspect_GenId* NativeInstance
    {
      get { return (global::Aspect_GenId*)_NativeInstance; }
    }

    public void Free (int theId)
    {
      Module1.akdh(_NativeInstance, theId);
      GC.KeepAlive(this);
    }

    public void Free ()
    {
      Module1.akdh(_NativeInstance);
      GC.KeepAlive(this);
    }

    public bool HasFree ()
    {
      bool __result0;
      // True when either the int at offset 0 or the int at offset 32 is positive: with 0 and 0 it
      // is false, with 0 and 2 it is true.
      __result0 = (bool)((*(int*)_NativeInstance > 0 || *(int*)((byte*)_NativeInstance + 32) > 0) ? true : false);
      GC.KeepAlive(this);
      return __result0;
    }

    public int Available ()
    {
      int __result0;
      // Sum of the same two ints that HasFree tests, e.g. 3 at offset 0 and 2 at offset 32 give 5.
      __result0 = *(int*)((byte*)_NativeInstance + 32) + *(int*)_NativeInstance;
      GC.KeepAlive(this);
      return __result0;
    }

    public int Lower ()
    {
      int __result0;
      __result0 = *(int*)((byte*)_NativeInstance + 8);
      GC.KeepAlive(this);
      return __result0;
    }

    public int Next ()
    {
      int __result0;
      __result0 = Module1.akdg(_NativeInstance);
      GC.KeepAlive(this);
      return __result0;
    }

    public int Upper ()
    {
      int __result0;
      __result0 = *(int*)((byte*)_NativeInstance + 12);
      GC.KeepAlive(this);
      return __result0;
    }
  }
}
