using global::System;
using global::System.Collections;
using global::System.Collections.Generic;
using global::System.ComponentModel;
using global::System.Runtime.InteropServices;


namespace TELVIBEX.Occt
{

public sealed unsafe partial class BndLib_Add2dCurve: Add2dCurveBase
{
	/// <summary>
	/// Borrows the native object by passing false, so the caller must keep it alive at the same
	/// address for as long as this wrapper is used.
	/// </summary>
	internal BndLib_Add2dCurve(ref global::BndLib_Add2dCurve nativeInstance): base((global::BndLib_Add2dCurve*)global::System.Runtime.CompilerServices.Unsafe.AsPointer(ref nativeInstance), false)
	{
	}
	
	/// <summary>
	/// Passes true where the ref constructor passes false; in the wrapper bases shown here that
	/// flag decides whether releasing deletes the native object.
	/// </summary>
	internal BndLib_Add2dCurve(global::BndLib_Add2dCurve* nativeInstance): base(nativeInstance, true)
	{
	}
	
	internal new global::BndLib_Add2dCurve* NativeInstance { get { return (global::BndLib_Add2dCurve*)_NativeInstance; } }

	/// <summary>
	/// Adds to <code>B</code> a bounding box sufficiently large to
	/// contain the arc of the curve between parameters u1 and u2.
	/// if <code>u1 > u2</code> the arc is computed in the reverse order.
	/// <code>tol</code> is used to enlarge the box.
	/// considering <code>tol</code> the method Add ensure that for each parameter on C, 
	/// we have the distance between C(param) and the box B less or equal than <code>tol</code>
	/// <code>tol</code> can be negative.
	/// </summary>
	public static void Add(Adaptor2d_Curve2d C, double U1, double U2, double Tol, Bnd_Box2d B)
	{
		// A null C or B throws NullReferenceException here, before anything reaches the native
		// side.
		Module1.akjm(C.NativeInstance, U1, U2, Tol, B.NativeInstance);
	}
	
	/// <summary>
	/// A Method to get the whole curve bounding even in case of infinite
	/// </summary>
	public static void Add(Adaptor2d_Curve2d C, double Tol, Bnd_Box2d B)
	{
		Module1.akjm(C.NativeInstance, Tol, B.NativeInstance);
	}
}
}
