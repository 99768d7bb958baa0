/*
 * Exposes a native Extrema_ECC through EccHandleBase. Each method forwards _NativeInstance to a
 * Module1 function and then calls GC.KeepAlive(this), so the wrapper stays reachable until the
 * native call returns. The calls cover setting two Adaptor3d_Curve inputs with their parameter
 * bounds, a tolerance and a single-solution flag, a Perform call, and queries for status,
 * parallelism, extremum count, squared distances and point pairs.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System;
namespace TELVIBEX.Occt;
public sealed class Extrema_ECC : EccHandleBase
{
	/// <summary>
	/// Unsafe.AsPointer does not pin, so the referenced struct must stay at a fixed address while
	/// this wrapper is in use; this overload passes false where the pointer overload passes true.
	/// </summary>
	public unsafe Extrema_ECC(ref global::Extrema_ECC nativeInstance)
		: base((global::Extrema_ECC*)Unsafe.AsPointer(ref nativeInstance), false)
	{
	}

	public unsafe Extrema_ECC(global::Extrema_ECC* nativeInstance)
		: base(nativeInstance, true)
	{
	}

	public unsafe global::Extrema_ECC* NativeInstance
	{
		get
		{
			return _NativeInstance;
		}
	}

	public unsafe void SetParams(Adaptor3d_Curve C1, Adaptor3d_Curve C2, double Uinf, double Usup, double Vinf, double Vsup)
	{
		Module1.amqv(_NativeInstance, C1.NativeInstance, C2.NativeInstance, Uinf, Usup, Vinf, Vsup);
		GC.KeepAlive(this);
	}

	public unsafe void SetTolerance(double Tol)
	{
		Module1.amqu(_NativeInstance, Tol);
		GC.KeepAlive(this);
	}

	public unsafe void SetSingleSolutionFlag([MarshalAs(UnmanagedType.U1)] bool theSingleSolutionFlag)
	{
		Module1.amqt(_NativeInstance, theSingleSolutionFlag);
		GC.KeepAlive(this);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe bool GetSingleSolutionFlag()
	{
		bool result = Module1.amqs(_NativeInstance);
		GC.KeepAlive(this);
		return result;
	}

	public unsafe void Perform()
	{
		Module1.amqr(_NativeInstance);
		GC.KeepAlive(this);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe bool IsDone()
	{
		bool result = Module1.amqq(_NativeInstance);
		GC.KeepAlive(this);
		return result;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe bool IsParallel()
	{
		bool result = Module1.amqp(_NativeInstance);
		GC.KeepAlive(this);
		return result;
	}

	public unsafe int NbExt()
	{
		int result = Module1.amqo(_NativeInstance);
		GC.KeepAlive(this);
		return result;
	}

	public unsafe double SquareDistance()
	{
		// Passes N = 1, so this gives the same result as SquareDistance(1).
		double result = Module1.amqn(_NativeInstance, 1);
		GC.KeepAlive(this);
		return result;
	}

	public unsafe double SquareDistance(int N)
	{
		double result = Module1.amqn(_NativeInstance, N);
		GC.KeepAlive(this);
		return result;
	}

	public unsafe void Points(int N, Extrema_POnCurv P1, Extrema_POnCurv P2)
	{
		Module1.amqm(_NativeInstance, N, P1.NativeInstance, P2.NativeInstance);
		GC.KeepAlive(this);
	}
}
