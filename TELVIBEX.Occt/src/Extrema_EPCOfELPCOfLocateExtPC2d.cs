/*
 * Planar counterpart of the Extrema_EPCOfELPCOfLocateExtPC wrapper, taking Adaptor2d_Curve2d
 * inputs. Every method forwards to a Module1 function and calls GC.KeepAlive(this) afterward. This
 * keeps the base finalizer, which may call DeleteInstance, from running during the native call.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System;
namespace TELVIBEX.Occt;
public sealed class Extrema_EPCOfELPCOfLocateExtPC2d : EpcElpc2dBase
{
	/// <summary>
	/// Borrowing constructor: deleteOnFinalize is false, so disposal leaves the native struct
	/// alone. Unsafe.AsPointer does not pin, so the struct must not move.
	/// </summary>
	public unsafe Extrema_EPCOfELPCOfLocateExtPC2d(ref global::Extrema_EPCOfELPCOfLocateExtPC2d nativeInstance)
		: base((global::Extrema_EPCOfELPCOfLocateExtPC2d*)Unsafe.AsPointer(ref nativeInstance), false)
	{
	}

	public unsafe Extrema_EPCOfELPCOfLocateExtPC2d(global::Extrema_EPCOfELPCOfLocateExtPC2d* nativeInstance)
		: base(nativeInstance, true)
	{
	}

	public unsafe global::Extrema_EPCOfELPCOfLocateExtPC2d* NativeInstance
	{
		get
		{
			return _NativeInstance;
		}
	}

	/// <summary>
	/// The only overload that passes no curve: just the count, bounds and tolerances.
	/// </summary>
	public unsafe void Initialize(int NbU, double Umin, double Usup, double TolU, double TolF)
	{
		Module1.amou(_NativeInstance, NbU, Umin, Usup, TolU, TolF);
		GC.KeepAlive(this);
	}

	public unsafe void Initialize(Adaptor2d_Curve2d C)
	{
		Module1.amou(_NativeInstance, C.NativeInstance);
		GC.KeepAlive(this);
	}

	public unsafe void Initialize(Adaptor2d_Curve2d C, int NbU, double Umin, double Usup, double TolU, double TolF)
	{
		Module1.amou(_NativeInstance, C.NativeInstance, NbU, Umin, Usup, TolU, TolF);
		GC.KeepAlive(this);
	}

	/// <summary>
	/// Omits Umin and Usup; otherwise it matches the six-argument overload.
	/// </summary>
	public unsafe void Initialize(Adaptor2d_Curve2d C, int NbU, double TolU, double TolF)
	{
		Module1.amou(_NativeInstance, C.NativeInstance, NbU, TolU, TolF);
		GC.KeepAlive(this);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe bool IsDone()
	{
		bool result = Module1.amos(_NativeInstance);
		GC.KeepAlive(this);
		return result;
	}

	public unsafe int NbExt()
	{
		int result = Module1.amor(_NativeInstance);
		GC.KeepAlive(this);
		return result;
	}

	public unsafe double SquareDistance(int N)
	{
		double result = Module1.amoq(_NativeInstance, N);
		GC.KeepAlive(this);
		return result;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe bool IsMin(int N)
	{
		bool result = Module1.amop(_NativeInstance, N);
		GC.KeepAlive(this);
		return result;
	}
}
