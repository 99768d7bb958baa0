/*
 * Managed wrapper for a native window that forwards virtual-flag, fill-method and background calls
 * to Module1. All four SetBackground overloads call akcs, and C# overload resolution picks the
 * native overload that matches the argument list, from a single color or background object up to
 * two colors with a gradient method. CreateDowncasted returns a WNT_Window wrapper when the native
 * type test matches.
 */
using System;

namespace TELVIBEX.Occt
{
  public unsafe partial class Aspect_Window : Standard_Transient
  {
      protected Aspect_Window() { }

    /// <summary>
    /// Takes the address of the referenced native struct; both the ref and pointer constructors
    /// pass straight to Standard_Transient.
    /// </summary>
    public Aspect_Window (ref global::Aspect_Window nativeInstance) : base((global::Standard_Transient*)System.Runtime.CompilerServices.Unsafe.AsPointer(ref nativeInstance)) { }

    public Aspect_Window (global::Aspect_Window* nativeInstance) : base((global::Standard_Transient*)nativeInstance) { }

    public new global::Aspect_Window* NativeInstance
    {
      get { return (global::Aspect_Window*)_NativeInstance; }
    }

    public bool IsVirtual ()
    {
      bool __result0;
      __result0 = Module1.akcx((global::Aspect_Window*)_NativeInstance);
      GC.KeepAlive(this);
      return __result0;
    }

    public void SetVirtual (bool theVirtual)
    {
      Module1.akcw((global::Aspect_Window*)_NativeInstance, theVirtual);
      GC.KeepAlive(this);
    }

    public Aspect_FillMethod BackgroundFillMethod ()
    {
      global::Aspect_FillMethod __result0;
      __result0 = Module1.akcu((global::Aspect_Window*)_NativeInstance);
      GC.KeepAlive(this);
      return (Aspect_FillMethod)__result0;
    }

    public void SetBackground (Quantity_Color theFirstColor, Quantity_Color theSecondColor, Aspect_GradientFillMethod theFillMethod)
    {
      // The gradient method is cast by numeric value to its native counterpart.
      Module1.akcs((global::Aspect_Window*)_NativeInstance, theFirstColor.NativeInstance, theSecondColor.NativeInstance, (global::Aspect_GradientFillMethod)theFillMethod);
      GC.KeepAlive(this);
    }

    public void SetBackground (Aspect_GradientBackground theBackground)
    {
      // Only the background's native pointer crosses over; this window does not store the managed
      // wrapper.
      Module1.akcs((global::Aspect_Window*)_NativeInstance, theBackground.NativeInstance);
      GC.KeepAlive(this);
    }

    public void SetBackground (Quantity_Color theColor)
    {
      Module1.akcs((global::Aspect_Window*)_NativeInstance, theColor.NativeInstance);
      GC.KeepAlive(this);
    }

    public void SetBackground (Aspect_Background theBack)
    {
      Module1.akcs((global::Aspect_Window*)_NativeInstance, theBack.NativeInstance);
      GC.KeepAlive(this);
    }

    public static Aspect_Window CreateDowncasted (global::Aspect_Window* instance)
    {
      if (instance == null)
      {
        return null;
      }

      if (Module1.ajbs((global::Standard_Transient*)instance, Module1.akcq()))
      {
        return WNT_Window.CreateDowncasted((global::WNT_Window*)instance);
      }

      // Null input returns null before the type test, and a pointer with no match becomes a plain
      // Aspect_Window.
      return new Aspect_Window(instance);
    }
  }
}
