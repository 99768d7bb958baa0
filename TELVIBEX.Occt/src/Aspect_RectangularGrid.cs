/*
 * Wraps a native rectangular grid. Every setter and getter here goes through a Module1 call, with
 * the pointer cast to the rectangular type, followed by GC.KeepAlive so the wrapper stays
 * reachable during the call. Nothing in this file reads native memory directly, and
 * CreateDowncasted can return a V3d subclass.
 */
using System;

namespace TELVIBEX.Occt
{
  public unsafe partial class Aspect_RectangularGrid : Aspect_Grid
  {
      /// <summary>
      /// Initializes a wrapper that owns the native instance
      /// </summary>
      public unsafe Aspect_RectangularGrid(global::Aspect_RectangularGrid* nativeInstance) : base((global::Aspect_Grid*)nativeInstance)
      {
      }

    public new global::Aspect_RectangularGrid* NativeInstance
    {
      get { return (global::Aspect_RectangularGrid*)_NativeInstance; }
    }

    public void SetXStep (double aStep)
    {
      Module1.akch((global::Aspect_RectangularGrid*)_NativeInstance, aStep);
      GC.KeepAlive(this);
    }

    public void SetYStep (double aStep)
    {
      Module1.akcg((global::Aspect_RectangularGrid*)_NativeInstance, aStep);
      GC.KeepAlive(this);
    }

    public void SetAngle (double anAngle1, double anAngle2)
    {
      // Both angles are passed in a single native call, in argument order.
      Module1.akcf((global::Aspect_RectangularGrid*)_NativeInstance, anAngle1, anAngle2);
      GC.KeepAlive(this);
    }

    public void SetGridValues (double XOrigin, double YOrigin, double XStep, double YStep, double RotationAngle)
    {
      // The values reach akce in declared order: origin X, origin Y, X step, Y step, rotation
      // angle.
      Module1.akce((global::Aspect_RectangularGrid*)_NativeInstance, XOrigin, YOrigin, XStep, YStep, RotationAngle);
      GC.KeepAlive(this);
    }

    public double XStep ()
    {
      double __result0;
      __result0 = Module1.akcd((global::Aspect_RectangularGrid*)_NativeInstance);
      GC.KeepAlive(this);
      return __result0;
    }

    public double YStep ()
    {
      double __result0;
      __result0 = Module1.akcc((global::Aspect_RectangularGrid*)_NativeInstance);
      GC.KeepAlive(this);
      return __result0;
    }

    public double FirstAngle ()
    {
      double __result0;
      __result0 = Module1.akcb((global::Aspect_RectangularGrid*)_NativeInstance);
      GC.KeepAlive(this);
      return __result0;
    }

    public double SecondAngle ()
    {
      double __result0;
      __result0 = Module1.akca((global::Aspect_RectangularGrid*)_NativeInstance);
      GC.KeepAlive(this);
      return __result0;
    }

    public static Aspect_RectangularGrid CreateDowncasted (global::Aspect_RectangularGrid* instance)
    {
      if (instance == null)
      {
        return null;
      }

      // A match for the value from akbz sends the pointer to V3d_RectangularGrid's factory;
      // otherwise it is wrapped as Aspect_RectangularGrid, and null input has already returned
      // null.
      if (Module1.ajbs((global::Standard_Transient*)instance, Module1.akbz()))
      {
        return V3d_RectangularGrid.CreateDowncasted((global::V3d_RectangularGrid*)instance);
      }

      return new Aspect_RectangularGrid(instance);
    }
  }
}
