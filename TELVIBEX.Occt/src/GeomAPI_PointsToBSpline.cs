/*
 * Drives a native GeomAPI_PointsToBSpline through three families of Init overloads, all forwarding
 * to Module1.anwk: weighted points, points with a parameter array, and points alone. Each shorter
 * overload fills the trailing arguments with fixed values: minimum degree 3, maximum degree 8, C2
 * continuity and tolerance 0.001. Callers therefore pass only what differs. After an Init call,
 * IsDone reads the native status. PointsToBSplineHandleBase holds the pointer and decides whether
 * disposal frees it.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public sealed class GeomAPI_PointsToBSpline : PointsToBSplineHandleBase
{
	/// <summary>
	/// Borrowing constructor: this wrapper never frees the pointer it is given.
	/// </summary>
	public unsafe GeomAPI_PointsToBSpline(global::GeomAPI_PointsToBSpline* nativeInstance)
		: base(nativeInstance, deleteOnFinalize: false)
	{
	}

	/// <summary>
	/// Passing true hands ownership to the wrapper, so Dispose or the finalizer frees the native
	/// object.
	/// </summary>
	public unsafe GeomAPI_PointsToBSpline(global::GeomAPI_PointsToBSpline* nativeInstance, bool deleteOnFinalize)
		: base(nativeInstance, deleteOnFinalize)
	{
	}

	public unsafe global::GeomAPI_PointsToBSpline* NativeInstance
	{
		get
		{
			return _NativeInstance;
		}
	}

	/// <summary>
	/// The weighted family takes no minimum degree; the three weights pass through unchanged and
	/// DegMax defaults to 8. A null Points throws NullReferenceException at Points.NativeInstance
	/// before anything reaches native code.
	/// </summary>
	public unsafe void Init(TColgp_Array1OfPnt Points, double Weight1, double Weight2, double Weight3)
	{
		Module1.anwk(NativeInstance, Points.NativeInstance, Weight1, Weight2, Weight3, 8, global::GeomAbs_Shape.GeomAbs_C2, 0.001);
		// Keeps the wrapper reachable until the native call returns, so the finalizer cannot
		// release the instance in the middle of it.
		GC.KeepAlive(this);
	}

	public unsafe void Init(TColgp_Array1OfPnt Points, double Weight1, double Weight2, double Weight3, int DegMax)
	{
		Module1.anwk(NativeInstance, Points.NativeInstance, Weight1, Weight2, Weight3, DegMax, global::GeomAbs_Shape.GeomAbs_C2, 0.001);
		GC.KeepAlive(this);
	}

	public unsafe void Init(TColgp_Array1OfPnt Points, double Weight1, double Weight2, double Weight3, int DegMax, GeomAbs_Shape Continuity)
	{
		// The managed GeomAbs_Shape is cast straight to the native enum, so both must keep the
		// same numeric values.
		Module1.anwk(NativeInstance, Points.NativeInstance, Weight1, Weight2, Weight3, DegMax, (global::GeomAbs_Shape)Continuity, 0.001);
		GC.KeepAlive(this);
	}

	public unsafe void Init(TColgp_Array1OfPnt Points, double Weight1, double Weight2, double Weight3, int DegMax, GeomAbs_Shape Continuity, double Tol3D)
	{
		Module1.anwk(NativeInstance, Points.NativeInstance, Weight1, Weight2, Weight3, DegMax, (global::GeomAbs_Shape)Continuity, Tol3D);
		GC.KeepAlive(this);
	}

	/// <summary>
	/// The parameter array is forwarded alongside the points. With every default applied, this is
	/// Init(Points, Parameters, 3, 8, GeomAbs_Shape.GeomAbs_C2, 0.001).
	/// </summary>
	public unsafe void Init(TColgp_Array1OfPnt Points, TColStd_Array1OfReal Parameters)
	{
		Module1.anwk(NativeInstance, Points.NativeInstance, Parameters.NativeInstance, 3, 8, global::GeomAbs_Shape.GeomAbs_C2, 0.001);
		GC.KeepAlive(this);
	}

	public unsafe void Init(TColgp_Array1OfPnt Points, TColStd_Array1OfReal Parameters, int DegMin)
	{
		Module1.anwk(NativeInstance, Points.NativeInstance, Parameters.NativeInstance, DegMin, 8, global::GeomAbs_Shape.GeomAbs_C2, 0.001);
		GC.KeepAlive(this);
	}

	public unsafe void Init(TColgp_Array1OfPnt Points, TColStd_Array1OfReal Parameters, int DegMin, int DegMax)
	{
		Module1.anwk(NativeInstance, Points.NativeInstance, Parameters.NativeInstance, DegMin, DegMax, global::GeomAbs_Shape.GeomAbs_C2, 0.001);
		GC.KeepAlive(this);
	}

	public unsafe void Init(TColgp_Array1OfPnt Points, TColStd_Array1OfReal Parameters, int DegMin, int DegMax, GeomAbs_Shape Continuity)
	{
		Module1.anwk(NativeInstance, Points.NativeInstance, Parameters.NativeInstance, DegMin, DegMax, (global::GeomAbs_Shape)Continuity, 0.001);
		GC.KeepAlive(this);
	}

	/// <summary>
	/// Fullest parameter form: nothing is defaulted, and every argument reaches Module1.anwk
	/// unchanged and unchecked.
	/// </summary>
	public unsafe void Init(TColgp_Array1OfPnt Points, TColStd_Array1OfReal Parameters, int DegMin, int DegMax, GeomAbs_Shape Continuity, double Tol3D)
	{
		Module1.anwk(NativeInstance, Points.NativeInstance, Parameters.NativeInstance, DegMin, DegMax, (global::GeomAbs_Shape)Continuity, Tol3D);
		GC.KeepAlive(this);
	}

	public unsafe void Init(TColgp_Array1OfPnt Points)
	{
		// Init(Points) behaves the same as Init(Points, 3, 8, GeomAbs_Shape.GeomAbs_C2, 0.001).
		Module1.anwk(NativeInstance, Points.NativeInstance, 3, 8, global::GeomAbs_Shape.GeomAbs_C2, 0.001);
		GC.KeepAlive(this);
	}

	public unsafe void Init(TColgp_Array1OfPnt Points, int DegMin)
	{
		// Only DegMax, continuity and tolerance are defaulted here. DegMin is not compared with
		// the default DegMax of 8 on the managed side.
		Module1.anwk(NativeInstance, Points.NativeInstance, DegMin, 8, global::GeomAbs_Shape.GeomAbs_C2, 0.001);
		GC.KeepAlive(this);
	}

	public unsafe void Init(TColgp_Array1OfPnt Points, int DegMin, int DegMax)
	{
		Module1.anwk(NativeInstance, Points.NativeInstance, DegMin, DegMax, global::GeomAbs_Shape.GeomAbs_C2, 0.001);
		GC.KeepAlive(this);
	}

	public unsafe void Init(TColgp_Array1OfPnt Points, int DegMin, int DegMax, GeomAbs_Shape Continuity)
	{
		Module1.anwk(NativeInstance, Points.NativeInstance, DegMin, DegMax, (global::GeomAbs_Shape)Continuity, 0.001);
		GC.KeepAlive(this);
	}

	public unsafe void Init(TColgp_Array1OfPnt Points, int DegMin, int DegMax, GeomAbs_Shape Continuity, double Tol3D)
	{
		Module1.anwk(NativeInstance, Points.NativeInstance, DegMin, DegMax, (global::GeomAbs_Shape)Continuity, Tol3D);
		GC.KeepAlive(this);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe bool IsDone()
	{
		// Returns the native status as is; the wrapper neither caches it nor checks that any Init
		// ran first.
		bool result = Module1.anwi(NativeInstance);
		GC.KeepAlive(this);
		return result;
	}
}
