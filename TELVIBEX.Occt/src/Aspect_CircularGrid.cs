/*
 * Exposes a native circular grid to managed code by forwarding calls through Module1, with the
 * stored pointer cast to the circular type. The pointer is kept in the Standard_Transient chain,
 * reached through Aspect_Grid. Each instance method that calls native code ends with GC.KeepAlive,
 * so the wrapper stays reachable while native code uses its pointer. CreateDowncasted is the
 * factory that returns the most derived wrapper it recognises.
 */
using System;

namespace TELVIBEX.Occt
{
  public unsafe partial class Aspect_CircularGrid : Aspect_Grid
  {
      /// <summary>
      /// Initializes a wrapper that owns the native instance
      /// </summary>
      public unsafe Aspect_CircularGrid(global::Aspect_CircularGrid* nativeInstance) : base((global::Aspect_Grid*)nativeInstance)
      {
      }

    public new global::Aspect_CircularGrid* NativeInstance
    {
      get { return (global::Aspect_CircularGrid*)_NativeInstance; }
    }

    public void SetRadiusStep (double aStep)
    {
      Module1.akdp((global::Aspect_CircularGrid*)_NativeInstance, aStep);
      GC.KeepAlive(this);
    }

    public void SetDivisionNumber (int aNumber)
    {
      Module1.akdo((global::Aspect_CircularGrid*)_NativeInstance, aNumber);
      GC.KeepAlive(this);
    }

    public void SetGridValues (double XOrigin, double YOrigin, double RadiusStep, int DivisionNumber, double RotationAngle)
    {
      // The arguments reach akdn in declared order: origin X, origin Y, radius step, division
      // count, rotation angle.
      Module1.akdn((global::Aspect_CircularGrid*)_NativeInstance, XOrigin, YOrigin, RadiusStep, DivisionNumber, RotationAngle);
      GC.KeepAlive(this);
    }

    public double RadiusStep ()
    {
      double __result0;
      __result0 = Module1.akdm((global::Aspect_CircularGrid*)_NativeInstance);
      GC.KeepAlive(this);
      return __result0;
    }

    public int DivisionNumber ()
    {
      int __result0;
      __result0 = Module1.akdl((global::Aspect_CircularGrid*)_NativeInstance);
      GC.KeepAlive(this);
      return __result0;
    }

    public static Aspect_CircularGrid CreateDowncasted (global::Aspect_CircularGrid* instance)
    {
      if (instance == null)
      {
        return null;
      }

      // When ajbs reports a match for the value from akdk, the pointer goes to V3d_CircularGrid's
      // factory, so callers get that subclass; a null pointer has already returned null above.
      if (Module1.ajbs((global::Standard_Transient*)instance, Module1.akdk()))
      {
        return V3d_CircularGrid.CreateDowncasted((global::V3d_CircularGrid*)instance);
      }

      return new Aspect_CircularGrid(instance);
    }
  }
}
