/*
 * Wraps a pointer to a native GeomAPI_PointsToBSplineSurface with an ownership flag fixed at
 * construction. Dispose and the finalizer share ReleaseNativeInstance. That method frees the
 * object only when the wrapper owns it and clears the pointer either way, so IsDisposed turns
 * true. Equality and hashing use the pointer value, so two wrappers over one instance compare
 * equal.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public abstract class NativeHandleBase9 : IDisposable
{
	protected unsafe global::GeomAPI_PointsToBSplineSurface* _NativeInstance;

	protected bool _DeleteOnFinalize;

	public unsafe NativeHandleBase9(global::GeomAPI_PointsToBSplineSurface* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
	{
		_NativeInstance = instance;
		_DeleteOnFinalize = deleteOnFinalize;
	}

	/// <summary>
	/// Starts with no native object and with ownership set, so a subclass that later stores a
	/// pointer will have it freed.
	/// </summary>
	public unsafe NativeHandleBase9(InitMode init)
	{
		_NativeInstance = null;
		_DeleteOnFinalize = true;
	}

	~NativeHandleBase9()
	{
		Dispose(false);
	}

	protected virtual unsafe void DeleteInstance()
	{
		global::GeomAPI_PointsToBSplineSurface* instance = _NativeInstance;
		if (instance != null)
		{
			// The field four bytes into the instance goes to Module1.mxr first, because its
			// address is taken from the instance pointer that Module1.aiop receives next.
			Module1.mxr((opencascade.SharedHandle*)((nint)instance + 4));
			Module1.aiop(instance);
			_NativeInstance = null;
		}
	}

	private unsafe void ReleaseNativeInstance()
	{
		// Null means nothing to release, which makes Dispose safe to call again and the later
		// finalizer a no-op.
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
		// Null or an unrelated type yields false; two disposed wrappers are equal since both hold
		// null.
		if (GetType().IsInstanceOfType(obj))
		{
			GC.KeepAlive(this);
			return _NativeInstance == ((NativeHandleBase9)obj)._NativeInstance;
		}
		return false;
	}

	public override unsafe int GetHashCode()
	{
		// Truncates the pointer to 32 bits on 64-bit, so hashes can collide even though Equals
		// compares the full pointer.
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
		// Keeps the wrapper reachable until both release and SuppressFinalize have completed.
		GC.KeepAlive(this);
	}

	public enum InitMode
	{
		Uninitialized = 0
	}
}
