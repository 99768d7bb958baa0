/*
 * Base for wrappers of a native GeomAPI_ProjectPointOnSurf. It keeps the pointer in a private
 * protected field together with an ownership flag. Dispose and the finalizer both go through
 * ReleaseNativeInstance. That method passes the instance to Module1.uci only when the wrapper owns
 * it, and always nulls the pointer so that release happens at most once.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public abstract class ProjectPointOnSurfBase : IDisposable
{
	private protected unsafe global::GeomAPI_ProjectPointOnSurf* _NativeInstance;

	protected bool _DeleteOnFinalize;

	/// <summary>
	/// Internal constructor; deleteOnFinalize false makes the wrapper a non-owning view.
	/// </summary>
	internal unsafe ProjectPointOnSurfBase(global::GeomAPI_ProjectPointOnSurf* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
	{
		_NativeInstance = instance;
		_DeleteOnFinalize = deleteOnFinalize;
	}

	/// <summary>
	/// An empty wrapper that owns whatever pointer a subclass assigns later.
	/// </summary>
	public unsafe ProjectPointOnSurfBase(InitMode init)
	{
		_NativeInstance = null;
		_DeleteOnFinalize = true;
	}

	~ProjectPointOnSurfBase()
	{
		Dispose(false);
	}

	protected virtual unsafe void DeleteInstance()
	{
		global::GeomAPI_ProjectPointOnSurf* instance = _NativeInstance;
		if (instance != null)
		{
			// Native cleanup here is the single Module1.uci call; the pointer is nulled right
			// after so it is never used again.
			Module1.uci(instance, 1u);
			_NativeInstance = null;
		}
	}

	private unsafe void ReleaseNativeInstance()
	{
		// The null check makes repeated Dispose calls, and a finalizer run after Dispose, no-ops.
		if (_NativeInstance != null)
		{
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
		// Matches the exact runtime type or a derived one; null or an unrelated type yields false.
		if (GetType().IsInstanceOfType(obj))
		{
			GC.KeepAlive(this);
			return _NativeInstance == ((ProjectPointOnSurfBase)obj)._NativeInstance;
		}
		return false;
	}

	public override unsafe int GetHashCode()
	{
		// Only the low 32 bits of the pointer survive on 64-bit, and a disposed wrapper hashes to
		// 0.
		return (int)(nint)_NativeInstance;
	}

	protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
	{
		ReleaseNativeInstance();
	}

	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
		// Keeps the wrapper reachable until release and SuppressFinalize have run.
		GC.KeepAlive(this);
	}

	public enum InitMode
	{
		Uninitialized = 0
	}
}
