/*
 * Wraps the native texture base type and maps a native texture pointer to the most specific
 * managed wrapper available. Graphic3d_TextureRoot reads its type, revision, colour-map, mipmap
 * and top-down flags straight from native fields and bumps the revision in place.
 * Graphic3d_TextureMap adds smoothing, modulation, repeat and anisotropy controls that all go
 * through Module1 helpers. The two CreateDowncasted methods form a chain: the root version tests
 * the pointer with ajbs and hands map pointers to the map version, which makes further tests
 * before falling back to a plain wrapper.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Markup;


namespace TELVIBEX.Occt
{
/// <summary>
/// Not sealed: Graphic3d_TextureMap and Graphic3d_TextureEnv are returned as this type, so callers
/// may receive either.
/// </summary>
public class Graphic3d_TextureRoot: Standard_Transient
{

	public unsafe Graphic3d_TextureRoot(global::Graphic3d_TextureRoot* nativeInstance)
		: base((global::Standard_Transient*)nativeInstance)
	{
	}


	
	public new unsafe global::Graphic3d_TextureRoot* NativeInstance
	{
		get
		{
			return (global::Graphic3d_TextureRoot*)_NativeInstance;
		}
	}
	public unsafe Graphic3d_TypeOfTexture Type()
	{
		global::Graphic3d_TypeOfTexture __result0;
		
		__result0 = ((global::Graphic3d_TextureRoot*)_NativeInstance)->myType;

		GC.KeepAlive(this);
		return (Graphic3d_TypeOfTexture)__result0;
	}

	public unsafe ulong Revision()
	{
		ulong __result0;
		__result0 = (uint) ((global::Graphic3d_TextureRoot*)_NativeInstance)->myRevision;

		GC.KeepAlive(this);
		return __result0;
	}

	/// <summary>
	/// Increments the native myRevision by one in place, so the next Revision call returns the old
	/// value plus one, for example 4 becomes 5.
	/// </summary>
	public unsafe void UpdateRevision()
	{
		((global::Graphic3d_TextureRoot*)_NativeInstance)->myRevision = ((global::Graphic3d_TextureRoot*)_NativeInstance)->myRevision + 1;

		GC.KeepAlive(this);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe bool IsColorMap()
	{
		bool __result0;
		
		__result0 = ((global::Graphic3d_TextureRoot*)_NativeInstance)->myIsColorMap;

		GC.KeepAlive(this);
		return __result0;
	}

	public unsafe void SetColorMap([MarshalAs(UnmanagedType.U1)] bool theIsColor)
	{
		((global::Graphic3d_TextureRoot*)_NativeInstance)->myIsColorMap = theIsColor;
		GC.KeepAlive(this);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe bool HasMipmaps()
	{
		bool __result0;
		
		__result0 = ((global::Graphic3d_TextureRoot*)_NativeInstance)->myHasMipmaps;

		GC.KeepAlive(this);
		return __result0;
	}

	/// <summary>
	/// Only sets the flag that HasMipmaps reads; nothing is generated by this call.
	/// </summary>
	public unsafe void SetMipmapsGeneration([MarshalAs(UnmanagedType.U1)] bool theToGenerateMipmaps)
	{
		((global::Graphic3d_TextureRoot*)_NativeInstance)->myHasMipmaps = theToGenerateMipmaps;
		GC.KeepAlive(this);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe bool IsTopDown()
	{
		bool __result0;
		
		__result0 = ((global::Graphic3d_TextureRoot*)_NativeInstance)->myIsTopDown;

		GC.KeepAlive(this);
		return __result0;
	}

	public static unsafe Graphic3d_TextureRoot CreateDowncasted(global::Graphic3d_TextureRoot* instance)
	{
		// A null pointer returns null before any native test runs.
		if(instance == null)
		{
			return null;
		}
		// Tests run in order and the first one ajbs passes decides the wrapper: the aotk check
		// comes before the aotj check, and a pointer passing neither gets the base wrapper.
		if(Module1.ajbs((global::Standard_Transient*)instance, Module1.aotk()))
		{
			// Defers to the map's own chain, so cube, 2D, 1D and 3D textures can still get their
			// own wrappers.
			return Graphic3d_TextureMap.CreateDowncasted((global::Graphic3d_TextureMap*)instance);
		}
		if(Module1.ajbs((global::Standard_Transient*)instance, Module1.aotj()))
		{
			return new Graphic3d_TextureEnv((global::Graphic3d_TextureEnv*)instance);
		}
		return new Graphic3d_TextureRoot(instance);
	}
}

public partial class Graphic3d_TextureMap: Graphic3d_TextureRoot
{
    /// <summary>
    /// Initializes a wrapper that owns the native instance
    /// </summary>
    public unsafe Graphic3d_TextureMap(global::Graphic3d_TextureMap* nativeInstance) : base((global::Graphic3d_TextureRoot*)nativeInstance)
    {
    }


	
	public new unsafe global::Graphic3d_TextureMap* NativeInstance
	{
		get
		{
			return (global::Graphic3d_TextureMap*)_NativeInstance;
		}
	}
	/// <summary>
	/// Smoothing, modulation and repeat are switched through paired helpers, such as aoti to enable
	/// and aotg to disable smoothing, with aoth answering IsSmoothed. No flag is cached in the
	/// wrapper.
	/// </summary>
	public unsafe void EnableSmooth()
	{
		Module1.aoti((global::Graphic3d_TextureMap*)_NativeInstance);
		GC.KeepAlive(this);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe bool IsSmoothed()
	{
		bool __result0;
		
		__result0 = Module1.aoth((global::Graphic3d_TextureMap*)_NativeInstance);

		GC.KeepAlive(this);
		return __result0;
	}

	public unsafe void DisableSmooth()
	{
		Module1.aotg((global::Graphic3d_TextureMap*)_NativeInstance);
		GC.KeepAlive(this);
	}

	public unsafe void EnableModulate()
	{
		Module1.aotf((global::Graphic3d_TextureMap*)_NativeInstance);
		GC.KeepAlive(this);
	}

	public unsafe void DisableModulate()
	{
		Module1.aote((global::Graphic3d_TextureMap*)_NativeInstance);
		GC.KeepAlive(this);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe bool IsModulate()
	{
		bool __result0;
		
		__result0 = Module1.aotd((global::Graphic3d_TextureMap*)_NativeInstance);

		GC.KeepAlive(this);
		return __result0;
	}

	public unsafe void EnableRepeat()
	{
		Module1.aotc((global::Graphic3d_TextureMap*)_NativeInstance);
		GC.KeepAlive(this);
	}

	public unsafe void DisableRepeat()
	{
		Module1.aotb((global::Graphic3d_TextureMap*)_NativeInstance);
		GC.KeepAlive(this);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe bool IsRepeat()
	{
		bool __result0;
		
		__result0 = Module1.aota((global::Graphic3d_TextureMap*)_NativeInstance);

		GC.KeepAlive(this);
		return __result0;
	}

	/// <summary>
	/// Unlike Graphic3d_TextureParams.AnisoFilter, which reads a field, this asks aosz and casts
	/// the native enum by value.
	/// </summary>
	public unsafe Graphic3d_LevelOfTextureAnisotropy AnisoFilter()
	{
		global::Graphic3d_LevelOfTextureAnisotropy __result0;
		
		__result0 = Module1.aosz((global::Graphic3d_TextureMap*)_NativeInstance);

		GC.KeepAlive(this);
		return (Graphic3d_LevelOfTextureAnisotropy)__result0;
	}

	public unsafe void SetAnisoFilter(Graphic3d_LevelOfTextureAnisotropy theLevel)
	{
		Module1.aosy((global::Graphic3d_TextureMap*)_NativeInstance, (global::Graphic3d_LevelOfTextureAnisotropy)theLevel);
		GC.KeepAlive(this);
	}

	public static unsafe Graphic3d_TextureMap CreateDowncasted(global::Graphic3d_TextureMap* instance)
	{
		// Returns null for a null pointer, so Graphic3d_TextureSet.Value passes an empty native
		// item through as null.
		if(instance == null)
		{
			return null;
		}
		// The cube map test runs first, then 2D, 1D and 3D; a pointer matching none becomes a
		// plain Graphic3d_TextureMap. Only the 3D case is wrapped directly, while the others
		// continue into their own CreateDowncasted.
		if(Module1.ajbs((global::Standard_Transient*)instance, Module1.aosx()))
		{
			return Graphic3d_CubeMap.CreateDowncasted((global::Graphic3d_CubeMap*)instance);
		}
		if(Module1.ajbs((global::Standard_Transient*)instance, Module1.aosw()))
		{
			return Graphic3d_Texture2D.CreateDowncasted((global::Graphic3d_Texture2D*)instance);
		}
		if(Module1.ajbs((global::Standard_Transient*)instance, Module1.aosv()))
		{
			return Graphic3d_Texture1D.CreateDowncasted((global::Graphic3d_Texture1D*)instance);
		}
		if(Module1.ajbs((global::Standard_Transient*)instance, Module1.aosu()))
		{
			return new Graphic3d_Texture3D((global::Graphic3d_Texture3D*)instance);
		}
		return new Graphic3d_TextureMap(instance);
	}
}

}
