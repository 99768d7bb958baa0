/*
 * Wraps a native IntCurvesFace_ShapeIntersector held directly by ShapeIntersectorBase. Load passes
 * a shape and a tolerance, and Perform and PerformNearest pass a line with a parameter range, each
 * through its own Module1 call. IsDone and NbPnt read native fields at +4 and +104, while
 * per-point values and SortResult go through Module1.
 */
using System;
using System.Runtime.CompilerServices;

namespace TELVIBEX.Occt;
public sealed partial class IntCurvesFace_ShapeIntersector : ShapeIntersectorBase
{
    /// <summary>
    /// The reference form borrows the native object and never deletes it; the pointer form owns it
    /// and deletes it on disposal.
    /// </summary>
    internal unsafe IntCurvesFace_ShapeIntersector(ref global::IntCurvesFace_ShapeIntersector nativeInstance) : base((global::IntCurvesFace_ShapeIntersector*)Unsafe.AsPointer(ref nativeInstance), false)
    {
    }
	internal unsafe IntCurvesFace_ShapeIntersector(global::IntCurvesFace_ShapeIntersector* nativeInstance) : base(nativeInstance, true)
    {
    }

    internal unsafe global::IntCurvesFace_ShapeIntersector* NativeInstance
	{
		get
		{
			return _NativeInstance;
		}
	}

	public unsafe void Load(TopoDS_Shape Sh, double Tol)
	{
		Module1.apbq(_NativeInstance, Sh.NativeInstance, Tol);
		GC.KeepAlive(this);
	}

    public unsafe void Perform(gp_Lin L, double PInf, double PSup)
    {
        Module1.apbo(_NativeInstance, L.NativeInstance, PInf, PSup);
        GC.KeepAlive(this);
    }

    public unsafe void PerformNearest(gp_Lin L, double PInf, double PSup)
    {
        Module1.apbp(_NativeInstance, L.NativeInstance, PInf, PSup);
        GC.KeepAlive(this);
    }

	public unsafe bool IsDone()
	{
		bool result = *(sbyte*)((nint)_NativeInstance + 4) != 0;
		GC.KeepAlive(this);
		return result;
	}

	public unsafe int NbPnt()
	{
		int result = *(int*)((nint)_NativeInstance + 104);
		GC.KeepAlive(this);
		return result;
	}

	public unsafe double UParameter(int I)
	{
		double result = Module1.yjv(_NativeInstance, I);
		GC.KeepAlive(this);
		return result;
	}

	public unsafe double VParameter(int I)
	{
		double result = Module1.yjm(_NativeInstance, I);
		GC.KeepAlive(this);
		return result;
	}

	public unsafe double WParameter(int I)
	{
		double result = Module1.yjl(_NativeInstance, I);
		GC.KeepAlive(this);
		return result;
	}

	public unsafe TopAbs_State State(int I)
	{
		// The native integer is cast straight to TopAbs_State, unlike
		// IntCurvesFace_Intersector.State, which maps only to ON or INSIDE.
		TopAbs_State result = (TopAbs_State)Module1.yjj(_NativeInstance, I);
		GC.KeepAlive(this);
		return result;
	}

	public unsafe void SortResult()
	{
		Module1.apbm(_NativeInstance);
		GC.KeepAlive(this);
	}
}
