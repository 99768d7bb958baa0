using System;

namespace TELVIBEX.Occt;

/// <summary>
/// Wraps the native self-intersection tool. Fields are read at fixed byte offsets, so the native
/// object's layout must match them.
/// </summary>
public sealed unsafe class BRepExtrema_SelfIntersection : NativeObjectBase16
{
	/// <summary>Initializes a new instance of the <see cref="BRepExtrema_SelfIntersection" /> class for managing a existing native instance.</summary>
	/// <param name="nativeInstance">The native instance to manage.</param>
	public BRepExtrema_SelfIntersection(global::BRepExtrema_SelfIntersection* nativeInstance)
		: base(nativeInstance, deleteOnFinalize: false)
	{
	}

	/// <summary>Initializes a new instance of the <see cref="BRepExtrema_SelfIntersection" /> class for managing a existing native instance.</summary>
	/// <param name="nativeInstance">The native instance to manage.</param>
	/// <param name="deleteOnFinalize">If set to <c>true</c> as soon as the object is not needed and gets finalized, the native instance is deleted. Otherwise the native instance will stay alive after the finalization. (Dangerous Switch)</param>
	public BRepExtrema_SelfIntersection(global::BRepExtrema_SelfIntersection* nativeInstance, bool deleteOnFinalize)
		: base(nativeInstance, deleteOnFinalize)
	{
	}

	public global::BRepExtrema_SelfIntersection* NativeInstance => _NativeInstance;

	/// <summary>
	/// Tolerance is the double stored 8 bytes into the native object. SetTolerance writes the same
	/// slot directly, with no range check.
	/// </summary>
	public double Tolerance()
	{
		double result = *(double*)((byte*)_NativeInstance + 8);
		// Keeps the wrapper reachable until the native read completes, so a finalizer cannot
		// release the instance mid-call.
		GC.KeepAlive(this);
		return result;
	}

	public void SetTolerance(double theTolerance)
	{
		*(double*)((byte*)_NativeInstance + 8) = theTolerance;
		GC.KeepAlive(this);
	}

	public bool LoadShape(TopoDS_Shape theShape)
	{
		// The native result of loading is passed through unchanged. A false return is not turned
		// into an exception.
		bool result = Module1.akvv(_NativeInstance, theShape.NativeInstance);
		GC.KeepAlive(this);
		return result;
	}

	public void Perform()
	{
		Module1.akvu(_NativeInstance);
		GC.KeepAlive(this);
	}

	public bool IsDone()
	{
		// The done flag is a single byte at offset 144, and any nonzero value counts as true.
		bool result = *((byte*)_NativeInstance + 144) != 0;
		GC.KeepAlive(this);
		return result;
	}
}
