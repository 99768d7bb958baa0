/*
 * Wraps a native 3D camera object behind a managed class that holds a pointer to it. Plain getters
 * read fields straight from fixed byte offsets in the native object. Setters and recomputing
 * operations go through routines on Module1, so a read after a setter returns whatever that
 * routine left in the field. Enum values cross the boundary by plain casts, so the managed and
 * native numbering must match.
 */
using System;
using System.Runtime.InteropServices;
namespace TELVIBEX.Occt
{
public sealed class Graphic3d_Camera : Standard_Transient
{
/// <summary>
/// Cast to the native enum in SetZFocus and read back by cast in ZFocusType, so these numbers must
/// not change.
/// </summary>
public enum FocusType : int
{
Absolute = 0,
Relative = 1
}
/// <summary>
/// Crosses to native code by cast in SetIOD and back in GetIODType, so the values must stay as
/// numbered.
/// </summary>
public enum IODType : int
{
Absolute = 0,
Relative = 1
}
/// <summary>
/// Cast in both directions, and IsOrthographic and IsStereo compare the raw stored int with 0 and
/// 2, so these values must keep their numbers.
/// </summary>
public enum Projection : int
{
Orthographic = 0,
Perspective = 1,
Stereo = 2,
MonoLeftEye = 3,
MonoRightEye = 4
}
/// <summary>
/// Hands the pointer to the base class as _NativeInstance; every member below reinterprets that
/// stored pointer as a camera.
/// </summary>
internal unsafe Graphic3d_Camera(global::Graphic3d_Camera* nativeInstance)
: base((global::Standard_Transient*)nativeInstance)
{
}
internal unsafe global::Graphic3d_Camera* NativeInstance
{
get
{
return (global::Graphic3d_Camera*)_NativeInstance;
}
}
public unsafe void OrthogonalizeUp()
{
Module1.aoru((global::Graphic3d_Camera*)_NativeInstance);
// Keeps the wrapper reachable until the native call returns, so the garbage collector cannot
// finalize it while the pointer is in use; the other accessors repeat this for the same reason.
global::System.GC.KeepAlive(this);
}
public unsafe double Distance()
{
// Reads the distance straight from offset 80 without calling native code; SetDistance writes
// through Module1.aoro, so this returns whatever that routine stored.
double result = *(double*)((byte*)_NativeInstance + 80);
global::System.GC.KeepAlive(this);
return result;
}
public unsafe void SetDistance(double theDistance)
{
Module1.aoro((global::Graphic3d_Camera*)_NativeInstance, theDistance);
global::System.GC.KeepAlive(this);
}
public unsafe double Scale()
{
double result = Module1.aorn((global::Graphic3d_Camera*)_NativeInstance);
global::System.GC.KeepAlive(this);
return result;
}
public unsafe void SetScale(double theScale)
{
Module1.aorm((global::Graphic3d_Camera*)_NativeInstance, theScale);
global::System.GC.KeepAlive(this);
}
public unsafe void SetProjectionType(Projection theProjection)
{
Module1.aork((global::Graphic3d_Camera*)_NativeInstance, (global::Graphic3d_Camera.Projection)theProjection);
global::System.GC.KeepAlive(this);
}
public unsafe Projection ProjectionType()
{
// Offset 112 holds the projection mode as an int; IsOrthographic and IsStereo test the same field.
int result = *(int*)((byte*)_NativeInstance + 112);
global::System.GC.KeepAlive(this);
return (Projection)result;
}
[return: MarshalAs(UnmanagedType.U1)]
public unsafe bool IsOrthographic()
{
// True only when the stored mode is 0 (Orthographic); every other mode gives false.
int result = ((*(int*)((byte*)_NativeInstance + 112) == 0) ? 1 : 0);
global::System.GC.KeepAlive(this);
return (byte)result != 0;
}
[return: MarshalAs(UnmanagedType.U1)]
public unsafe bool IsStereo()
{
// Only mode 2 (Stereo) counts; MonoLeftEye (3) and MonoRightEye (4) give false.
int result = ((*(int*)((byte*)_NativeInstance + 112) == 2) ? 1 : 0);
global::System.GC.KeepAlive(this);
return (byte)result != 0;
}
public unsafe void SetFOVy(double theFOVy)
{
Module1.aorj((global::Graphic3d_Camera*)_NativeInstance, theFOVy);
global::System.GC.KeepAlive(this);
}
public unsafe double FOVy()
{
double result = *(double*)((byte*)_NativeInstance + 120);
global::System.GC.KeepAlive(this);
return result;
}
public unsafe double FOVx()
{
// This class has no setter for FOVx; offset 128 is only read here and in NDC2dOffsetX.
double result = *(double*)((byte*)_NativeInstance + 128);
global::System.GC.KeepAlive(this);
return result;
}
public unsafe double FOV2d()
{
double result = *(double*)((byte*)_NativeInstance + 136);
global::System.GC.KeepAlive(this);
return result;
}
public unsafe void SetFOV2d(double theFOV)
{
Module1.aori((global::Graphic3d_Camera*)_NativeInstance, theFOV);
global::System.GC.KeepAlive(this);
}
[return: MarshalAs(UnmanagedType.U1)]
public unsafe bool FitMinMax(Bnd_Box theBox, double theResolution, [MarshalAs(UnmanagedType.U1)] bool theToEnlargeIfLine)
{
// theBox must not be null, because its NativeInstance is read before the native call.
bool result = Module1.aorh((global::Graphic3d_Camera*)_NativeInstance, theBox.NativeInstance, theResolution, theToEnlargeIfLine);
global::System.GC.KeepAlive(this);
return result;
}
public unsafe void SetZRange(double theZNear, double theZFar)
{
Module1.aorg((global::Graphic3d_Camera*)_NativeInstance, theZNear, theZFar);
global::System.GC.KeepAlive(this);
}
public unsafe double ZNear()
{
// ZNear and ZFar sit at offsets 152 and 160 and are written together only through SetZRange.
double result = *(double*)((byte*)_NativeInstance + 152);
global::System.GC.KeepAlive(this);
return result;
}
public unsafe double ZFar()
{
double result = *(double*)((byte*)_NativeInstance + 160);
global::System.GC.KeepAlive(this);
return result;
}
[return: MarshalAs(UnmanagedType.U1)]
public unsafe bool IsZeroToOneDepth()
{
bool result = *((byte*)_NativeInstance + 176) != 0;
global::System.GC.KeepAlive(this);
return result;
}
public unsafe void SetZeroToOneDepth([MarshalAs(UnmanagedType.U1)] bool theIsZeroToOne)
{
global::Graphic3d_Camera* nativeInstance = (global::Graphic3d_Camera*)_NativeInstance;
// Compares the stored byte with 1 or 0 and skips both the write and the native call when the flag
// already has the requested value.
if (*((byte*)nativeInstance + 176) != (theIsZeroToOne ? 1u : 0u))
{
*(bool*)((byte*)nativeInstance + 176) = theIsZeroToOne;
// Calls the same native routine that InvalidateProjection calls, right after the new flag is
// written.
Module1.aorf(nativeInstance);
}
global::System.GC.KeepAlive(this);
}
public unsafe void SetAspect(double theAspect)
{
Module1.aore((global::Graphic3d_Camera*)_NativeInstance, theAspect);
global::System.GC.KeepAlive(this);
}
public unsafe double Aspect()
{
double result = *(double*)((byte*)_NativeInstance + 168);
global::System.GC.KeepAlive(this);
return result;
}
public unsafe void SetZFocus(FocusType theType, double theZFocus)
{
Module1.aord((global::Graphic3d_Camera*)_NativeInstance, (global::Graphic3d_Camera.FocusType)theType, theZFocus);
global::System.GC.KeepAlive(this);
}
public unsafe double ZFocus()
{
// The focus value and its FocusType are stored apart, at 192 and 200, but SetZFocus sets both in
// one call.
double result = *(double*)((byte*)_NativeInstance + 192);
global::System.GC.KeepAlive(this);
return result;
}
public unsafe FocusType ZFocusType()
{
int result = *(int*)((byte*)_NativeInstance + 200);
global::System.GC.KeepAlive(this);
return (FocusType)result;
}
public unsafe void SetIOD(IODType theType, double theIOD)
{
Module1.aorc((global::Graphic3d_Camera*)_NativeInstance, (global::Graphic3d_Camera.IODType)theType, theIOD);
global::System.GC.KeepAlive(this);
}
public unsafe double IOD()
{
// The IOD value is at 208 and its IODType at 216; SetIOD writes both together.
double result = *(double*)((byte*)_NativeInstance + 208);
global::System.GC.KeepAlive(this);
return result;
}
public unsafe IODType GetIODType()
{
int result = *(int*)((byte*)_NativeInstance + 216);
global::System.GC.KeepAlive(this);
return (IODType)result;
}
public unsafe void SetTile(Graphic3d_CameraTile theTile)
{
Module1.aorb((global::Graphic3d_Camera*)_NativeInstance, theTile.NativeInstance);
global::System.GC.KeepAlive(this);
}
public unsafe void SetIdentityOrientation()
{
Module1.aora((global::Graphic3d_Camera*)_NativeInstance);
global::System.GC.KeepAlive(this);
}
public unsafe double NDC2dOffsetX()
{
double result;
global::Graphic3d_Camera* nativeInstance = (global::Graphic3d_Camera*)_NativeInstance;
// Gives half the 2D field of view as a share of FOVx, capped at 0.5. FOV2d 30 with FOVx 60 gives
// 30 * 0.5 / 60 = 0.25, while FOV2d 80 with FOVx 60 takes the first branch and gives 0.5.
double fov2d = *(double*)((byte*)nativeInstance + 136);
double fovX = *(double*)((byte*)nativeInstance + 128);
if (fov2d >= fovX)
{
result = 0.5;
}
else
{
result = fov2d * 0.5 / fovX;
}
global::System.GC.KeepAlive(this);
return result;
}
public unsafe double NDC2dOffsetY()
{
double result;
global::Graphic3d_Camera* nativeInstance = (global::Graphic3d_Camera*)_NativeInstance;
// Same rule against FOVy at offset 120: FOV2d 45 with FOVy 90 gives 0.25.
double fov2d = *(double*)((byte*)nativeInstance + 136);
double fovY = *(double*)((byte*)nativeInstance + 120);
if (fov2d >= fovY)
{
result = 0.5;
}
else
{
result = fov2d * 0.5 / fovY;
}
global::System.GC.KeepAlive(this);
return result;
}
public unsafe ulong ProjectionState()
{
// The 32-bit counter at offset 1748 is widened through uint, so it is never sign-extended: a
// stored -1 comes back as 4294967295.
ulong result = (uint)(*(int*)((byte*)_NativeInstance + 1748));
global::System.GC.KeepAlive(this);
return result;
}
public unsafe ulong WorldViewState()
{
// Same zero-extension for the counter at offset 1752.
ulong result = (uint)(*(int*)((byte*)_NativeInstance + 1752));
global::System.GC.KeepAlive(this);
return result;
}
public unsafe void InvalidateProjection()
{
Module1.aorf((global::Graphic3d_Camera*)_NativeInstance);
global::System.GC.KeepAlive(this);
}
public unsafe void InvalidateOrientation()
{
Module1.aoqj((global::Graphic3d_Camera*)_NativeInstance);
global::System.GC.KeepAlive(this);
}
public unsafe void StereoProjection(Graphic3d_Mat4d theProjL, Graphic3d_Mat4d theHeadToEyeL, Graphic3d_Mat4d theProjR, Graphic3d_Mat4d theHeadToEyeR)
{
Module1.aoqi((global::Graphic3d_Camera*)_NativeInstance, theProjL.NativeInstance, theHeadToEyeL.NativeInstance, theProjR.NativeInstance, theHeadToEyeR.NativeInstance);
global::System.GC.KeepAlive(this);
}
public unsafe void StereoProjectionF(Graphic3d_Mat4 theProjL, Graphic3d_Mat4 theHeadToEyeL, Graphic3d_Mat4 theProjR, Graphic3d_Mat4 theHeadToEyeR)
{
Module1.aoqh((global::Graphic3d_Camera*)_NativeInstance, theProjL.NativeInstance, theHeadToEyeL.NativeInstance, theProjR.NativeInstance, theHeadToEyeR.NativeInstance);
global::System.GC.KeepAlive(this);
}
public unsafe void ResetCustomProjection()
{
Module1.aoqg((global::Graphic3d_Camera*)_NativeInstance);
global::System.GC.KeepAlive(this);
}
[return: MarshalAs(UnmanagedType.U1)]
public unsafe bool IsCustomStereoFrustum()
{
// The three custom flags are single bytes at 952, 953 and 954; any nonzero byte reads as true.
bool result = *((byte*)_NativeInstance + 954) != 0;
global::System.GC.KeepAlive(this);
return result;
}
[return: MarshalAs(UnmanagedType.U1)]
public unsafe bool IsCustomStereoProjection()
{
bool result = *((byte*)_NativeInstance + 953) != 0;
global::System.GC.KeepAlive(this);
return result;
}
public unsafe void SetCustomStereoProjection(Graphic3d_Mat4d theProjL, Graphic3d_Mat4d theHeadToEyeL, Graphic3d_Mat4d theProjR, Graphic3d_Mat4d theHeadToEyeR)
{
Module1.aoqf((global::Graphic3d_Camera*)_NativeInstance, theProjL.NativeInstance, theHeadToEyeL.NativeInstance, theProjR.NativeInstance, theHeadToEyeR.NativeInstance);
global::System.GC.KeepAlive(this);
}
[return: MarshalAs(UnmanagedType.U1)]
public unsafe bool IsCustomMonoProjection()
{
bool result = *((byte*)_NativeInstance + 952) != 0;
global::System.GC.KeepAlive(this);
return result;
}
public unsafe void SetCustomMonoProjection(Graphic3d_Mat4d theProj)
{
Module1.aoqe((global::Graphic3d_Camera*)_NativeInstance, theProj.NativeInstance);
global::System.GC.KeepAlive(this);
}
internal new static unsafe Graphic3d_Camera CreateDowncasted(global::Graphic3d_Camera* instance)
{
// Builds a fresh wrapper on each call, so two wrappers may hold the same native pointer.
return new Graphic3d_Camera(instance);
}
}}
