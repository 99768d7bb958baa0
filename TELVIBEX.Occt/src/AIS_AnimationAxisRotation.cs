/*
 * Wraps a native axis-rotation animation pointer in a managed object built on the base animation
 * wrapper, and hands the pointer back typed as its own native class.
 */
namespace TELVIBEX.Occt;

public sealed unsafe partial class AIS_AnimationAxisRotation : AIS_BaseAnimationObject
{
    /// <summary>
    /// Initializes a wrapper that owns the native instance
    /// </summary>
    public unsafe AIS_AnimationAxisRotation(global::AIS_AnimationAxisRotation* nativeInstance) : base((global::AIS_BaseAnimationObject*)nativeInstance)
    {
    }

    /// <summary>
    /// Casts the stored base pointer back to the derived native type.
    /// </summary>
    public global::AIS_AnimationAxisRotation* NativeInstance => (global::AIS_AnimationAxisRotation*) _NativeInstance;

    /// <summary>
    /// Builds a new wrapper around the given pointer on every call; no existing wrapper is looked
    /// up or reused.
    /// </summary>
    public static AIS_AnimationAxisRotation CreateDowncasted(global::AIS_AnimationAxisRotation* instance)
    {
        return new AIS_AnimationAxisRotation(instance);
    }
}
