/*
 * Wraps a native Extrema_ELPCOfLocateExtPC that is owned or borrowed depending on the constructor
 * used. Initialize passes a 3D curve and a parameter range. The remaining methods read status,
 * extremum count, squared distances and minimum flags, and each is followed by GC.KeepAlive(this).
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System;
namespace TELVIBEX.Occt;
public sealed class Extrema_ELPCOfLocateExtPC : ElpcBase
{
	public unsafe Extrema_ELPCOfLocateExtPC(ref global::Extrema_ELPCOfLocateExtPC nativeInstance)
		: base((global::Extrema_ELPCOfLocateExtPC*)Unsafe.AsPointer(ref nativeInstance), false)
	{
	}

	/// <summary>
	/// The pointer overload passes true, so this wrapper calls DeleteInstance on release.
	/// </summary>
	public unsafe Extrema_ELPCOfLocateExtPC(global::Extrema_ELPCOfLocateExtPC* nativeInstance)
		: base(nativeInstance, true)
	{
	}

	public unsafe global::Extrema_ELPCOfLocateExtPC* NativeInstance
	{
		get
		{
			return _NativeInstance;
		}
	}

	public unsafe void Initialize(Adaptor3d_Curve C, double Uinf, double Usup)
	{
		// Supplies 1E-10 as TolF, so Initialize(C, Uinf, Usup) behaves like Initialize(C, Uinf,
		// Usup, 1E-10).
		Module1.ampk(_NativeInstance, C.NativeInstance, Uinf, Usup, 1E-10);
		GC.KeepAlive(this);
	}

	public unsafe void Initialize(Adaptor3d_Curve C, double Uinf, double Usup, double TolF)
	{
		Module1.ampk(_NativeInstance, C.NativeInstance, Uinf, Usup, TolF);
		GC.KeepAlive(this);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe bool IsDone()
	{
		bool result = Module1.ampi(_NativeInstance);
		GC.KeepAlive(this);
		return result;
	}

	public unsafe double SquareDistance(int N)
	{
		double result = Module1.amph(_NativeInstance, N);
		GC.KeepAlive(this);
		return result;
	}

	public unsafe int NbExt()
	{
		int result = Module1.ampg(_NativeInstance);
		GC.KeepAlive(this);
		return result;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe bool IsMin(int N)
	{
		bool result = Module1.ampf(_NativeInstance, N);
		GC.KeepAlive(this);
		return result;
	}
}
