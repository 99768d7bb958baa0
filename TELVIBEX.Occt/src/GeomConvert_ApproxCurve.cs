/*
 * Exposes three read-only queries on a native GeomConvert_ApproxCurve. Each forwards to a Module1
 * call and keeps the wrapper alive until that call returns. ApproxCurveBase decides whether
 * disposal frees the native object.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public sealed class GeomConvert_ApproxCurve : ApproxCurveBase
{
	/// <summary>
	/// Borrowing constructor: disposal only forgets the pointer.
	/// </summary>
	public unsafe GeomConvert_ApproxCurve(global::GeomConvert_ApproxCurve* nativeInstance)
		: base(nativeInstance, deleteOnFinalize: false)
	{
	}

	public unsafe GeomConvert_ApproxCurve(global::GeomConvert_ApproxCurve* nativeInstance, bool deleteOnFinalize)
		: base(nativeInstance, deleteOnFinalize)
	{
	}

	public unsafe global::GeomConvert_ApproxCurve* NativeInstance
	{
		get
		{
			return _NativeInstance;
		}
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe bool IsDone()
	{
		bool result = Module1.aoai(NativeInstance);
		GC.KeepAlive(this);
		return result;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe bool HasResult()
	{
		// HasResult is read separately from IsDone; the wrapper does not combine or order the two
		// queries.
		bool result = Module1.aoah(NativeInstance);
		GC.KeepAlive(this);
		return result;
	}

	public unsafe double MaxError()
	{
		// MaxError is returned as is, with no check of HasResult first.
		double result = Module1.aoag(NativeInstance);
		GC.KeepAlive(this);
		return result;
	}
}
