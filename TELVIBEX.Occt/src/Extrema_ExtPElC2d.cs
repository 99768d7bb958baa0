/*
 * Planar version of the Extrema_ExtPElC wrapper with the same four queries. Each one passes
 * _NativeInstance to a Module1 function and keeps the wrapper alive with GC.KeepAlive(this) until
 * the call returns.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System;
namespace TELVIBEX.Occt;
public sealed class Extrema_ExtPElC2d : ExtPElC2dBase
{
	/// <summary>
	/// Borrowing constructor: the wrapper never releases the referenced struct, which must stay in
	/// place because Unsafe.AsPointer does not pin.
	/// </summary>
	public unsafe Extrema_ExtPElC2d(ref global::Extrema_ExtPElC2d nativeInstance)
		: base((global::Extrema_ExtPElC2d*)Unsafe.AsPointer(ref nativeInstance), false)
	{
	}

	public unsafe Extrema_ExtPElC2d(global::Extrema_ExtPElC2d* nativeInstance)
		: base(nativeInstance, true)
	{
	}

	public unsafe global::Extrema_ExtPElC2d* NativeInstance
	{
		get
		{
			return _NativeInstance;
		}
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe bool IsDone()
	{
		bool result = Module1.ampa(_NativeInstance);
		GC.KeepAlive(this);
		return result;
	}

	public unsafe int NbExt()
	{
		int result = Module1.amoz(_NativeInstance);
		GC.KeepAlive(this);
		return result;
	}

	public unsafe double SquareDistance(int N)
	{
		double result = Module1.amoy(_NativeInstance, N);
		GC.KeepAlive(this);
		return result;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe bool IsMin(int N)
	{
		bool result = Module1.amox(_NativeInstance, N);
		GC.KeepAlive(this);
		return result;
	}
}
