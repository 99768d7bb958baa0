/*
 * Read-only view of a native Extrema_ExtPElC. No setup methods are exposed, only status, extremum
 * count, and the squared distance and minimum flag for index N. Each call is forwarded to Module1
 * and followed by GC.KeepAlive(this).
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System;
namespace TELVIBEX.Occt;
public sealed class Extrema_ExtPElC : ExtPElCBase
{
	public unsafe Extrema_ExtPElC(ref global::Extrema_ExtPElC nativeInstance)
		: base((global::Extrema_ExtPElC*)Unsafe.AsPointer(ref nativeInstance), false)
	{
	}

	/// <summary>
	/// Owning constructor; on release, DeleteInstance passes this pointer to Module1.aiop.
	/// </summary>
	public unsafe Extrema_ExtPElC(global::Extrema_ExtPElC* nativeInstance)
		: base(nativeInstance, true)
	{
	}

	public unsafe global::Extrema_ExtPElC* NativeInstance
	{
		get
		{
			return _NativeInstance;
		}
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe bool IsDone()
	{
		bool result = Module1.ampy(_NativeInstance);
		GC.KeepAlive(this);
		return result;
	}

	public unsafe int NbExt()
	{
		int result = Module1.ampx(_NativeInstance);
		GC.KeepAlive(this);
		return result;
	}

	public unsafe double SquareDistance(int N)
	{
		double result = Module1.ampw(_NativeInstance, N);
		GC.KeepAlive(this);
		return result;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe bool IsMin(int N)
	{
		bool result = Module1.ampv(_NativeInstance, N);
		GC.KeepAlive(this);
		return result;
	}
}
