/*
 * Wraps a pointer to a native GeomConvert_ApproxCurve so managed code can either own it or borrow
 * it. The constructor records the pointer and whether this wrapper must free it. Dispose or the
 * finalizer then releases it once, after which IsDisposed reports true. Equality and hashing
 * follow the pointer, not the wrapper object.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public abstract class ApproxCurveBase : IDisposable
{
	protected unsafe global::GeomConvert_ApproxCurve* _NativeInstance;

	protected bool _DeleteOnFinalize;

	/// <summary>
	/// With deleteOnFinalize false, release only forgets the pointer and leaves freeing to whoever
	/// else holds it.
	/// </summary>
	public unsafe ApproxCurveBase(global::GeomConvert_ApproxCurve* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
	{
		_NativeInstance = instance;
		_DeleteOnFinalize = deleteOnFinalize;
	}

	/// <summary>
	/// Starts empty, so IsDisposed is true until a subclass stores a pointer; ownership defaults to
	/// true.
	/// </summary>
	public unsafe ApproxCurveBase(InitMode init)
	{
		_NativeInstance = null;
		_DeleteOnFinalize = true;
	}

	~ApproxCurveBase()
	{
		Dispose(false);
	}

	protected virtual unsafe void DeleteInstance()
	{
		global::GeomConvert_ApproxCurve* instance = _NativeInstance;
		if (instance != null)
		{
			// The field four bytes into the instance goes to Module1.myj before the instance
			// itself goes to Module1.aiop, since that field's address is computed from the
			// instance pointer.
			Module1.myj((opencascade.CurveHandleStorage*)((nint)instance + 4));
			Module1.aiop(instance);
			_NativeInstance = null;
		}
	}

	private unsafe void ReleaseNativeInstance()
	{
		if (_NativeInstance != null)
		{
			// Clearing the pointer on both branches makes a second Dispose, or a finalizer run
			// after Dispose, a no-op.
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
		// IsInstanceOfType is false for null, so Equals(null) is false; two disposed wrappers
		// compare equal because both pointers are null.
		if (GetType().IsInstanceOfType(obj))
		{
			GC.KeepAlive(this);
			return _NativeInstance == ((ApproxCurveBase)obj)._NativeInstance;
		}
		return false;
	}

	public override unsafe int GetHashCode()
	{
		return (int)(nint)_NativeInstance;
	}

	/// <summary>
	/// disposing is not read, so the finalizer path and the explicit path release in exactly the
	/// same way.
	/// </summary>
	protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
	{
		ReleaseNativeInstance();
	}

	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
		GC.KeepAlive(this);
	}

	public enum InitMode
	{
		Uninitialized = 0
	}
}
