/*
 * Drives a native GeomAPI_PointsToBSplineSurface that takes two-dimensional inputs. The Init
 * overloads forward to Module1.anwf and accept weighted point grids, real-valued grids with X0,
 * dX, Y0 and dY, or point grids alone. The Interpolate overloads forward to Module1.anwg. Shorter
 * Init overloads fill the missing trailing arguments with minimum degree 3, maximum degree 8, C2
 * continuity and tolerance 0.001. IsDone reads the native status afterwards. NativeHandleBase9
 * holds the pointer and decides whether disposal frees it.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public sealed class GeomAPI_PointsToBSplineSurface : NativeHandleBase9
{
	/// <summary>
	/// Borrowing constructor: the wrapper never frees this pointer.
	/// </summary>
	public unsafe GeomAPI_PointsToBSplineSurface(global::GeomAPI_PointsToBSplineSurface* nativeInstance)
		: base(nativeInstance, deleteOnFinalize: false)
	{
	}

	/// <summary>
	/// Passing true makes the wrapper the owner, so Dispose or the finalizer frees the native
	/// object.
	/// </summary>
	public unsafe GeomAPI_PointsToBSplineSurface(global::GeomAPI_PointsToBSplineSurface* nativeInstance, bool deleteOnFinalize)
		: base(nativeInstance, deleteOnFinalize)
	{
	}

	public unsafe global::GeomAPI_PointsToBSplineSurface* NativeInstance
	{
		get
		{
			return _NativeInstance;
		}
	}

	/// <summary>
	/// The weighted form has no minimum-degree argument; DegMax defaults to 8. A null Points throws
	/// NullReferenceException before the native call.
	/// </summary>
	public unsafe void Init(TColgp_Array2OfPnt Points, double Weight1, double Weight2, double Weight3)
	{
		Module1.anwf(NativeInstance, Points.NativeInstance, Weight1, Weight2, Weight3, 8, global::GeomAbs_Shape.GeomAbs_C2, 0.001);
		// Holds the wrapper alive across the native call so the finalizer cannot release the
		// instance during it.
		GC.KeepAlive(this);
	}

	public unsafe void Init(TColgp_Array2OfPnt Points, double Weight1, double Weight2, double Weight3, int DegMax)
	{
		Module1.anwf(NativeInstance, Points.NativeInstance, Weight1, Weight2, Weight3, DegMax, global::GeomAbs_Shape.GeomAbs_C2, 0.001);
		GC.KeepAlive(this);
	}

	public unsafe void Init(TColgp_Array2OfPnt Points, double Weight1, double Weight2, double Weight3, int DegMax, GeomAbs_Shape Continuity)
	{
		// The managed continuity enum is cast directly to the native one, so their numeric values
		// must match.
		Module1.anwf(NativeInstance, Points.NativeInstance, Weight1, Weight2, Weight3, DegMax, (global::GeomAbs_Shape)Continuity, 0.001);
		GC.KeepAlive(this);
	}

	public unsafe void Init(TColgp_Array2OfPnt Points, double Weight1, double Weight2, double Weight3, int DegMax, GeomAbs_Shape Continuity, double Tol3D)
	{
		Module1.anwf(NativeInstance, Points.NativeInstance, Weight1, Weight2, Weight3, DegMax, (global::GeomAbs_Shape)Continuity, Tol3D);
		GC.KeepAlive(this);
	}

	/// <summary>
	/// X0, dX, Y0 and dY are passed through unchanged, ahead of the degree, continuity and
	/// tolerance arguments; none of them is validated here.
	/// </summary>
	public unsafe void Init(TColStd_Array2OfReal ZPoints, double X0, double dX, double Y0, double dY)
	{
		// For example, Init(z, 0, 1, 0, 1) is the same call as Init(z, 0, 1, 0, 1, 3, 8,
		// GeomAbs_Shape.GeomAbs_C2, 0.001).
		Module1.anwf(NativeInstance, ZPoints.NativeInstance, X0, dX, Y0, dY, 3, 8, global::GeomAbs_Shape.GeomAbs_C2, 0.001);
		GC.KeepAlive(this);
	}

	public unsafe void Init(TColStd_Array2OfReal ZPoints, double X0, double dX, double Y0, double dY, int DegMin)
	{
		Module1.anwf(NativeInstance, ZPoints.NativeInstance, X0, dX, Y0, dY, DegMin, 8, global::GeomAbs_Shape.GeomAbs_C2, 0.001);
		GC.KeepAlive(this);
	}

	public unsafe void Init(TColStd_Array2OfReal ZPoints, double X0, double dX, double Y0, double dY, int DegMin, int DegMax)
	{
		Module1.anwf(NativeInstance, ZPoints.NativeInstance, X0, dX, Y0, dY, DegMin, DegMax, global::GeomAbs_Shape.GeomAbs_C2, 0.001);
		GC.KeepAlive(this);
	}

	public unsafe void Init(TColStd_Array2OfReal ZPoints, double X0, double dX, double Y0, double dY, int DegMin, int DegMax, GeomAbs_Shape Continuity)
	{
		Module1.anwf(NativeInstance, ZPoints.NativeInstance, X0, dX, Y0, dY, DegMin, DegMax, (global::GeomAbs_Shape)Continuity, 0.001);
		GC.KeepAlive(this);
	}

	public unsafe void Init(TColStd_Array2OfReal ZPoints, double X0, double dX, double Y0, double dY, int DegMin, int DegMax, GeomAbs_Shape Continuity, double Tol3D)
	{
		Module1.anwf(NativeInstance, ZPoints.NativeInstance, X0, dX, Y0, dY, DegMin, DegMax, (global::GeomAbs_Shape)Continuity, Tol3D);
		GC.KeepAlive(this);
	}

	public unsafe void Init(TColgp_Array2OfPnt Points)
	{
		// Points-only form: Init(Points) equals Init(Points, 3, 8, GeomAbs_Shape.GeomAbs_C2,
		// 0.001).
		Module1.anwf(NativeInstance, Points.NativeInstance, 3, 8, global::GeomAbs_Shape.GeomAbs_C2, 0.001);
		GC.KeepAlive(this);
	}

	public unsafe void Init(TColgp_Array2OfPnt Points, int DegMin)
	{
		Module1.anwf(NativeInstance, Points.NativeInstance, DegMin, 8, global::GeomAbs_Shape.GeomAbs_C2, 0.001);
		GC.KeepAlive(this);
	}

	public unsafe void Init(TColgp_Array2OfPnt Points, int DegMin, int DegMax)
	{
		Module1.anwf(NativeInstance, Points.NativeInstance, DegMin, DegMax, global::GeomAbs_Shape.GeomAbs_C2, 0.001);
		GC.KeepAlive(this);
	}

	public unsafe void Init(TColgp_Array2OfPnt Points, int DegMin, int DegMax, GeomAbs_Shape Continuity)
	{
		Module1.anwf(NativeInstance, Points.NativeInstance, DegMin, DegMax, (global::GeomAbs_Shape)Continuity, 0.001);
		GC.KeepAlive(this);
	}

	public unsafe void Init(TColgp_Array2OfPnt Points, int DegMin, int DegMax, GeomAbs_Shape Continuity, double Tol3D)
	{
		Module1.anwf(NativeInstance, Points.NativeInstance, DegMin, DegMax, (global::GeomAbs_Shape)Continuity, Tol3D);
		GC.KeepAlive(this);
	}

	/// <summary>
	/// Interpolate takes no degree, continuity or tolerance arguments; only the grid and its
	/// spacing are forwarded.
	/// </summary>
	public unsafe void Interpolate(TColStd_Array2OfReal ZPoints, double X0, double dX, double Y0, double dY)
	{
		Module1.anwg(NativeInstance, ZPoints.NativeInstance, X0, dX, Y0, dY);
		GC.KeepAlive(this);
	}

	public unsafe void Interpolate(TColgp_Array2OfPnt Points)
	{
		// Same as Interpolate(Points, false).
		Module1.anwg(NativeInstance, Points.NativeInstance, false);
		GC.KeepAlive(this);
	}

	public unsafe void Interpolate(TColgp_Array2OfPnt Points, [MarshalAs(UnmanagedType.U1)] bool thePeriodic)
	{
		Module1.anwg(NativeInstance, Points.NativeInstance, thePeriodic);
		GC.KeepAlive(this);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe bool IsDone()
	{
		// Returns the native status directly; nothing tracks which Init or Interpolate ran before
		// it.
		bool result = Module1.anwd(NativeInstance);
		GC.KeepAlive(this);
		return result;
	}
}
