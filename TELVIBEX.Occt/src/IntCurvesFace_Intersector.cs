/*
 * Wraps a native IntCurvesFace_Intersector, stored as its Standard_Transient base. Perform,
 * SurfaceType and the bound-tolerance setter and getter go through Module1. Results are read
 * straight from the native object's memory: a done flag byte at +80, the point count at +84, a
 * point sequence at +24, an integer sequence at +52 and a parallel flag byte at +109.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;
public sealed partial class IntCurvesFace_Intersector : Standard_Transient
{
    internal unsafe IntCurvesFace_Intersector(global::IntCurvesFace_Intersector* nativeInstance) : base((global::Standard_Transient*)nativeInstance)
    {
    }
	/// <summary>
	/// Borrows the address of a native object held by reference, through Unsafe.AsPointer; that
	/// object must stay at this address for as long as the wrapper is used.
	/// </summary>
	internal unsafe IntCurvesFace_Intersector(ref global::IntCurvesFace_Intersector nativeInstance) : base((global::Standard_Transient*)Unsafe.AsPointer(ref nativeInstance))
    {
    }

    internal unsafe global::IntCurvesFace_Intersector* NativeInstance
	{
		get
		{
			return (global::IntCurvesFace_Intersector*)_NativeInstance;
		}
	}

	public unsafe void Perform(gp_Lin L, double PInf, double PSup)
	{
		Module1.apbz((global::IntCurvesFace_Intersector*)_NativeInstance, L.NativeInstance, PInf, PSup);
		GC.KeepAlive(this);
	}

	public unsafe GeomAbs_SurfaceType SurfaceType()
	{
		GeomAbs_SurfaceType result = (GeomAbs_SurfaceType)Module1.apby((global::IntCurvesFace_Intersector*)_NativeInstance);
		GC.KeepAlive(this);
		return result;
	}

	public unsafe bool IsDone()
	{
		bool result = *(sbyte*)((nint)_NativeInstance + 80) != 0;
		GC.KeepAlive(this);
		return result;
	}

	public unsafe int NbPnt()
	{
		int result = *(int*)((nint)_NativeInstance + 84);
		GC.KeepAlive(this);
		return result;
	}

	public unsafe double UParameter(int I)
	{
		// Module1.apbx returns the I-th entry of the point sequence at +24; U, V and W are the
		// doubles at +24, +32 and +40 of that entry.
		double result = *(double*)((nint)Module1.apbx((NativeIntersectionPoints*)((nint)_NativeInstance + 24), I) + 24);
		GC.KeepAlive(this);
		return result;
	}

	public unsafe double VParameter(int I)
	{
		double result = *(double*)((nint)Module1.apbx((NativeIntersectionPoints*)((nint)_NativeInstance + 24), I) + 32);
		GC.KeepAlive(this);
		return result;
	}

	public unsafe double WParameter(int I)
	{
		double result = *(double*)((nint)Module1.apbx((NativeIntersectionPoints*)((nint)_NativeInstance + 24), I) + 40);
		GC.KeepAlive(this);
		return result;
	}

	public unsafe TopAbs_State State(int I)
	{
		TopAbs_State result;
		// Only two states come out: a nonzero I-th value in the integer sequence at +52 gives ON,
		// and zero gives INSIDE.
		if (*Module1.apbw((IntegerSequenceNative*)((nint)_NativeInstance + 52), I) != 0)
		{
			result = TopAbs_State.ON;
		}
		else
		{
			result = TopAbs_State.INSIDE;
		}
		GC.KeepAlive(this);
		return result;
	}

	public unsafe bool IsParallel()
	{
		bool result = *(sbyte*)((nint)_NativeInstance + 109) != 0;
		GC.KeepAlive(this);
		return result;
	}

	public unsafe void SetUseBoundToler([MarshalAs(UnmanagedType.U1)] bool UseBToler)
	{
		Module1.apbt((global::IntCurvesFace_Intersector*)_NativeInstance, UseBToler);
		GC.KeepAlive(this);
	}

	public unsafe bool GetUseBoundToler()
	{
		bool result = Module1.apbs((global::IntCurvesFace_Intersector*)_NativeInstance);
		GC.KeepAlive(this);
		return result;
	}

	internal static unsafe IntCurvesFace_Intersector CreateDowncasted(global::IntCurvesFace_Intersector* instance)
	{
		return new IntCurvesFace_Intersector(instance);
	}
}
