/*
 * Exposes the native texture parameter block to managed code through the wrapped pointer. Getters
 * read native fields directly: the texture unit, modulate and repeat flags, filter, anisotropy
 * level, rotation, generation mode and mipmap level range. Most setters go through Module1 helpers
 * instead; only the unit and the level range are written in place. Both SetLevelsRange overloads
 * order their inputs so that afterwards the base level is not above the maximum level.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Markup;


namespace TELVIBEX.Occt
{
public sealed class Graphic3d_TextureParams: Standard_Transient
{

	public unsafe Graphic3d_TextureParams(global::Graphic3d_TextureParams* nativeInstance)
		: base((global::Standard_Transient*)nativeInstance)
	{
	}


	
	public new unsafe global::Graphic3d_TextureParams* NativeInstance
	{
		get
		{
			return (global::Graphic3d_TextureParams*)_NativeInstance;
		}
	}
	public unsafe Graphic3d_TextureUnit TextureUnit()
	{
		global::Graphic3d_TextureUnit __result0;
		
		__result0 = ((global::Graphic3d_TextureParams*)_NativeInstance)->myTextureUnit;

		GC.KeepAlive(this);
		return (Graphic3d_TextureUnit)__result0;
	}

	/// <summary>
	/// Written straight into the field, unlike the modulate, repeat, filter, anisotropy, rotation,
	/// scale, translation and generation-mode setters, which call native helpers.
	/// </summary>
	public unsafe void SetTextureUnit(Graphic3d_TextureUnit theUnit)
	{
		((global::Graphic3d_TextureParams*)_NativeInstance)->myTextureUnit = (global::Graphic3d_TextureUnit)theUnit;
		GC.KeepAlive(this);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe bool IsModulate()
	{
		bool __result0;
		
		__result0 = ((global::Graphic3d_TextureParams*)_NativeInstance)->myToModulate;

		GC.KeepAlive(this);
		return __result0;
	}

	public unsafe void SetModulate([MarshalAs(UnmanagedType.U1)] bool theToModulate)
	{
		// Goes through aoua rather than storing myToModulate here, so IsModulate reports whatever
		// that helper leaves in the field.
		Module1.aoua((global::Graphic3d_TextureParams*)_NativeInstance, theToModulate);
		GC.KeepAlive(this);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe bool IsRepeat()
	{
		bool __result0;
		
		__result0 = ((global::Graphic3d_TextureParams*)_NativeInstance)->myToRepeat;

		GC.KeepAlive(this);
		return __result0;
	}

	public unsafe void SetRepeat([MarshalAs(UnmanagedType.U1)] bool theToRepeat)
	{
		Module1.aotz((global::Graphic3d_TextureParams*)_NativeInstance, theToRepeat);
		GC.KeepAlive(this);
	}

	public unsafe Graphic3d_TypeOfTextureFilter Filter()
	{
		global::Graphic3d_TypeOfTextureFilter __result0;
		
		__result0 = ((global::Graphic3d_TextureParams*)_NativeInstance)->myFilter;

		GC.KeepAlive(this);
		return (Graphic3d_TypeOfTextureFilter)__result0;
	}

	public unsafe void SetFilter(Graphic3d_TypeOfTextureFilter theFilter)
	{
		Module1.aoty((global::Graphic3d_TextureParams*)_NativeInstance, (global::Graphic3d_TypeOfTextureFilter)theFilter);
		GC.KeepAlive(this);
	}

	public unsafe Graphic3d_LevelOfTextureAnisotropy AnisoFilter()
	{
		global::Graphic3d_LevelOfTextureAnisotropy __result0;
		
		__result0 = ((global::Graphic3d_TextureParams*)_NativeInstance)->myAnisoFilter;

		GC.KeepAlive(this);
		return (Graphic3d_LevelOfTextureAnisotropy)__result0;
	}

	public unsafe void SetAnisoFilter(Graphic3d_LevelOfTextureAnisotropy theLevel)
	{
		Module1.aotx((global::Graphic3d_TextureParams*)_NativeInstance, (global::Graphic3d_LevelOfTextureAnisotropy)theLevel);
		GC.KeepAlive(this);
	}

	public unsafe float Rotation()
	{
		float __result0;
		
		// Returns the raw myRotAngle field as aotw left it; no conversion happens on the managed
		// side.
		__result0 = ((global::Graphic3d_TextureParams*)_NativeInstance)->myRotAngle;

		GC.KeepAlive(this);
		return __result0;
	}

	public unsafe void SetRotation(float theAngleDegrees)
	{
		Module1.aotw((global::Graphic3d_TextureParams*)_NativeInstance, theAngleDegrees);
		GC.KeepAlive(this);
	}

	public unsafe void SetScale(Graphic3d_Vec2 theScale)
	{
		// Dereferencing NativeInstance passes the vector to aotv by value, so later changes to
		// theScale do not reach these parameters through this call.
		Module1.aotv((global::Graphic3d_TextureParams*)_NativeInstance, *theScale.NativeInstance);
		GC.KeepAlive(this);
	}

	public unsafe void SetTranslation(Graphic3d_Vec2 theVec)
	{
		Module1.aotu((global::Graphic3d_TextureParams*)_NativeInstance, *theVec.NativeInstance);
		GC.KeepAlive(this);
	}

	public unsafe Graphic3d_TypeOfTextureMode GenMode()
	{
		global::Graphic3d_TypeOfTextureMode __result0;
		
		__result0 = ((global::Graphic3d_TextureParams*)_NativeInstance)->myGenMode;

		GC.KeepAlive(this);
		return (Graphic3d_TypeOfTextureMode)__result0;
	}

	public unsafe void SetGenMode(Graphic3d_TypeOfTextureMode theMode, Graphic3d_Vec4 thePlaneS, Graphic3d_Vec4 thePlaneT)
	{
		// Both plane vectors are copied by value into the call together with the mode.
		Module1.aott((global::Graphic3d_TextureParams*)_NativeInstance, (global::Graphic3d_TypeOfTextureMode)theMode, *thePlaneS.NativeInstance, *thePlaneT.NativeInstance);
		GC.KeepAlive(this);
	}

	public unsafe int BaseLevel()
	{
		int __result0;
		
		__result0 = ((global::Graphic3d_TextureParams*)_NativeInstance)->myBaseLevel;

		GC.KeepAlive(this);
		return __result0;
	}

	public unsafe int MaxLevel()
	{
		int __result0;
		
		__result0 = ((global::Graphic3d_TextureParams*)_NativeInstance)->myMaxLevel;

		GC.KeepAlive(this);
		return __result0;
	}

	/// <summary>
	/// With one argument, the range spans zero and theFirstLevel. For example, 5 gives base 0 and
	/// max 5, while -3 gives base -3 and max 0.
	/// </summary>
	public unsafe void SetLevelsRange(int theFirstLevel)
	{
		((global::Graphic3d_TextureParams*)_NativeInstance)->myMaxLevel = ((theFirstLevel <= 0) ? (0) : (theFirstLevel));
		int __0;

		__0 = ((theFirstLevel <= 0) ? (theFirstLevel) : (0));
		((global::Graphic3d_TextureParams*)_NativeInstance)->myBaseLevel = __0;
		GC.KeepAlive(this);
	}

	/// <summary>
	/// Stores the smaller argument as the base level and the larger as the maximum, so argument
	/// order does not matter. Both (7, 2) and (2, 7) give base 2 and max 7, and equal arguments
	/// give a one-level range.
	/// </summary>
	public unsafe void SetLevelsRange(int theFirstLevel, int theSecondLevel)
	{
		((global::Graphic3d_TextureParams*)_NativeInstance)->myMaxLevel = ((theFirstLevel <= theSecondLevel) ? (theSecondLevel) : (theFirstLevel));
		int __0;

		__0 = ((theFirstLevel <= theSecondLevel) ? (theFirstLevel) : (theSecondLevel));
		((global::Graphic3d_TextureParams*)_NativeInstance)->myBaseLevel = __0;
		GC.KeepAlive(this);
	}

	public unsafe uint SamplerRevision()
	{
		uint __result0;
		// The native counter is cast to uint on return; this class offers no setter for it, so it
		// changes only through native code.
		__result0 = (uint) ((global::Graphic3d_TextureParams*)_NativeInstance)->mySamplerRevision;

		GC.KeepAlive(this);
		return __result0;
	}

	public static unsafe Graphic3d_TextureParams CreateDowncasted(global::Graphic3d_TextureParams* instance)
	{
		return new Graphic3d_TextureParams(instance);
	}
}

}
