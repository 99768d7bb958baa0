/*
 * Wraps a native point presentation. SetMarker and UnsetMarker go through Module1 calls, while
 * HasMarker reads the byte at offset 292 directly and treats any nonzero value as true. The class
 * is not sealed, and its constructor and factory are internal.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
namespace TELVIBEX.Occt
{
	public unsafe partial class AIS_Point : AIS_InteractiveObject
	{
		/// <summary>
		/// Initializes a wrapper that owns the native instance
		/// </summary>
		internal unsafe AIS_Point(global::AIS_Point* nativeInstance) : base((global::AIS_InteractiveObject*)nativeInstance)
		{
		}

		internal new global::AIS_Point* NativeInstance
		{
			get
			{
				return (global::AIS_Point*)_NativeInstance;
			}
		}

		public void SetMarker(Aspect_TypeOfMarker aType)
		{
			Module1.ajqq((global::AIS_Point*)_NativeInstance, (global::Aspect_TypeOfMarker)aType);
			GC.KeepAlive(this);
		}

		public void UnsetMarker()
		{
			Module1.ajqp((global::AIS_Point*)_NativeInstance);
			GC.KeepAlive(this);
		}

		[return: MarshalAs(UnmanagedType.I1)]
		public bool HasMarker()
		{
			bool __ret = *((byte*)_NativeInstance + 292) != 0;
			GC.KeepAlive(this);
			return __ret;
		}

		internal static AIS_Point CreateDowncasted(global::AIS_Point* instance)
		{
			// Returns null for a null pointer instead of a wrapper around null, so callers must
			// check the result before using it.
			if (instance == null)
			{
				return null;
			}
			return new AIS_Point(instance);
		}
	}
}
