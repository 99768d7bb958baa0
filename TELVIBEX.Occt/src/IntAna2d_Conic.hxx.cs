/*
 * Wraps a native IntAna2d_Conic so it can be passed to IntAna2d_AnaIntersection.Perform and
 * evaluated from managed code. The base class holds the pointer and an ownership flag. Dispose and
 * the finalizer share one path that calls Module1.aiop only when the object is owned and then
 * nulls the field. Value forwards a point's coordinates to Module1.ajdy and returns its double
 * result.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

unsafe public abstract class ConicBase : IDisposable
{
	protected unsafe global::IntAna2d_Conic *_NativeInstance;
	/// <summary>
	/// Decides whether disposal passes the pointer to DeleteInstance or only forgets it.
	/// </summary>
	protected bool _DeleteOnFinalize;

	protected virtual void DeleteInstance ()
	{
		global::IntAna2d_Conic * ___ptrToDelete = _NativeInstance;
		if (___ptrToDelete is not null) {
			Module1.aiop ((void*)___ptrToDelete);
			_NativeInstance = null;
		}
	}

	#nullable enable
	public ConicBase (global::IntAna2d_Conic * instance, [MarshalAs (UnmanagedType.I1)] bool deleteOnFinalize)
	{
		_NativeInstance = null;
		_DeleteOnFinalize = true;
		this._NativeInstance = instance;
		this._DeleteOnFinalize = deleteOnFinalize;
	}

	public unsafe ConicBase (InitMode init)
	{
		_NativeInstance = null;
		_DeleteOnFinalize = true;
	}
	#nullable restore

	~ConicBase ()
	{
		Dispose_OcctFinalizer ();
	}

	private void Dispose_OcctFinalizer ()
	{
		Dispose_OcctFinalizer_Actual ();
	}

	private unsafe void Dispose_OcctFinalizer_Actual ()
	{
		// Nulling the pointer even when not owned means a disowned wrapper also reports IsDisposed
		// afterwards.
		if ((this is not null && this._NativeInstance is not null) ? true : false) {
			if (_DeleteOnFinalize) {
				DeleteInstance ();
			}
			_NativeInstance = null;
		}
	}

	[return: MarshalAs (UnmanagedType.I1)]
	public unsafe bool IsDisposed ()
	{
		return (this is not null && this._NativeInstance is not null) ? false : true;
	}

	[return: MarshalAs (UnmanagedType.I1)]
	public override unsafe bool Equals(object obj)
	{
		if (base.GetType().IsInstanceOfType (obj)) {
				GC.KeepAlive (this);
			// Compares native addresses only, so two wrappers of one conic are equal whatever
			// their ownership flags say.
			return ((nint)_NativeInstance == (nint)((ConicBase)obj)._NativeInstance) ? true : false;
		}
		return false;
	}

	public override unsafe int GetHashCode ()
	{
		return (int)(nint)_NativeInstance;
	}

	protected virtual void Dispose ([MarshalAs (UnmanagedType.I1)] bool disposing)
	{
		if (disposing) {
			Dispose_OcctFinalizer_Actual ();
		} else {
			Dispose_OcctFinalizer_Actual ();
		}
	}

	public void Dispose ()
	{
		Dispose (true);
		GC.SuppressFinalize (this);
		GC.KeepAlive (this);
	}

	#nullable enable
	public enum InitMode { Uninitialized };
	#nullable restore

} // class ConicBase



#nullable enable
unsafe public sealed class IntAna2d_Conic : ConicBase
{
	/// <summary>
	/// Borrowed pointer: disposing this wrapper leaves the native conic in place.
	/// </summary>
	public IntAna2d_Conic (global::IntAna2d_Conic * nativeInstance) : base (nativeInstance, false)
	{
	}
	public IntAna2d_Conic (global::IntAna2d_Conic * nativeInstance, [MarshalAs (UnmanagedType.I1)] bool deleteOnFinalize) : base (nativeInstance, deleteOnFinalize)
	{
	}
	public global::IntAna2d_Conic * NativeInstance {
		get {
			return _NativeInstance;
		}
	}

	public double Value (double X, double Y)
	{
		// X and Y are passed straight through as doubles with no range or NaN check on this side.
		var __ret = Module1.ajdy ((global::IntAna2d_Conic*)_NativeInstance, X, Y);
		GC.KeepAlive (this);
		return __ret;
	}

} // class IntAna2d_Conic
#nullable restore
