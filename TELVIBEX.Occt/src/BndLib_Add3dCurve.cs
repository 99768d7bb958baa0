using global::System;
using global::System.Collections;
using global::System.Collections.Generic;
using global::System.ComponentModel;
using global::System.Runtime.InteropServices;


namespace TELVIBEX.Occt
{

/// <summary>
/// Static bounding helpers for 3D curves; each call extends the given Bnd_Box.
/// </summary>
public sealed unsafe class BndLib_Add3dCurve: Curve3dBase
{
	/// <summary>
	/// Borrowing constructor: flag false, so Curve3dBase only drops the pointer and never deletes
	/// it; the referenced object must outlive this wrapper.
	/// </summary>
	public BndLib_Add3dCurve(ref global::BndLib_Add3dCurve nativeInstance): base((global::BndLib_Add3dCurve*)global::System.Runtime.CompilerServices.Unsafe.AsPointer(ref nativeInstance), false)
	{
	}
	
	/// <summary>
	/// Owning constructor: Curve3dBase deletes this pointer on Dispose or finalization.
	/// </summary>
	public BndLib_Add3dCurve(global::BndLib_Add3dCurve* nativeInstance): base(nativeInstance, true)
	{
	}
	
	public new global::BndLib_Add3dCurve* NativeInstance { get { return (global::BndLib_Add3dCurve*)_NativeInstance; } }

	/// <summary>
	/// Adds to <code>B</code> a bounding box so that the part of the curve <code>C</code> between parameters u1 and u2 fits inside
	/// if <code>u1 > u2</code> the arc is computed in the reverse order
	/// <code>tol</code> is used to enlarge the box.
	/// considering <code>tol</code> the method Add ensure that for each parameter on C, we have the distance between C(param) and the box B less or equal than <code>tol</code>
	/// <code>tol</code> can be negative.
	/// Attention: The curve must be of class C2, i.e. G2.
	/// </summary>
	public static void Add(Adaptor3d_Curve C, double U1, double U2, double Tol, Bnd_Box B)
	{
		// A null C or B throws NullReferenceException in managed code before the native call.
		Module1.akjk(C.NativeInstance, U1, U2, Tol, B.NativeInstance);
	}
	
	/// <summary>
	/// A Method to get the whole curve bounding even in case of infinite
	/// Attention: The curve must be of class C2, i.e. G2.
	/// </summary>
	public static void Add(Adaptor3d_Curve C, double Tol, Bnd_Box B)
	{
		Module1.akjk(C.NativeInstance, Tol, B.NativeInstance);
	}

	/// <summary>
	/// An optimal method for C1-continuity (only).
	/// First method is called (at least once).
	/// </summary>
	public static void AddOptimal(Adaptor3d_Curve C, double U1, double U2, double Tol, Bnd_Box B)
	{
		// Same argument list as Add, so swapping between the C2 and C1 routines needs no other
		// change at the call site.
		Module1.akjj(C.NativeInstance, U1, U2, Tol, B.NativeInstance);
	}
	
	/// <summary>
	/// A Method to get the whole curve bounding even in case of infinite
	/// An optimal method for C1-continuity (only).
	/// First method is called (at least once).
	/// </summary>
	public static void AddOptimal(Adaptor3d_Curve C, double Tol, Bnd_Box B)
	{
		Module1.akjj(C.NativeInstance, Tol, B.NativeInstance);
	}
	
	/// <summary>
	/// Adds to <code>B</code> a bounding box so that the part of the curve <code>C</code> between parameters u1 and u2 fits inside.
	/// if <code>u1 > u2</code> the arc is computed in the reverse order.
	/// Method tries to use most tight (but more expensive) algorithms if
	/// curve type is one of analytical curves (line, circle, conic).
	/// </summary>
	public static void AddGenCurv(Adaptor3d_Curve C, double UMin, double UMax, double Tol, Bnd_Box B)
	{
		Module1.akji(C.NativeInstance, UMin, UMax, Tol, B.NativeInstance);
	}
}
}
