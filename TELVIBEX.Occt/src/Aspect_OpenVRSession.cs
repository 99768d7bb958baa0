/*
 * Specialises the XR session wrapper for native OpenVR sessions and adds a static query that needs
 * no session instance.
 */
namespace TELVIBEX.Occt
{
  public sealed unsafe partial class Aspect_OpenVRSession : Aspect_XRSession
  {
      /// <summary>
      /// Initializes a wrapper that owns the native instance
      /// </summary>
      public unsafe Aspect_OpenVRSession(global::Aspect_OpenVRSession* nativeInstance) : base((global::Aspect_XRSession*)nativeInstance)
      {
      }


    public new global::Aspect_OpenVRSession* NativeInstance
    {
      get { return (global::Aspect_OpenVRSession*)_NativeInstance; }
    }

    public static bool IsHmdPresent ()
    {
      bool __result0;
      // Static and instance-free, so there is no wrapper to keep alive and no GC.KeepAlive call.
      __result0 = Module1.akci();
      return __result0;
    }

    public static Aspect_OpenVRSession CreateDowncasted (global::Aspect_OpenVRSession* instance)
    {
      return new Aspect_OpenVRSession(instance);
    }
  }
}
