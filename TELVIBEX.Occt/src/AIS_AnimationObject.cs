/*
 * Wraps a native object animation pointer in a managed object built on the base animation wrapper,
 * and hands the pointer back typed as its own native class.
 */
namespace TELVIBEX.Occt;

public sealed unsafe partial class AIS_AnimationObject : AIS_BaseAnimationObject
{
    /// <summary>
    /// Initializes a wrapper that owns the native instance
    /// </summary>
    public unsafe AIS_AnimationObject(global::AIS_AnimationObject* nativeInstance) : base((global::AIS_BaseAnimationObject*)nativeInstance)
    {
    }

    /// <summary>
    /// Casts the stored base pointer back to the derived native type.
    /// </summary>
    public global::AIS_AnimationObject* NativeInstance => (global::AIS_AnimationObject*) _NativeInstance;

    /// <summary>
    /// Builds a new wrapper around the given pointer on every call; no cached wrapper is reused.
    /// </summary>
    public static AIS_AnimationObject CreateDowncasted(global::AIS_AnimationObject* instance)
    {
        return new AIS_AnimationObject(instance);
    }
}
