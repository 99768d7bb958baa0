/*
 * Presents a native texture set as an enumerable list of texture maps. Size, Lower and Upper come
 * from the first index and length of the myDefTextures range in native memory. Value fetches one
 * item through a native helper and wraps it, and both enumerators are built from the Lower and
 * Upper bounds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Markup;


namespace TELVIBEX.Occt
{

public sealed class Graphic3d_TextureSet: Standard_Transient, IGraphic3dTextureMapList
{
	/// <summary>
	/// The item at theIndex, read through the native collection.
	/// </summary>
	public unsafe Graphic3d_TextureMap Value(int theIndex)
	{
	    // The fetched pointer is downcast, so a null item yields null and a derived map gets its
	    // own wrapper.
	    var __item = Module1.Graphic3d_TextureSet_Value(_NativeInstance, theIndex);
	    GC.KeepAlive(this);
	    return Graphic3d_TextureMap.CreateDowncasted(__item);
	}


	public unsafe Graphic3d_TextureSet(global::Graphic3d_TextureSet* nativeInstance)
		: base((global::Standard_Transient*)nativeInstance)
	{
	}


	
	public new unsafe global::Graphic3d_TextureSet* NativeInstance
	{
		get
		{
			return (global::Graphic3d_TextureSet*)_NativeInstance;
		}
	}
	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe bool IsEmpty()
	{
		var __ret = ((global::Graphic3d_TextureSet*)_NativeInstance)->myDefTextures.myLength == 0;
		GC.KeepAlive(this);
		return __ret;
	}

	public unsafe int Size()
	{
		var __ret = ((global::Graphic3d_TextureSet*)_NativeInstance)->myDefTextures.myLength;
		GC.KeepAlive(this);
		return __ret;
	}

	public unsafe int Lower()
	{
		var __ret = ((global::Graphic3d_TextureSet*)_NativeInstance)->myDefTextures.myFirstIndex;
		GC.KeepAlive(this);
		return __ret;
	}

	public unsafe int Upper()
	{
		global::TextureSetRange* __range = &((global::Graphic3d_TextureSet*)_NativeInstance)->myDefTextures;
		// The last index is the first index plus the length minus one: first 1 and length 3 give
		// 3, and an empty set gives an Upper one below Lower.
		var __ret = __range->myFirstIndex + __range->myLength - 1;
		GC.KeepAlive(this);
		return __ret;
	}


	public static unsafe Graphic3d_TextureSet CreateDowncasted(global::Graphic3d_TextureSet* instance)
	{
		return new Graphic3d_TextureSet(instance);
	}

	public IEnumerator<Graphic3d_TextureMap> GetEnumerator()
	{
		return new TextureMapEnumerator(this, Lower(), Upper());
	}

	/// <summary>
	/// The non-generic path, used by the explicit IEnumerable implementation, builds the same
	/// enumerator type from the same bounds.
	/// </summary>
	public IEnumerator GetEnumerator2()
	{
		return new TextureMapEnumerator(this, Lower(), Upper());
	}
	IEnumerator IEnumerable.GetEnumerator()
	{
		return this.GetEnumerator2();
	}
}

}
