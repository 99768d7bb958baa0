using global::System;
using global::System.Collections;
using global::System.Collections.Generic;
using global::System.ComponentModel;
using global::System.Runtime.InteropServices;


namespace TELVIBEX.Occt
{

/// <summary>
/// Static bounding helpers for 3D surfaces; every method extends B in place.
/// </summary>
public sealed unsafe class BndLib_AddSurface: SurfaceBase
{
	/// <summary>
	/// Borrowing constructor: the native surface helper is never deleted through this wrapper and
	/// must stay valid while it is used.
	/// </summary>
	public BndLib_AddSurface(ref global::BndLib_AddSurface nativeInstance): base((global::BndLib_AddSurface*)global::System.Runtime.CompilerServices.Unsafe.AsPointer(ref nativeInstance), false)
	{
	}
	
	/// <summary>
	/// Owning constructor: SurfaceBase deletes the pointer on Dispose or finalization.
	/// </summary>
	public BndLib_AddSurface(global::BndLib_AddSurface* nativeInstance): base(nativeInstance, true)
	{
	}
	
	public new global::BndLib_AddSurface* NativeInstance { get { return (global::BndLib_AddSurface*)_NativeInstance; } }

	/// <summary>
	/// Adds to <code>B</code> a bounding box so that the part of the surface <code>S</code> limited by U [UMin, UMax] and V [VMin, VMax] fits inside
	/// <code>tol</code> is used to enlarge the box.
	/// For each parameter on S we have the distance between S(param) and the box B less or equal than <code>tol</code>
	/// <code>tol</code> can be negative.
	/// Attention: The surface S must be of class C2, i.e. G2.
	/// </summary>
	public static void Add(Adaptor3d_Surface S, double UMin, double UMax, double VMin, double VMax, double Tol, Bnd_Box B)
	{
		// A null S or B throws NullReferenceException before the native call.
		Module1.akjh(S.NativeInstance, UMin, UMax, VMin, VMax, Tol, B.NativeInstance);
	}
	
	/// <summary>
	/// A general method to get the whole surface bounding even in case of infinite.
	/// Attention: The surface S must be of class C2, i.e. G2.
	/// </summary>
	public static void Add(Adaptor3d_Surface S, double Tol, Bnd_Box B)
	{
		Module1.akjh(S.NativeInstance, Tol, B.NativeInstance);
	}

	/// <summary>
	/// An optimal method for C1-continuity if 
	/// surface is one of analytical types.
	/// Method uses minimal set of points required
	/// for the bounding calculation (which is exact
	/// in case of analytical surfaces).
	/// </summary>
	public static void AddOptimal(Adaptor3d_Surface S, double UMin, double UMax, double VMin, double VMax, double Tol, Bnd_Box B)
	{
		// Takes the same arguments as Add, so only the continuity requirement differs between the
		// two routines.
		Module1.akjg(S.NativeInstance, UMin, UMax, VMin, VMax, Tol, B.NativeInstance);
	}

	/// <summary>
	/// A Method to get the whole surface bounding even in case of infinite
	/// An optimal method for C1-continuity if 
	/// surface is one of analytical types.
	/// Method uses minimal set of points required
	/// for the bounding calculation (which is exact
	/// in case of analytical surfaces).
	/// </summary>
	public static void AddOptimal(Adaptor3d_Surface S, double Tol, Bnd_Box B)
	{
		Module1.akjg(S.NativeInstance, Tol, B.NativeInstance);
	}
	
	/// <summary>
	/// Adds to <code>B</code> a bounding box sufficiently large to
	/// contain the surface between constraints (U1, U2), (V1, V2)
	/// where
	/// U1 = UMin, U2 = UMax (if <code>UMin &lt;= UMax</code>)
	/// or
	/// U2 = UMin, U1 = UMax (if <code>UMin > UMax</code>),
	/// V1 = VMin, V2 = VMax (if <code>VMin &lt;= VMax</code>)
	/// or
	/// V2 = VMin, V1 = VMax (if <code>VMin > VMax</code>),
	/// <code>Tol</code> is used to enlarge the box.
	/// Considering <code>Tol</code> the method Add ensure
	/// that for each parameters on S, the distance between
	/// S(params) and the box B is less or equal than <code>Tol</code>
	/// <code>tol</code> can be negative.
	/// Method try to use most tight (but more expensive) algorithms if
	/// surface type is one of analytical surfaces (cylinder,
	/// cone, sphere, torus).
	/// </summary>
	public static void AddGenSurf(Adaptor3d_Surface S, double UMin, double UMax, double VMin, double VMax, double Tol, Bnd_Box B)
	{
		// Example of the order rule above: UMin = 3, UMax = 1 bounds the same U span [1, 3] as
		// UMin = 1, UMax = 3; V behaves the same way.
		Module1.akjf(S.NativeInstance, UMin, UMax, VMin, VMax, Tol, B.NativeInstance);
	}
}
}
