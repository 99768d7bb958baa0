/*
 * Wraps a native Extrema_ECC2d for planar curves, taking Adaptor2d_Curve2d inputs and
 * Extrema_POnCurv2d point arguments. Every method hands _NativeInstance and its arguments to one
 * Module1 function. It then calls GC.KeepAlive(this), so the base finalizer cannot run
 * DeleteInstance while the native call is still in progress.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System;
namespace TELVIBEX.Occt;
public sealed class Extrema_ECC2d : Ecc2dBase
{
	/// <summary>
	/// Borrows the referenced struct: the base receives deleteOnFinalize false, so a release never
	/// calls DeleteInstance. The struct must outlive the wrapper and must not move, since
	/// Unsafe.AsPointer does not pin.
	/// </summary>
	public unsafe Extrema_ECC2d(ref global::Extrema_ECC2d nativeInstance)
		: base((global::Extrema_ECC2d*)Unsafe.AsPointer(ref nativeInstance), false)
	{
	}

	/// <summary>
	/// Takes ownership: with true, Dispose or the finalizer calls DeleteInstance on this pointer.
	/// </summary>
	public unsafe Extrema_ECC2d(global::Extrema_ECC2d* nativeInstance)
		: base(nativeInstance, true)
	{
	}

	public unsafe global::Extrema_ECC2d* NativeInstance
	{
		get
		{
			return _NativeInstance;
		}
	}

	public unsafe void SetParams(Adaptor2d_Curve2d C1, Adaptor2d_Curve2d C2, double Uinf, double Usup, double Vinf, double Vsup)
	{
		Module1.amqk(_NativeInstance, C1.NativeInstance, C2.NativeInstance, Uinf, Usup, Vinf, Vsup);
		GC.KeepAlive(this);
	}

	public unsafe void SetTolerance(double Tol)
	{
		Module1.amqj(_NativeInstance, Tol);
		GC.KeepAlive(this);
	}

	public unsafe void SetSingleSolutionFlag([MarshalAs(UnmanagedType.U1)] bool theSingleSolutionFlag)
	{
		Module1.amqi(_NativeInstance, theSingleSolutionFlag);
		GC.KeepAlive(this);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe bool GetSingleSolutionFlag()
	{
		bool result = Module1.amqh(_NativeInstance);
		GC.KeepAlive(this);
		return result;
	}

	public unsafe void Perform()
	{
		Module1.amqg(_NativeInstance);
		GC.KeepAlive(this);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe bool IsDone()
	{
		bool result = Module1.amqf(_NativeInstance);
		GC.KeepAlive(this);
		return result;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe bool IsParallel()
	{
		bool result = Module1.amqe(_NativeInstance);
		GC.KeepAlive(this);
		return result;
	}

	public unsafe int NbExt()
	{
		int result = Module1.amqd(_NativeInstance);
		GC.KeepAlive(this);
		return result;
	}

	public unsafe double SquareDistance()
	{
		// Uses index 1, the same call that SquareDistance(1) makes.
		double result = Module1.amqc(_NativeInstance, 1);
		GC.KeepAlive(this);
		return result;
	}

	public unsafe double SquareDistance(int N)
	{
		double result = Module1.amqc(_NativeInstance, N);
		GC.KeepAlive(this);
		return result;
	}

	/// <summary>
	/// N, P1's native pointer and P2's native pointer go to Module1.amqb in a single call.
	/// </summary>
	public unsafe void Points(int N, Extrema_POnCurv2d P1, Extrema_POnCurv2d P2)
	{
		Module1.amqb(_NativeInstance, N, P1.NativeInstance, P2.NativeInstance);
		GC.KeepAlive(this);
	}
}
