/*
 * Wraps a native media-player object. OpenInput, PresentFrame and PlayPause forward the native
 * pointer to Module1 entry points, and GC.KeepAlive after each call keeps the wrapper alive until
 * that call returns. SetClosePlayer writes into the native object by fixed offset before its
 * native call.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
namespace TELVIBEX.Occt
{
	public sealed unsafe partial class AIS_MediaPlayer : AIS_InteractiveObject
	{
		/// <summary>
		/// Initializes a wrapper that owns the native instance
		/// </summary>
		public unsafe AIS_MediaPlayer(global::AIS_MediaPlayer* nativeInstance) : base((global::AIS_InteractiveObject*)nativeInstance)
		{
		}

		public new global::AIS_MediaPlayer* NativeInstance
		{
			get
			{
				return (global::AIS_MediaPlayer*)_NativeInstance;
			}
		}

		public void OpenInput(TCollection_AsciiString thePath, [MarshalAs(UnmanagedType.I1)] bool theToWait)
		{
			// thePath must not be null, because its native pointer is read before the call.
			Module1.ajrn((global::AIS_MediaPlayer*)_NativeInstance, thePath.NativeInstance, theToWait);
			GC.KeepAlive(this);
		}

		[return: MarshalAs(UnmanagedType.I1)]
		public bool PresentFrame(Graphic3d_Vec2i theLeftCorner, Graphic3d_Vec2i theMaxSize)
		{
			// theLeftCorner and theMaxSize must not be null, because the native pointer of each is
			// read before the call.
			bool __ret = Module1.ajrm((global::AIS_MediaPlayer*)_NativeInstance, theLeftCorner.NativeInstance, theMaxSize.NativeInstance);
			GC.KeepAlive(this);
			return __ret;
		}

		public void PlayPause()
		{
			Module1.ajrl((global::AIS_MediaPlayer*)_NativeInstance);
			GC.KeepAlive(this);
		}

		public void SetClosePlayer()
		{
			// Sets the byte at offset 312 to 1 first, and then passes the int read at offset 288
			// to Module1.ajrk. Both offsets hold only while the native layout matches.
			var native = (global::AIS_MediaPlayer*)_NativeInstance;
			*(sbyte*)((byte*)native + 312) = 1;
			Module1.ajrk(*(int*)((byte*)native + 288));
			GC.KeepAlive(this);
		}

		public static AIS_MediaPlayer CreateDowncasted(global::AIS_MediaPlayer* instance)
		{
			// Wraps the pointer as given, with no null check.
			return new AIS_MediaPlayer(instance);
		}
	}
}
