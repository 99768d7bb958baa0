/*
 * Wraps a native shader program for managed code: the wrapper holds only the pointer given to its
 * constructor. The other members either read or write a field of the native struct directly, or
 * pass the pointer to Module1 helpers. Scalar settings are plain field stores with no range
 * checks, so any integer or flag lands in native memory exactly as given. These include the light,
 * shadow map, clip plane and fragment output counts, alpha test, default sampler, PBR and texture
 * set bits. Named variables go through one native helper per value type, reached both from the
 * PushVariable overloads and from the typed PushVariableVecN shortcuts.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Markup;


namespace TELVIBEX.Occt
{
/// <summary>
/// Sealed, so CreateDowncasted has no subclass to choose between and builds this wrapper for any
/// pointer.
/// </summary>
public sealed class Graphic3d_ShaderProgram: Standard_Transient
{

	/// <summary>
	/// Takes an existing native pointer and passes it up as a Standard_Transient pointer; nothing
	/// is allocated or checked here.
	/// </summary>
	public unsafe Graphic3d_ShaderProgram(global::Graphic3d_ShaderProgram* nativeInstance)
		: base((global::Standard_Transient*)nativeInstance)
	{
	}


	
	/// <summary>
	/// Hides the base NativeInstance with the same stored pointer cast to the shader program type,
	/// so callers get typed field access without casting again.
	/// </summary>
	public new unsafe global::Graphic3d_ShaderProgram* NativeInstance
	{
		get
		{
			return (global::Graphic3d_ShaderProgram*)_NativeInstance;
		}
	}
	public unsafe void SetId(TCollection_AsciiString theId)
	{
		global::TCollection_AsciiString* __arg0 = theId.NativeInstance;
		// Passes the address of the myId field itself, so the helper writes into the program's own
		// string rather than into a copy; a null theId throws NullReferenceException before any
		// native call.
		Module1.AssignAsciiString(&((global::Graphic3d_ShaderProgram*)_NativeInstance)->myId, __arg0);
		// Keeps this wrapper reachable until the native write has finished, so it cannot be
		// collected while its raw pointer is still in use; the other accessors end the same way.
		GC.KeepAlive(this);
	}

	public unsafe void SetHeader(TCollection_AsciiString theHeader)
	{
		global::TCollection_AsciiString* __arg0 = theHeader.NativeInstance;
		// Same in-place pattern as SetId, aimed at the myHeader field.
		Module1.AssignAsciiString(&((global::Graphic3d_ShaderProgram*)_NativeInstance)->myHeader, __arg0);
		GC.KeepAlive(this);
	}

	public unsafe void AppendToHeader(TCollection_AsciiString theHeaderLine)
	{
		// Unlike SetHeader, this hands both pointers to the native helper xoj instead of touching
		// the field from managed code.
		Module1.xoj((global::Graphic3d_ShaderProgram*)_NativeInstance, theHeaderLine.NativeInstance);
		GC.KeepAlive(this);
	}

	public unsafe int NbLightsMax()
	{
		int __result0;
		
		// Reads the native field directly with no native call, so the value is whatever
		// SetNbLightsMax or native code last stored.
		__result0 = ((global::Graphic3d_ShaderProgram*)_NativeInstance)->myNbLightsMax;

		GC.KeepAlive(this);
		return __result0;
	}

	/// <summary>
	/// Stores the count unchecked: zero or negative values are written as given.
	/// </summary>
	public unsafe void SetNbLightsMax(int theNbLights)
	{
		((global::Graphic3d_ShaderProgram*)_NativeInstance)->myNbLightsMax = theNbLights;
		GC.KeepAlive(this);
	}

	public unsafe int NbShadowMaps()
	{
		int __result0;
		
		__result0 = ((global::Graphic3d_ShaderProgram*)_NativeInstance)->myNbShadowMaps;

		GC.KeepAlive(this);
		return __result0;
	}

	public unsafe void SetNbShadowMaps(int theNbMaps)
	{
		((global::Graphic3d_ShaderProgram*)_NativeInstance)->myNbShadowMaps = theNbMaps;
		GC.KeepAlive(this);
	}

	public unsafe int NbClipPlanesMax()
	{
		int __result0;
		
		__result0 = ((global::Graphic3d_ShaderProgram*)_NativeInstance)->myNbClipPlanesMax;

		GC.KeepAlive(this);
		return __result0;
	}

	public unsafe void SetNbClipPlanesMax(int theNbPlanes)
	{
		((global::Graphic3d_ShaderProgram*)_NativeInstance)->myNbClipPlanesMax = theNbPlanes;
		GC.KeepAlive(this);
	}

	/// <summary>
	/// The attribute list goes to aoto as a pointer; a null theAttributes throws before the call is
	/// made.
	/// </summary>
	public unsafe void SetVertexAttributes(Graphic3d_ShaderAttributeList theAttributes)
	{
		Module1.aoto((global::Graphic3d_ShaderProgram*)_NativeInstance, theAttributes.NativeInstance);
		GC.KeepAlive(this);
	}

	public unsafe int NbFragmentOutputs()
	{
		int __result0;
		
		__result0 = ((global::Graphic3d_ShaderProgram*)_NativeInstance)->myNbFragmentOutputs;

		GC.KeepAlive(this);
		return __result0;
	}

	public unsafe void SetNbFragmentOutputs(int theNbOutputs)
	{
		((global::Graphic3d_ShaderProgram*)_NativeInstance)->myNbFragmentOutputs = theNbOutputs;
		GC.KeepAlive(this);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe bool HasAlphaTest()
	{
		bool __result0;
		
		__result0 = ((global::Graphic3d_ShaderProgram*)_NativeInstance)->hasAlphaTest;

		GC.KeepAlive(this);
		return __result0;
	}

	public unsafe void SetAlphaTest([MarshalAs(UnmanagedType.U1)] bool theAlphaTest)
	{
		((global::Graphic3d_ShaderProgram*)_NativeInstance)->hasAlphaTest = theAlphaTest;
		GC.KeepAlive(this);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe bool HasDefaultSampler()
	{
		bool __result0;
		
		__result0 = ((global::Graphic3d_ShaderProgram*)_NativeInstance)->hasDefaultSampler;

		GC.KeepAlive(this);
		return __result0;
	}

	public unsafe void SetDefaultSampler([MarshalAs(UnmanagedType.U1)] bool theHasDefSampler)
	{
		((global::Graphic3d_ShaderProgram*)_NativeInstance)->hasDefaultSampler = theHasDefSampler;
		GC.KeepAlive(this);
	}

	/// <summary>
	/// The native enum is cast by value to the managed enum of the same name, so both must keep
	/// matching numeric values; SetOitOutput casts back the same way.
	/// </summary>
	public unsafe Graphic3d_RenderTransparentMethod OitOutput()
	{
		global::Graphic3d_RenderTransparentMethod __result0;
		
		__result0 = ((global::Graphic3d_ShaderProgram*)_NativeInstance)->myOitOutput;

		GC.KeepAlive(this);
		return (Graphic3d_RenderTransparentMethod)__result0;
	}

	public unsafe void SetOitOutput(Graphic3d_RenderTransparentMethod theOutput)
	{
		((global::Graphic3d_ShaderProgram*)_NativeInstance)->myOitOutput = (global::Graphic3d_RenderTransparentMethod)theOutput;
		GC.KeepAlive(this);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe bool IsPBR()
	{
		bool __result0;
		
		__result0 = ((global::Graphic3d_ShaderProgram*)_NativeInstance)->myIsPBR;

		GC.KeepAlive(this);
		return __result0;
	}

	public unsafe void SetPBR([MarshalAs(UnmanagedType.U1)] bool theIsPBR)
	{
		((global::Graphic3d_ShaderProgram*)_NativeInstance)->myIsPBR = theIsPBR;
		GC.KeepAlive(this);
	}

	public unsafe int TextureSetBits()
	{
		int __result0;
		
		__result0 = ((global::Graphic3d_ShaderProgram*)_NativeInstance)->myTextureSetBits;

		GC.KeepAlive(this);
		return __result0;
	}

	public unsafe void SetTextureSetBits(int theBits)
	{
		((global::Graphic3d_ShaderProgram*)_NativeInstance)->myTextureSetBits = theBits;
		GC.KeepAlive(this);
	}

	/// <summary>
	/// Each PushVariable overload picks its native helper by value type: Vec4i goes to xmw, Vec3i
	/// to xmx, Vec2i to xmy, Vec4 to xna, gp_Vec3f to xnb and gp_Vec2f to xnc. The result is
	/// whatever that helper returns.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe bool PushVariable(TCollection_AsciiString theName, Graphic3d_Vec4i theValue)
	{
		bool __result0;
		
		global::TCollection_AsciiString* __arg0 = theName.NativeInstance;
		global::IntVector4* __arg1 = theValue.NativeInstance;
		__result0 = Module1.xmw((global::Graphic3d_ShaderProgram*)_NativeInstance, __arg0, __arg1);

		GC.KeepAlive(this);
		return __result0;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe bool PushVariable(TCollection_AsciiString theName, Graphic3d_Vec3i theValue)
	{
		bool __result0;
		
		global::TCollection_AsciiString* __arg0 = theName.NativeInstance;
		global::IntVector3* __arg1 = theValue.NativeInstance;
		__result0 = Module1.xmx((global::Graphic3d_ShaderProgram*)_NativeInstance, __arg0, __arg1);

		GC.KeepAlive(this);
		return __result0;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe bool PushVariable(TCollection_AsciiString theName, Graphic3d_Vec2i theValue)
	{
		bool __result0;
		
		global::TCollection_AsciiString* __arg0 = theName.NativeInstance;
		// The two-component integer vector travels as an IntArrayRef pointer, not as a dedicated
		// vector struct like the three- and four-component cases.
		global::IntArrayRef* __arg1 = theValue.NativeInstance;
		__result0 = Module1.xmy((global::Graphic3d_ShaderProgram*)_NativeInstance, __arg0, __arg1);

		GC.KeepAlive(this);
		return __result0;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe bool PushVariable(TCollection_AsciiString theName, Graphic3d_Vec4 theValue)
	{
		bool __result0;
		
		global::TCollection_AsciiString* __arg0 = theName.NativeInstance;
		global::FloatVector4* __arg1 = theValue.NativeInstance;
		__result0 = Module1.xna((global::Graphic3d_ShaderProgram*)_NativeInstance, __arg0, __arg1);

		GC.KeepAlive(this);
		return __result0;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe bool PushVariable(TCollection_AsciiString theName, gp_Vec3f theValue)
	{
		bool __result0;
		
		global::TCollection_AsciiString* __arg0 = theName.NativeInstance;
		global::NativeVec3fData* __arg1 = theValue.NativeInstance;
		__result0 = Module1.xnb((global::Graphic3d_ShaderProgram*)_NativeInstance, __arg0, __arg1);

		GC.KeepAlive(this);
		return __result0;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe bool PushVariable(TCollection_AsciiString theName, gp_Vec2f theValue)
	{
		bool __result0;
		
		global::TCollection_AsciiString* __arg0 = theName.NativeInstance;
		global::NativeVector2* __arg1 = theValue.NativeInstance;
		__result0 = Module1.xnc((global::Graphic3d_ShaderProgram*)_NativeInstance, __arg0, __arg1);

		GC.KeepAlive(this);
		return __result0;
	}

	public unsafe void ClearVariables()
	{
		// No managed state is kept by this class, so clearing is left entirely to aotn.
		Module1.aotn((global::Graphic3d_ShaderProgram*)_NativeInstance);
		GC.KeepAlive(this);
	}

	/// <summary>
	/// The PushVariableVecN methods are typed shortcuts onto the same helpers as the overloads. For
	/// example, PushVariableVec2 and PushVariable with gp_Vec2f both end in xnc, so either route
	/// sends the name the same way.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe bool PushVariableVec2(TCollection_AsciiString theName, Graphic3d_Vec2 theValue)
	{
		bool __result0;
		// Arguments are read inline; a null theName or theValue throws NullReferenceException
		// before xnc runs.
		__result0 = Module1.xnc((global::Graphic3d_ShaderProgram*)_NativeInstance, theName.NativeInstance, theValue.NativeInstance);

		GC.KeepAlive(this);
		return __result0;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe bool PushVariableVec3(TCollection_AsciiString theName, Graphic3d_Vec3 theValue)
	{
		bool __result0;
		__result0 = Module1.xnb((global::Graphic3d_ShaderProgram*)_NativeInstance, theName.NativeInstance, theValue.NativeInstance);

		GC.KeepAlive(this);
		return __result0;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe bool PushVariableVec4(TCollection_AsciiString theName, Graphic3d_Vec4 theValue)
	{
		bool __result0;
		__result0 = Module1.xna((global::Graphic3d_ShaderProgram*)_NativeInstance, theName.NativeInstance, theValue.NativeInstance);

		GC.KeepAlive(this);
		return __result0;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe bool PushVariableVec2i(TCollection_AsciiString theName, Graphic3d_Vec2i theValue)
	{
		bool __result0;
		__result0 = Module1.xmy((global::Graphic3d_ShaderProgram*)_NativeInstance, theName.NativeInstance, theValue.NativeInstance);

		GC.KeepAlive(this);
		return __result0;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe bool PushVariableVec3i(TCollection_AsciiString theName, Graphic3d_Vec3i theValue)
	{
		bool __result0;
		__result0 = Module1.xmx((global::Graphic3d_ShaderProgram*)_NativeInstance, theName.NativeInstance, theValue.NativeInstance);

		GC.KeepAlive(this);
		return __result0;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe bool PushVariableVec4i(TCollection_AsciiString theName, Graphic3d_Vec4i theValue)
	{
		bool __result0;
		__result0 = Module1.xmw((global::Graphic3d_ShaderProgram*)_NativeInstance, theName.NativeInstance, theValue.NativeInstance);

		GC.KeepAlive(this);
		return __result0;
	}

	/// <summary>
	/// No null test or native type check is made here, unlike
	/// Graphic3d_TextureRoot.CreateDowncasted; the pointer is wrapped as passed.
	/// </summary>
	public static unsafe Graphic3d_ShaderProgram CreateDowncasted(global::Graphic3d_ShaderProgram* instance)
	{
		return new Graphic3d_ShaderProgram(instance);
	}
}

}
