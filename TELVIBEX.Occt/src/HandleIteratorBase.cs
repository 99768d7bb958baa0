/*
 * Wraps a pointer to a native HandleMapNative iterator in a disposable managed object, where
 * _DeleteOnFinalize decides whether release frees the native memory. Explicit Dispose and the
 * finalizer both end in ReleaseNativeInstance. That method calls DeleteInstance only for an owned
 * instance and then clears the pointer, so later calls find nothing left to free.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public abstract class HandleIteratorBase : IDisposable
{
	public enum InitMode
	{
		Uninitialized = 0
	}

	/// <summary>
	/// Null once the wrapper is released; Equals, GetHashCode and IsDisposed all read it.
	/// </summary>
	protected unsafe HandleMapNative.Iterator* _NativeInstance;

	protected bool _DeleteOnFinalize;

	public unsafe HandleIteratorBase(HandleMapNative.Iterator* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
	{
		_NativeInstance = instance;
		_DeleteOnFinalize = deleteOnFinalize;
	}

	/// <summary>
	/// Starts empty but owning, so a pointer that a subclass sets later is freed on release.
	/// </summary>
	public unsafe HandleIteratorBase(InitMode init)
	{
		_NativeInstance = null;
		_DeleteOnFinalize = true;
	}

	protected virtual unsafe void DeleteInstance()
	{
		HandleMapNative.Iterator* ptr = _NativeInstance;
		if (ptr != null)
		{
			Module1.delete(ptr, 16u);
			_NativeInstance = null;
		}
	}

	private unsafe void ReleaseNativeInstance()
	{
		if (this != null && _NativeInstance != null)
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
		return (this == null || _NativeInstance == null) ? true : false;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public override unsafe bool Equals(object obj)
	{
		if (GetType().IsInstanceOfType(obj))
		{
			GC.KeepAlive(this);
			return (void*)_NativeInstance == (void*)((HandleIteratorBase)obj)._NativeInstance;
		}
		return false;
	}

	public override unsafe int GetHashCode()
	{
		return (int)_NativeInstance;
	}

	protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
	{
		ReleaseNativeInstance();
	}

	public void Dispose()
	{
		Dispose(disposing: true);
		GC.SuppressFinalize(this);
		GC.KeepAlive(this);
	}

	~HandleIteratorBase()
	{
		Dispose(disposing: false);
	}
}
