/*
 * Base wrapper for native grids. Setters, Rotate and Translate go through Module1 calls. The
 * getters for origin, angle, active flag and draw mode, along with Activate and Deactivate, access
 * fixed byte offsets in the native object directly, so any change to the native layout means
 * rechecking every offset here. CreateDowncasted inspects a native pointer and returns the most
 * specific grid wrapper it recognises.
 */
using System;

namespace TELVIBEX.Occt
{
  public unsafe class Aspect_Grid : Standard_Transient
  {
      protected Aspect_Grid() { }

    public Aspect_Grid (ref global::Aspect_Grid nativeInstance) : base((global::Standard_Transient*)System.Runtime.CompilerServices.Unsafe.AsPointer(ref nativeInstance)) { }

    public Aspect_Grid (global::Aspect_Grid* nativeInstance) : base((global::Standard_Transient*)nativeInstance) { }

    public new global::Aspect_Grid* NativeInstance
    {
      get { return (global::Aspect_Grid*)_NativeInstance; }
    }

    public void SetXOrigin (double anOrigin)
    {
      Module1.akdz((global::Aspect_Grid*)_NativeInstance, anOrigin);
      GC.KeepAlive(this);
    }

    public void SetYOrigin (double anOrigin)
    {
      Module1.akdy((global::Aspect_Grid*)_NativeInstance, anOrigin);
      GC.KeepAlive(this);
    }

    public void SetRotationAngle (double anAngle)
    {
      Module1.akdx((global::Aspect_Grid*)_NativeInstance, anAngle);
      GC.KeepAlive(this);
    }

    public void Rotate (double anAngle)
    {
      Module1.akdw((global::Aspect_Grid*)_NativeInstance, anAngle);
      GC.KeepAlive(this);
    }

    public void Translate (double aDx, double aDy)
    {
      Module1.akdv((global::Aspect_Grid*)_NativeInstance, aDx, aDy);
      GC.KeepAlive(this);
    }

    /// <summary>
    /// Activate and Deactivate write 1 or 0 into the byte at offset 56 without a native call, and
    /// IsActive reads that same byte.
    /// </summary>
    public void Activate ()
    {
      *((byte*)_NativeInstance + 56) = 1;
      GC.KeepAlive(this);
    }

    public void Deactivate ()
    {
      *((byte*)_NativeInstance + 56) = 0;
      GC.KeepAlive(this);
    }

    public double XOrigin ()
    {
      double __result0;
      // X origin is the double at offset 16, Y origin the one at 24, and the rotation angle the
      // one at 8.
      __result0 = *(double*)((byte*)_NativeInstance + 16);
      GC.KeepAlive(this);
      return __result0;
    }

    public double YOrigin ()
    {
      double __result0;
      __result0 = *(double*)((byte*)_NativeInstance + 24);
      GC.KeepAlive(this);
      return __result0;
    }

    public double RotationAngle ()
    {
      double __result0;
      __result0 = *(double*)((byte*)_NativeInstance + 8);
      GC.KeepAlive(this);
      return __result0;
    }

    public bool IsActive ()
    {
      bool __result0;
      // Any nonzero byte counts as active, not only 1.
      __result0 = (bool)(*((byte*)_NativeInstance + 56) != 0 ? true : false);
      GC.KeepAlive(this);
      return __result0;
    }

    public void Colors (Quantity_Color aColor, Quantity_Color aTenthColor)
    {
      Module1.akdt((global::Aspect_Grid*)_NativeInstance, aColor.NativeInstance, aTenthColor.NativeInstance);
      GC.KeepAlive(this);
    }

    public void SetDrawMode (Aspect_GridDrawMode aDrawMode)
    {
      Module1.akds((global::Aspect_Grid*)_NativeInstance, (global::Aspect_GridDrawMode)aDrawMode);
      GC.KeepAlive(this);
    }

    public Aspect_GridDrawMode DrawMode ()
    {
      int __result0;
      // The int at offset 60 is cast to the managed enum by number with no range check, so an
      // unknown value passes through unchanged.
      __result0 = *(int*)((byte*)_NativeInstance + 60);
      GC.KeepAlive(this);
      return (Aspect_GridDrawMode)__result0;
    }

    public static Aspect_Grid CreateDowncasted (global::Aspect_Grid* instance)
    {
      if (instance == null)
      {
        return null;
      }

      // Circular is tested before rectangular and the first match wins; each sub-factory can
      // narrow further to its V3d subclass.
      if (Module1.ajbs((global::Standard_Transient*)instance, Module1.akdr()))
      {
        return Aspect_CircularGrid.CreateDowncasted((global::Aspect_CircularGrid*)instance);
      }
      if (Module1.ajbs((global::Standard_Transient*)instance, Module1.akdq()))
      {
        return Aspect_RectangularGrid.CreateDowncasted((global::Aspect_RectangularGrid*)instance);
      }

      // A pointer that matches neither test gets a plain Aspect_Grid wrapper.
      return new Aspect_Grid(instance);
    }
  }
}
