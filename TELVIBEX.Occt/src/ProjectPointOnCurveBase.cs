/*
 * Base for wrappers of a native GeomAPI_ProjectPointOnCurve. It stores the pointer in a private
 * protected field, so only derived classes in this assembly can reach it. It also records whether
 * disposal must free the object. Explicit Dispose and the finalizer both end in
 * ReleaseNativeInstance, which clears the pointer in every case.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public abstract class ProjectPointOnCurveBase : IDisposable
{
	private protected unsafe global::GeomAPI_ProjectPointOnCurve* _NativeInstance;

	protected bool _DeleteOnFinalize;

	/// <summary>
	/// Internal constructor: only code in this assembly can attach an existing native pointer.
	/// </summary>
	internal unsafe ProjectPointOnCurveBase(global::GeomAPI_ProjectPointOnCurve* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
	{
		_NativeInstance = instance;
		_DeleteOnFinalize = deleteOnFinalize;
	}

	/// <summary>
	/// Creates an empty, owning wrapper; IsDisposed reports true until a pointer is stored.
	/// </summary>
	public unsafe ProjectPointOnCurveBase(InitMode init)
	{
		_NativeInstance = null;
		_DeleteOnFinalize = true;
	}

	~ProjectPointOnCurveBase()
	{
		Dispose(false);
	}

	protected virtual unsafe void DeleteInstance()
	{
		global::GeomAPI_ProjectPointOnCurve* instance = _NativeInstance;
		if (instance != null)
		{
			// A single Module1.ucj call on the instance does all the native cleanup, with no
			// separate step for an embedded field.
			Module1.ucj(instance, 1u);
			_NativeInstance = null;
		}
	}

	private unsafe void ReleaseNativeInstance()
	{
		if (_NativeInstance != null)
		{
			// Without ownership the pointer is just dropped, leaving the native object to its
			// other owner.
			if (_DeleteOnFinalize)
			{
				DeleteInstance();
			}
			_NativeInstance = null;
		}
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe bool IsDisposed()
	{
		return _NativeInstance == null;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public override unsafe bool Equals(object obj)
	{
		// A null argument fails IsInstanceOfType, so Equals returns false instead of throwing.
		if (GetType().IsInstanceOfType(obj))
		{
			GC.KeepAlive(this);
			return _NativeInstance == ((ProjectPointOnCurveBase)obj)._NativeInstance;
		}
		return false;
	}

	public override unsafe int GetHashCode()
	{
		return (int)(nint)_NativeInstance;
	}

	/// <summary>
	/// The finalizer and explicit Dispose both reach this with different flags, but the flag is
	/// ignored and the release is the same.
	/// </summary>
	protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
	{
		ReleaseNativeInstance();
	}

	public void Dispose()
	{
		Dispose(true);
		// Suppressing finalization after release stops the finalizer from running Dispose(false)
		// again later.
		GC.SuppressFinalize(this);
		GC.KeepAlive(this);
	}

	public enum InitMode
	{
		Uninitialized = 0
	}
}
