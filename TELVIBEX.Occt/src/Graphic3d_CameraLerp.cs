/*
 * Wraps a NativeCameraLerp pointer and adds no behaviour of its own; the one-argument constructor
 * passes false, so releasing this wrapper does not delete the native object.
 */
namespace TELVIBEX.Occt;

public sealed unsafe class Graphic3d_CameraLerp : NativeCameraLerpBase
{
    public Graphic3d_CameraLerp(NativeCameraLerp* nativeInstance) : base(nativeInstance, false)
    {
    }

    public Graphic3d_CameraLerp(NativeCameraLerp* nativeInstance, bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize)
    {
    }

    public NativeCameraLerp* NativeInstance => _NativeInstance;
}
