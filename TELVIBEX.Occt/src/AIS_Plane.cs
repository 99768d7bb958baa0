/*
 * Wraps a native plane presentation. Changes to size and minimum size go through Module1 calls.
 * HasOwnSize, TypeOfPlane, IsXYZPlane and the current-mode flag are read or written directly at
 * offsets 377, 372, 376 and 368 of the native object. HasMinimumSize asks native code, while
 * HasOwnSize reads a byte, so these two report their state by different paths.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
namespace TELVIBEX.Occt
{
	public sealed unsafe partial class AIS_Plane : AIS_InteractiveObject
	{
		/// <summary>
		/// Initializes a wrapper that owns the native instance
		/// </summary>
		public unsafe AIS_Plane(global::AIS_Plane* nativeInstance) : base((global::AIS_InteractiveObject*)nativeInstance)
		{
		}

		public new global::AIS_Plane* NativeInstance
		{
			get
			{
				return (global::AIS_Plane*)_NativeInstance;
			}
		}

		public void SetSize(double Xval, double YVal)
		{
			// Both SetSize overloads call the same native entry, Module1.ajre, one with two values
			// and one with a single value.
			Module1.ajre((global::AIS_Plane*)_NativeInstance, Xval, YVal);
			GC.KeepAlive(this);
		}

		public void SetSize(double aValue)
		{
			Module1.ajre((global::AIS_Plane*)_NativeInstance, aValue);
			GC.KeepAlive(this);
		}

		public void UnsetSize()
		{
			Module1.ajrd((global::AIS_Plane*)_NativeInstance);
			GC.KeepAlive(this);
		}

		[return: MarshalAs(UnmanagedType.I1)]
		public bool HasOwnSize()
		{
			bool __ret = *((byte*)_NativeInstance + 377) != 0;
			GC.KeepAlive(this);
			return __ret;
		}

		public void SetMinimumSize(double theValue)
		{
			Module1.ajrb((global::AIS_Plane*)_NativeInstance, theValue);
			GC.KeepAlive(this);
		}

		public void UnsetMinimumSize()
		{
			Module1.ajra((global::AIS_Plane*)_NativeInstance);
			GC.KeepAlive(this);
		}

		[return: MarshalAs(UnmanagedType.I1)]
		public bool HasMinimumSize()
		{
			bool __ret = Module1.ajqz((global::AIS_Plane*)_NativeInstance);
			GC.KeepAlive(this);
			return __ret;
		}

		public AIS_TypeOfPlane TypeOfPlane()
		{
			// Casts the raw int at offset 372 to the enum with no range check, so an unknown value
			// passes through unchanged.
			AIS_TypeOfPlane __ret = (AIS_TypeOfPlane)(*(int*)((byte*)_NativeInstance + 372));
			GC.KeepAlive(this);
			return __ret;
		}

		[return: MarshalAs(UnmanagedType.I1)]
		public bool IsXYZPlane()
		{
			bool __ret = *((byte*)_NativeInstance + 376) != 0;
			GC.KeepAlive(this);
			return __ret;
		}

		[return: MarshalAs(UnmanagedType.I1)]
		public bool CurrentMode()
		{
			bool __ret = *((byte*)_NativeInstance + 368) != 0;
			GC.KeepAlive(this);
			return __ret;
		}

		public void SetCurrentMode([MarshalAs(UnmanagedType.I1)] bool theCurrentMode)
		{
			*(bool*)((byte*)_NativeInstance + 368) = theCurrentMode;
			GC.KeepAlive(this);
		}

		public static AIS_Plane CreateDowncasted(global::AIS_Plane* instance)
		{
			return new AIS_Plane(instance);
		}
	}
}
