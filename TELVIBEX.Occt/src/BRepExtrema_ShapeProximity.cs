using System;

namespace TELVIBEX.Occt;

/// <summary>
/// Wraps the native proximity tool. Tolerance and sample counts are raw field accesses at fixed
/// offsets, so the native layout must match.
/// </summary>
public sealed unsafe class BRepExtrema_ShapeProximity : ShapeProximityBase
{
	/// <summary>Initializes a new instance of the <see cref="BRepExtrema_ShapeProximity" /> class for managing a existing native instance.</summary>
	/// <param name="nativeInstance">The native instance to manage.</param>
	public BRepExtrema_ShapeProximity(global::BRepExtrema_ShapeProximity* nativeInstance)
		: base(nativeInstance, deleteOnFinalize: false)
	{
	}

	/// <summary>Initializes a new instance of the <see cref="BRepExtrema_ShapeProximity" /> class for managing a existing native instance.</summary>
	/// <param name="nativeInstance">The native instance to manage.</param>
	/// <param name="deleteOnFinalize">If set to <c>true</c> as soon as the object is not needed and gets finalized, the native instance is deleted. Otherwise the native instance will stay alive after the finalization. (Dangerous Switch)</param>
	public BRepExtrema_ShapeProximity(global::BRepExtrema_ShapeProximity* nativeInstance, bool deleteOnFinalize)
		: base(nativeInstance, deleteOnFinalize)
	{
	}

	public global::BRepExtrema_ShapeProximity* NativeInstance => _NativeInstance;

	/// <summary>
	/// Tolerance is the double at offset 0. SetTolerance overwrites it directly, with no
	/// validation.
	/// </summary>
	public double Tolerance()
	{
		double result = *(double*)_NativeInstance;
		GC.KeepAlive(this);
		return result;
	}

	public void SetTolerance(double theTolerance)
	{
		*(double*)_NativeInstance = theTolerance;
		GC.KeepAlive(this);
	}

	public double Proximity()
	{
		double result = *(double*)_NativeInstance;
		GC.KeepAlive(this);
		return result;
	}

	/// <summary>
	/// Both loaders return the native result unchanged. Callers must check for false themselves.
	/// </summary>
	public bool LoadShape1(TopoDS_Shape theShape1)
	{
		bool result = Module1.akvs(_NativeInstance, theShape1.NativeInstance);
		GC.KeepAlive(this);
		return result;
	}

	public bool LoadShape2(TopoDS_Shape theShape2)
	{
		bool result = Module1.akvr(_NativeInstance, theShape2.NativeInstance);
		GC.KeepAlive(this);
		return result;
	}

	/// <summary>
	/// Sample counts are plain ints at offsets 76 and 80. Zero or negative values are stored as
	/// given.
	/// </summary>
	public void SetNbSamples1(int theNbSamples)
	{
		*(int*)((byte*)_NativeInstance + 76) = theNbSamples;
		GC.KeepAlive(this);
	}

	public void SetNbSamples2(int theNbSamples)
	{
		*(int*)((byte*)_NativeInstance + 80) = theNbSamples;
		GC.KeepAlive(this);
	}

	/// <summary>
	/// Perform runs natively. Unlike the fields above, IsDone asks the native side through
	/// Module1.rdy.
	/// </summary>
	public void Perform()
	{
		Module1.akvq(_NativeInstance);
		// Keeps the wrapper alive until the native call returns, so finalization cannot delete the
		// instance mid-call.
		GC.KeepAlive(this);
	}

	public bool IsDone()
	{
		bool result = Module1.rdy(_NativeInstance);
		GC.KeepAlive(this);
		return result;
	}
}
