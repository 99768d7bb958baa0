/*
 * Wraps a native light object for managed code. Getters read its fields straight from fixed byte
 * offsets in native memory, while setters pass the pointer and values to Module1 functions. Each
 * member ends with GC.KeepAlive(this), which keeps the wrapper reachable until the native access
 * is done. CreateDowncasted turns a raw pointer into the most specific wrapper type, or null.
 */
using System.Runtime.InteropServices;
namespace TELVIBEX.Occt
{
/// <summary>
/// Not sealed: CreateDowncasted can return the V3d_AmbientLight or V3d_PositionLight wrappers in
/// its place.
/// </summary>
public class Graphic3d_CLight : Standard_Transient
{
/// <summary>
/// Hands the pointer to the base as a Standard_Transient pointer. No null or type check is made
/// here, so callers must pass a valid light.
/// </summary>
public unsafe Graphic3d_CLight(global::Graphic3d_CLight* nativeInstance)
: base((global::Standard_Transient*)nativeInstance)
{
}
/// <summary>
/// Reinterprets the pointer held by the base, so it is only meaningful while that pointer really
/// addresses a Graphic3d_CLight.
/// </summary>
public unsafe global::Graphic3d_CLight* NativeInstance
{
get
{
return (global::Graphic3d_CLight*)_NativeInstance;
}
}
public unsafe Graphic3d_TypeOfLightSource Type()
{
// A raw int cast, so Graphic3d_TypeOfLightSource must keep the native numbering.
int result = *(int*)((byte*)_NativeInstance + 104);
// Called after the read, so the wrapper cannot be collected while its native memory is still being
// read. Every member below repeats this step for the same reason.
global::System.GC.KeepAlive(this);
return (Graphic3d_TypeOfLightSource)result;
}
public unsafe void SetName(TCollection_AsciiString theName)
{
global::TCollection_AsciiString* nativeInstance = theName.NativeInstance;
// Assigns into the name field embedded at offset 16 of the native light. theName must not be null.
Module1.AssignAsciiString((global::TCollection_AsciiString*)((byte*)_NativeInstance + 16), nativeInstance);
global::System.GC.KeepAlive(this);
}
public unsafe void SetColor(Quantity_Color theColor)
{
// theColor must not be null, since its NativeInstance is read before the call.
Module1.aopz((global::Graphic3d_CLight*)_NativeInstance, theColor.NativeInstance);
global::System.GC.KeepAlive(this);
}
[return: MarshalAs(UnmanagedType.U1)]
public unsafe bool IsEnabled()
{
// The headlight, enabled and cast-shadows flags are adjacent bytes at 112, 113 and 114. Any
// nonzero byte reads as true.
bool result = *((byte*)_NativeInstance + 113) != 0;
global::System.GC.KeepAlive(this);
return result;
}
public unsafe void SetEnabled([MarshalAs(UnmanagedType.U1)] bool theIsOn)
{
// Writes go through Module1 rather than storing byte 113 directly, unlike the read in IsEnabled.
Module1.aopy((global::Graphic3d_CLight*)_NativeInstance, theIsOn);
global::System.GC.KeepAlive(this);
}
[return: MarshalAs(UnmanagedType.U1)]
public unsafe bool ToCastShadows()
{
bool result = *((byte*)_NativeInstance + 114) != 0;
global::System.GC.KeepAlive(this);
return result;
}
public unsafe void SetCastShadows([MarshalAs(UnmanagedType.U1)] bool theToCast)
{
Module1.aopx((global::Graphic3d_CLight*)_NativeInstance, theToCast);
global::System.GC.KeepAlive(this);
}
[return: MarshalAs(UnmanagedType.U1)]
public unsafe bool IsHeadlight()
{
bool result = *((byte*)_NativeInstance + 112) != 0;
global::System.GC.KeepAlive(this);
return result;
}
[return: MarshalAs(UnmanagedType.U1)]
public unsafe bool Headlight()
{
// Reads the same flag byte as IsHeadlight.
bool result = *((byte*)_NativeInstance + 112) != 0;
global::System.GC.KeepAlive(this);
return result;
}
public unsafe void SetHeadlight([MarshalAs(UnmanagedType.U1)] bool theValue)
{
Module1.aopw((global::Graphic3d_CLight*)_NativeInstance, theValue);
global::System.GC.KeepAlive(this);
}
public unsafe float ConstAttenuation()
{
// Constant and linear attenuation sit side by side at 80 and 84, and the single SetAttenuation
// call writes them together.
float result = *(float*)((byte*)_NativeInstance + 80);
global::System.GC.KeepAlive(this);
return result;
}
public unsafe float LinearAttenuation()
{
float result = *(float*)((byte*)_NativeInstance + 84);
global::System.GC.KeepAlive(this);
return result;
}
public unsafe void SetAttenuation(float theConstAttenuation, float theLinearAttenuation)
{
Module1.aopv((global::Graphic3d_CLight*)_NativeInstance, theConstAttenuation, theLinearAttenuation);
global::System.GC.KeepAlive(this);
}
public unsafe float Angle()
{
float result = *(float*)((byte*)_NativeInstance + 88);
global::System.GC.KeepAlive(this);
return result;
}
public unsafe void SetAngle(float theAngle)
{
Module1.aopt((global::Graphic3d_CLight*)_NativeInstance, theAngle);
global::System.GC.KeepAlive(this);
}
public unsafe float Concentration()
{
float result = *(float*)((byte*)_NativeInstance + 92);
global::System.GC.KeepAlive(this);
return result;
}
public unsafe void SetConcentration(float theConcentration)
{
Module1.aops((global::Graphic3d_CLight*)_NativeInstance, theConcentration);
global::System.GC.KeepAlive(this);
}
public unsafe float Intensity()
{
// The float fields from 76 to 100 run in order: range, constant and linear attenuation, angle,
// concentration, smoothness and intensity. An offset edit must keep them apart.
float result = *(float*)((byte*)_NativeInstance + 100);
global::System.GC.KeepAlive(this);
return result;
}
public unsafe void SetIntensity(float theValue)
{
Module1.aopr((global::Graphic3d_CLight*)_NativeInstance, theValue);
global::System.GC.KeepAlive(this);
}
public unsafe float Smoothness()
{
// This is the only reader for the two smoothing setters below.
float result = *(float*)((byte*)_NativeInstance + 96);
global::System.GC.KeepAlive(this);
return result;
}
public unsafe void SetSmoothRadius(float theValue)
{
Module1.aopq((global::Graphic3d_CLight*)_NativeInstance, theValue);
global::System.GC.KeepAlive(this);
}
public unsafe void SetSmoothAngle(float theValue)
{
Module1.aopp((global::Graphic3d_CLight*)_NativeInstance, theValue);
global::System.GC.KeepAlive(this);
}
[return: MarshalAs(UnmanagedType.U1)]
public unsafe bool HasRange()
{
// Any nonzero value counts as a range, including negative values and NaN. Exactly 0 means no
// range.
float range = *(float*)((byte*)_NativeInstance + 76);
int result;
if (range != 0f)
{
result = 1;
}
else
{
result = 0;
}
global::System.GC.KeepAlive(this);
return (byte)result != 0;
}
public unsafe float Range()
{
// Reads the same float that HasRange tests, so a Range of 0 is what HasRange reports as no range.
float result = *(float*)((byte*)_NativeInstance + 76);
global::System.GC.KeepAlive(this);
return result;
}
public unsafe void SetRange(float theValue)
{
Module1.aopo((global::Graphic3d_CLight*)_NativeInstance, theValue);
global::System.GC.KeepAlive(this);
}
public unsafe ulong Revision()
{
// The 32-bit revision is zero-extended, so -1 reads as 4294967295.
ulong result = (uint)(*(int*)((byte*)_NativeInstance + 108));
global::System.GC.KeepAlive(this);
return result;
}
public new static unsafe Graphic3d_CLight CreateDowncasted(global::Graphic3d_CLight* instance)
{
Graphic3d_CLight result;
// A null pointer yields null rather than a wrapper. The Module1.ajbs tests then run in order, and
// the first match picks the wrapper type. Anything matching neither falls back to a plain
// Graphic3d_CLight.
if (instance == null)
{
result = null;
}
else if (Module1.ajbs((global::Standard_Transient*)instance, Module1.aopm()))
{
// The pointer is reinterpreted as the subclass type only after its type test has succeeded, and
// that class's own CreateDowncasted builds the wrapper.
result = V3d_AmbientLight.CreateDowncasted((global::V3d_AmbientLight*)instance);
}
else if (Module1.ajbs((global::Standard_Transient*)instance, Module1.aopl()))
{
result = V3d_PositionLight.CreateDowncasted((global::V3d_PositionLight*)instance);
}
else
{
result = new Graphic3d_CLight(instance);
}
return result;
}
}}
