/*
 * Base wrapper for native XR sessions that reads display and tracking values straight from fixed
 * byte offsets in native memory. Among its instance methods, only HasTrackedPose calls native
 * code, and the unit factor is the only value that can be written here. CreateDowncasted picks the
 * OpenVR wrapper when the native type test matches.
 */
using System;

namespace TELVIBEX.Occt
{
  public unsafe class Aspect_XRSession : Standard_Transient
  {
      protected Aspect_XRSession() { }

    public Aspect_XRSession (ref global::Aspect_XRSession nativeInstance) : base((global::Standard_Transient*)System.Runtime.CompilerServices.Unsafe.AsPointer(ref nativeInstance)) { }

    public Aspect_XRSession (global::Aspect_XRSession* nativeInstance) : base((global::Standard_Transient*)nativeInstance) { }

    public new global::Aspect_XRSession* NativeInstance
    {
      get { return (global::Aspect_XRSession*)_NativeInstance; }
    }

    public double UnitFactor ()
    {
      double __result0;
      // The doubles sit at offsets 328, 336, 344 and 352, and the float at 360; every one of these
      // reads depends on the native layout.
      __result0 = *(double*)((byte*)_NativeInstance + 328);
      GC.KeepAlive(this);
      return __result0;
    }

    public void SetUnitFactor (double theFactor)
    {
      *(double*)((byte*)_NativeInstance + 328) = (double)theFactor;
      GC.KeepAlive(this);
    }

    public double Aspect ()
    {
      double __result0;
      __result0 = *(double*)((byte*)_NativeInstance + 336);
      GC.KeepAlive(this);
      return __result0;
    }

    public double FieldOfView ()
    {
      double __result0;
      __result0 = *(double*)((byte*)_NativeInstance + 344);
      GC.KeepAlive(this);
      return __result0;
    }

    public double IOD ()
    {
      double __result0;
      __result0 = *(double*)((byte*)_NativeInstance + 352);
      GC.KeepAlive(this);
      return __result0;
    }

    public float DisplayFrequency ()
    {
      float __result0;
      __result0 = *(float*)((byte*)_NativeInstance + 360);
      GC.KeepAlive(this);
      return __result0;
    }

    public bool HasTrackedPose (int theDevice)
    {
      bool __result0;
      // akei receives the address of the array embedded at offset 124 plus the device index, and
      // the byte at offset 160 from the pointer it returns decides the result: nonzero means true.
      __result0 = *((byte*)Module1.akei((global::NativeTrackedPoseArray*)((byte*)_NativeInstance + 124), theDevice) + 160) != 0 ? true : false;
      GC.KeepAlive(this);
      return __result0;
    }

    public Aspect_XRSession.TrackingUniverseOrigin TrackingOrigin ()
    {
      int __result0;
      // The int at offset 120 maps by number, with 0 as Seated and 1 as Standing; other values are
      // cast without a check.
      __result0 = *(int*)((byte*)_NativeInstance + 120);
      GC.KeepAlive(this);
      return (Aspect_XRSession.TrackingUniverseOrigin)__result0;
    }

    public static Aspect_XRSession CreateDowncasted (global::Aspect_XRSession* instance)
    {
      if (instance == null)
      {
        return null;
      }

      if (Module1.ajbs((global::Standard_Transient*)instance, Module1.akck()))
      {
        // Unlike the grid factories, this builds the OpenVR wrapper directly instead of going
        // through that class's CreateDowncasted.
        return new Aspect_OpenVRSession((global::Aspect_OpenVRSession*)instance);
      }

      return new Aspect_XRSession(instance);
    }

    public enum InfoString
    {
      Vendor,
      Device,
      Tracker,
      SerialNumber,
    }

    public enum TrackingUniverseOrigin
    {
      Seated,
      Standing,
    }
  }
}
