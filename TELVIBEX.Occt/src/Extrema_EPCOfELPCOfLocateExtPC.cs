/*
 * Wraps a native Extrema_EPCOfELPCOfLocateExtPC, whose base-class DeleteInstance passes an inner
 * address 40 bytes into the object to Module1.qyk. All four Initialize overloads go to
 * Module1.amps, each with a different set of arguments, from the curve alone to a sample count,
 * range and tolerances. The rest of the methods query IsDone, NbExt, SquareDistance and IsMin.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System;
namespace TELVIBEX.Occt;
public sealed class Extrema_EPCOfELPCOfLocateExtPC : EpcElpcBase
{
	public unsafe Extrema_EPCOfELPCOfLocateExtPC(ref global::Extrema_EPCOfELPCOfLocateExtPC nativeInstance)
		: base((global::Extrema_EPCOfELPCOfLocateExtPC*)Unsafe.AsPointer(ref nativeInstance), false)
	{
	}

	public unsafe Extrema_EPCOfELPCOfLocateExtPC(global::Extrema_EPCOfELPCOfLocateExtPC* nativeInstance)
		: base(nativeInstance, true)
	{
	}

	public unsafe global::Extrema_EPCOfELPCOfLocateExtPC* NativeInstance
	{
		get
		{
			return _NativeInstance;
		}
	}

	/// <summary>
	/// Sends the sample count, bounds and tolerances without a curve.
	/// </summary>
	public unsafe void Initialize(int NbU, double Umin, double Usup, double TolU, double TolF)
	{
		Module1.amps(_NativeInstance, NbU, Umin, Usup, TolU, TolF);
		GC.KeepAlive(this);
	}

	/// <summary>
	/// Sends only the curve, leaving the count, bounds and tolerances out of this call.
	/// </summary>
	public unsafe void Initialize(Adaptor3d_Curve C)
	{
		Module1.amps(_NativeInstance, C.NativeInstance);
		GC.KeepAlive(this);
	}

	public unsafe void Initialize(Adaptor3d_Curve C, int NbU, double Umin, double Usup, double TolU, double TolF)
	{
		Module1.amps(_NativeInstance, C.NativeInstance, NbU, Umin, Usup, TolU, TolF);
		GC.KeepAlive(this);
	}

	/// <summary>
	/// Like the six-argument form, but without Umin and Usup.
	/// </summary>
	public unsafe void Initialize(Adaptor3d_Curve C, int NbU, double TolU, double TolF)
	{
		Module1.amps(_NativeInstance, C.NativeInstance, NbU, TolU, TolF);
		GC.KeepAlive(this);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe bool IsDone()
	{
		bool result = Module1.ampq(_NativeInstance);
		GC.KeepAlive(this);
		return result;
	}

	public unsafe int NbExt()
	{
		int result = Module1.ampp(_NativeInstance);
		GC.KeepAlive(this);
		return result;
	}

	public unsafe double SquareDistance(int N)
	{
		double result = Module1.ampo(_NativeInstance, N);
		GC.KeepAlive(this);
		return result;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe bool IsMin(int N)
	{
		bool result = Module1.ampn(_NativeInstance, N);
		GC.KeepAlive(this);
		return result;
	}
}
