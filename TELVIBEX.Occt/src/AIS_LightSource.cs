/*
 * Exposes display settings of a native light-source presentation by reading and writing fields at
 * fixed byte offsets inside the native object; these offsets must match the native layout exactly.
 * Most setters first compare the stored value with the new one, and only when it differs do they
 * write it and call Module1.ode on the object with -1. Calling such a setter with the current
 * value therefore does nothing. SetDraggable, SetSwitchOnClick, SetMarkerType and the two
 * split-count setters write without that call.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
namespace TELVIBEX.Occt
{
	public sealed unsafe partial class AIS_LightSource : AIS_InteractiveObject
	{
		/// <summary>
		/// Initializes a wrapper that owns the native instance
		/// </summary>
		public unsafe AIS_LightSource(global::AIS_LightSource* nativeInstance) : base((global::AIS_InteractiveObject*)nativeInstance)
		{
		}

		public new global::AIS_LightSource* NativeInstance
		{
			get
			{
				return (global::AIS_LightSource*)_NativeInstance;
			}
		}

		[return: MarshalAs(UnmanagedType.I1)]
		public bool ToDisplayName()
		{
			bool __ret = *((byte*)_NativeInstance + 466) != 0;
			GC.KeepAlive(this);
			return __ret;
		}

		public void SetDisplayName([MarshalAs(UnmanagedType.I1)] bool theToDisplay)
		{
			var native = (global::AIS_LightSource*)_NativeInstance;
			// The stored byte is compared to exactly 1 or 0. If it holds some other nonzero value,
			// SetDisplayName(true) still counts as a change, rewrites the byte and makes the call.
			if (*((byte*)native + 466) != (theToDisplay ? 1 : 0))
			{
				*(bool*)((byte*)native + 466) = theToDisplay;
				Module1.ode((global::PrsMgr_PresentableObject*)native, -1);
			}
			GC.KeepAlive(this);
		}

		[return: MarshalAs(UnmanagedType.I1)]
		public bool ToDisplayRange()
		{
			bool __ret = *((byte*)_NativeInstance + 467) != 0;
			GC.KeepAlive(this);
			return __ret;
		}

		public void SetDisplayRange([MarshalAs(UnmanagedType.I1)] bool theToDisplay)
		{
			var native = (global::AIS_LightSource*)_NativeInstance;
			if (*((byte*)native + 467) != (theToDisplay ? 1 : 0))
			{
				*(bool*)((byte*)native + 467) = theToDisplay;
				Module1.ode((global::PrsMgr_PresentableObject*)native, -1);
			}
			GC.KeepAlive(this);
		}

		public double Size()
		{
			// Field map used by this class: a double at offset 440, ints at 448, 452, 456 and 460,
			// and flag bytes from 464 to 468.
			double __ret = *(double*)((byte*)_NativeInstance + 440);
			GC.KeepAlive(this);
			return __ret;
		}

		public void SetSize(double theSize)
		{
			var native = (global::AIS_LightSource*)_NativeInstance;
			// Uses exact double comparison. A NaN, whether stored or passed, never compares equal,
			// so setting NaN writes the value and makes the call every time.
			if (*(double*)((byte*)native + 440) != theSize)
			{
				*(double*)((byte*)native + 440) = theSize;
				Module1.ode((global::PrsMgr_PresentableObject*)native, -1);
			}
			GC.KeepAlive(this);
		}

		public int ArcSize()
		{
			int __ret = *(int*)((byte*)_NativeInstance + 460);
			GC.KeepAlive(this);
			return __ret;
		}

		public void SetArcSize(int theSize)
		{
			var native = (global::AIS_LightSource*)_NativeInstance;
			if (*(int*)((byte*)native + 460) != theSize)
			{
				*(int*)((byte*)native + 460) = theSize;
				Module1.ode((global::PrsMgr_PresentableObject*)native, -1);
			}
			GC.KeepAlive(this);
		}

		[return: MarshalAs(UnmanagedType.I1)]
		public bool IsZoomable()
		{
			bool __ret = *((byte*)_NativeInstance + 464) != 0;
			GC.KeepAlive(this);
			return __ret;
		}

		public void SetZoomable([MarshalAs(UnmanagedType.I1)] bool theIsZoomable)
		{
			var native = (global::AIS_LightSource*)_NativeInstance;
			if (*((byte*)native + 464) != (theIsZoomable ? 1 : 0))
			{
				*(bool*)((byte*)native + 464) = theIsZoomable;
				Module1.ode((global::PrsMgr_PresentableObject*)native, -1);
			}
			GC.KeepAlive(this);
		}

		public void SetDraggable([MarshalAs(UnmanagedType.I1)] bool theIsDraggable)
		{
			var native = (global::AIS_LightSource*)_NativeInstance;
			// Only the redundant write is skipped here; unlike the other flag setters, no native
			// call follows a change.
			if (*((byte*)native + 465) != (theIsDraggable ? 1 : 0))
			{
				*(bool*)((byte*)native + 465) = theIsDraggable;
			}
			GC.KeepAlive(this);
		}

		[return: MarshalAs(UnmanagedType.I1)]
		public bool ToSwitchOnClick()
		{
			bool __ret = *((byte*)_NativeInstance + 468) != 0;
			GC.KeepAlive(this);
			return __ret;
		}

		public void SetSwitchOnClick([MarshalAs(UnmanagedType.I1)] bool theToHandle)
		{
			*(bool*)((byte*)_NativeInstance + 468) = theToHandle;
			GC.KeepAlive(this);
		}

		public int NbArrows()
		{
			int __ret = *(int*)((byte*)_NativeInstance + 448);
			GC.KeepAlive(this);
			return __ret;
		}

		public void SetNbArrows(int theNbArrows)
		{
			var native = (global::AIS_LightSource*)_NativeInstance;
			if (*(int*)((byte*)native + 448) != theNbArrows)
			{
				*(int*)((byte*)native + 448) = theNbArrows;
				Module1.ode((global::PrsMgr_PresentableObject*)native, -1);
			}
			GC.KeepAlive(this);
		}

		public Aspect_TypeOfMarker MarkerType([MarshalAs(UnmanagedType.I1)] bool theIsEnabled)
		{
			var native = (global::AIS_LightSource*)_NativeInstance;
			// Two ints start at offset 312, and theIsEnabled selects between them.
			// MarkerType(true) reads index 1, the int at offset 316; MarkerType(false) reads the
			// int at offset 312.
			Aspect_TypeOfMarker __ret = (Aspect_TypeOfMarker)((int*)((byte*)native + 312))[theIsEnabled ? 1 : 0];
			GC.KeepAlive(this);
			return __ret;
		}

		public void SetMarkerType(Aspect_TypeOfMarker theType, [MarshalAs(UnmanagedType.I1)] bool theIsEnabled)
		{
			var native = (global::AIS_LightSource*)_NativeInstance;
			((int*)((byte*)native + 312))[theIsEnabled ? 1 : 0] = (int)theType;
			GC.KeepAlive(this);
		}

		public int NbSplitsQuadric()
		{
			int __ret = *(int*)((byte*)_NativeInstance + 452);
			GC.KeepAlive(this);
			return __ret;
		}

		public void SetNbSplitsQuadric(int theNbSplits)
		{
			*(int*)((byte*)_NativeInstance + 452) = theNbSplits;
			GC.KeepAlive(this);
		}

		public int NbSplitsArrow()
		{
			int __ret = *(int*)((byte*)_NativeInstance + 456);
			GC.KeepAlive(this);
			return __ret;
		}

		public void SetNbSplitsArrow(int theNbSplits)
		{
			*(int*)((byte*)_NativeInstance + 456) = theNbSplits;
			GC.KeepAlive(this);
		}

		public static AIS_LightSource CreateDowncasted(global::AIS_LightSource* instance)
		{
			return new AIS_LightSource(instance);
		}
	}
}
