/*
 * Wraps a native camera animation pointer in a managed object derived from the animation wrapper,
 * and hands the pointer back typed as its own native class.
 */
namespace TELVIBEX.Occt;

public sealed unsafe partial class AIS_AnimationCamera : AIS_Animation
{
    /// <summary>
    /// Initializes a wrapper that owns the native instance
    /// </summary>
    public unsafe AIS_AnimationCamera(global::AIS_AnimationCamera* nativeInstance) : base((global::AIS_Animation*)nativeInstance)
    {
    }

    /// <summary>
    /// Casts the stored base pointer back to the camera animation type.
    /// </summary>
    public global::AIS_AnimationCamera* NativeInstance => (global::AIS_AnimationCamera*) _NativeInstance;

    /// <summary>
    /// Builds a fresh wrapper on every call; no earlier wrapper for the same pointer is reused.
    /// </summary>
    public static AIS_AnimationCamera CreateDowncasted(global::AIS_AnimationCamera* instance)
    {
        return new AIS_AnimationCamera(instance);
    }
}
