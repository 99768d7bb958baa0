/*
 * Adds two-color gradient handling on top of Aspect_Background, passing color pointers and a fill
 * method to native code.
 */
using System;

namespace TELVIBEX.Occt
{
  public sealed unsafe partial class Aspect_GradientBackground : Aspect_Background
  {

    public new global::Aspect_GradientBackground* NativeInstance
    {
      get { return (global::Aspect_GradientBackground*)_NativeInstance; }
    }

    public void SetColors (Quantity_Color theColor1, Quantity_Color theColor2)
    {
      // Without a method argument, the native call receives the horizontal fill method, so this
      // overload matches the three-argument one called with Horizontal.
      Module1.akdd((global::Aspect_GradientBackground*)_NativeInstance, theColor1.NativeInstance, theColor2.NativeInstance, global::Aspect_GradientFillMethod.Aspect_GradientFillMethod_Horizontal);
      GC.KeepAlive(this);
    }

    public void SetColors (Quantity_Color theColor1, Quantity_Color theColor2, Aspect_GradientFillMethod theMethod)
    {
      // The managed enum is cast directly to the native one, so both must keep the same numeric
      // values.
      Module1.akdd((global::Aspect_GradientBackground*)_NativeInstance, theColor1.NativeInstance, theColor2.NativeInstance, (global::Aspect_GradientFillMethod)theMethod);
      GC.KeepAlive(this);
    }

    public void Colors (Quantity_Color theColor1, Quantity_Color theColor2)
    {
      Module1.akdc((global::Aspect_GradientBackground*)_NativeInstance, theColor1.NativeInstance, theColor2.NativeInstance);
      GC.KeepAlive(this);
    }

    public Aspect_GradientFillMethod BgGradientFillMethod ()
    {
      global::Aspect_GradientFillMethod __result0;
      // The native result maps back to the managed enum by number in the same way.
      __result0 = Module1.akdb((global::Aspect_GradientBackground*)_NativeInstance);
      GC.KeepAlive(this);
      return (Aspect_GradientFillMethod)__result0;
    }
  }
}
