/*
 * Wraps a native GeomPlate_BuildAveragePlane pointer in a disposable managed object and exposes
 * two boolean queries on it. BuildAveragePlaneBase holds the pointer and an ownership flag.
 * Dispose and the finalizer both go through Dispose_OcctFinalizer_Actual, which calls
 * DeleteInstance only when the flag is set and then clears the pointer, so any later call finds
 * null and does nothing. The sealed subclass forwards IsPlane and IsLine to Module1 and keeps
 * itself reachable until each call returns.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

unsafe public abstract class BuildAveragePlaneBase : IDisposable
{
	protected unsafe global::GeomPlate_BuildAveragePlane *_NativeInstance;
	/// <summary>
	/// When false, disposal only forgets the pointer and leaves the native object alive for whoever
	/// else owns it.
	/// </summary>
	protected bool _DeleteOnFinalize;

	protected virtual void DeleteInstance ()
	{
		global::GeomPlate_BuildAveragePlane * ___ptrToDelete = _NativeInstance;
		if (___ptrToDelete is not null) {
			Module1.lvl (___ptrToDelete, (uint)1);
			_NativeInstance = null;
		}
	}

	#nullable enable
	/// <summary>
	/// The two default assignments are overwritten at once, so the instance ends up holding exactly
	/// the pointer and flag passed in.
	/// </summary>
	public BuildAveragePlaneBase (global::GeomPlate_BuildAveragePlane * instance, [MarshalAs (UnmanagedType.I1)] bool deleteOnFinalize)
	{
		_NativeInstance = null;
		_DeleteOnFinalize = true;
		this._NativeInstance = instance;
		this._DeleteOnFinalize = deleteOnFinalize;
	}

	/// <summary>
	/// Leaves the pointer null, so IsDisposed reports true until a pointer is stored.
	/// </summary>
	public unsafe BuildAveragePlaneBase (InitMode init)
	{
		_NativeInstance = null;
		_DeleteOnFinalize = true;
	}
	#nullable restore

	~BuildAveragePlaneBase ()
	{
		Dispose_OcctFinalizer ();
	}

	private void Dispose_OcctFinalizer ()
	{
		Dispose_OcctFinalizer_Actual ();
	}

	private unsafe void Dispose_OcctFinalizer_Actual ()
	{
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
			// Equality is identity of the native pointer, so two wrappers around the same native
			// object compare equal; a null obj fails IsInstanceOfType and gives false.
			return ((nint)_NativeInstance == (nint)((BuildAveragePlaneBase)obj)._NativeInstance) ? true : false;
		}
		return false;
	}

	public override unsafe int GetHashCode ()
	{
		// On a 64-bit process the pointer is cut to its low 32 bits; equal pointers still give
		// equal hashes, which matches Equals.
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
		// After disposal the finalizer would find a null pointer anyway, so it is suppressed.
		GC.SuppressFinalize (this);
		GC.KeepAlive (this);
	}

	#nullable enable
	public enum InitMode { Uninitialized };
	#nullable restore

} // class BuildAveragePlaneBase



#nullable enable
unsafe public sealed class GeomPlate_BuildAveragePlane : BuildAveragePlaneBase
{
	/// <summary>
	/// The single-argument form does not take ownership, so disposing this wrapper never passes the
	/// native object to DeleteInstance.
	/// </summary>
	public GeomPlate_BuildAveragePlane (global::GeomPlate_BuildAveragePlane * nativeInstance) : base (nativeInstance, false)
	{
	}
	public GeomPlate_BuildAveragePlane (global::GeomPlate_BuildAveragePlane * nativeInstance, [MarshalAs (UnmanagedType.I1)] bool deleteOnFinalize) : base (nativeInstance, deleteOnFinalize)
	{
	}
	public global::GeomPlate_BuildAveragePlane * NativeInstance {
		get {
			return _NativeInstance;
		}
	}

	[return: MarshalAs (UnmanagedType.I1)]
	public bool IsPlane ()
	{
		var __ret = Module1.ajdj ((global::GeomPlate_BuildAveragePlane*)_NativeInstance);
		// Keeps the wrapper reachable until the native call has returned, so the finalizer cannot
		// run on an owned object mid-call.
		GC.KeepAlive (this);
		return __ret;
	}

	[return: MarshalAs (UnmanagedType.I1)]
	public bool IsLine ()
	{
		var __ret = Module1.ajdi ((global::GeomPlate_BuildAveragePlane*)_NativeInstance);
		GC.KeepAlive (this);
		return __ret;
	}

} // class GeomPlate_BuildAveragePlane
#nullable restore
