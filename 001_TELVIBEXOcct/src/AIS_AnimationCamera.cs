namespace TELVIBEX.Occt;

public sealed unsafe partial class AIS_AnimationCamera : AIS_Animation
{
    public global::AIS_AnimationCamera* NativeInstance => (global::AIS_AnimationCamera*) _NativeInstance;

    /// <summary>
    /// Wraps the pointer as given, with no runtime type check.
    /// </summary>
    public static AIS_AnimationCamera CreateDowncasted(global::AIS_AnimationCamera* instance)
    {
        return new AIS_AnimationCamera(instance);
    }
}
