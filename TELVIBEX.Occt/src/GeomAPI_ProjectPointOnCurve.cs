/*
 * Reads results out of a native GeomAPI_ProjectPointOnCurve. NbPoints gives a count, Parameter and
 * Distance read one entry by index, and LowerDistance and LowerDistanceParameter read single
 * values. Each call forwards to a Module1 function and keeps the wrapper alive until it returns.
 * The constructors are internal, and ProjectPointOnCurveBase owns release.
 */
using System;

namespace TELVIBEX.Occt;

public sealed partial class GeomAPI_ProjectPointOnCurve : ProjectPointOnCurveBase
{
	/// <summary>
	/// Borrowing form: the wrapper does not free the native object on dispose.
	/// </summary>
	internal unsafe GeomAPI_ProjectPointOnCurve(global::GeomAPI_ProjectPointOnCurve* nativeInstance)
		: base(nativeInstance, deleteOnFinalize: false)
	{
	}

	internal unsafe GeomAPI_ProjectPointOnCurve(global::GeomAPI_ProjectPointOnCurve* nativeInstance, bool deleteOnFinalize)
		: base(nativeInstance, deleteOnFinalize)
	{
	}

	internal unsafe global::GeomAPI_ProjectPointOnCurve* NativeInstance
	{
		get
		{
			return _NativeInstance;
		}
	}

	public unsafe int NbPoints()
	{
		// Calling this after Dispose passes a null pointer, because the property returns whatever
		// the base currently holds.
		int result = Module1.anvz(NativeInstance);
		GC.KeepAlive(this);
		return result;
	}

	public unsafe double Parameter(int Index)
	{
		// Index reaches native code with no range check on this side; keep it within the count
		// from NbPoints.
		double result = Module1.anvx(NativeInstance, Index);
		GC.KeepAlive(this);
		return result;
	}

	public unsafe double Distance(int Index)
	{
		double result = Module1.anvw(NativeInstance, Index);
		GC.KeepAlive(this);
		return result;
	}

	public unsafe double LowerDistanceParameter()
	{
		double result = Module1.anvu(NativeInstance);
		GC.KeepAlive(this);
		return result;
	}

	public unsafe double LowerDistance()
	{
		double result = Module1.anvt(NativeInstance);
		GC.KeepAlive(this);
		return result;
	}
}
