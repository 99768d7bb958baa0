/*
 * Wraps a native ShapeIntegerMapNative iterator pointer so that managed code controls when it is
 * released. An owning wrapper deletes the iterator through DeleteInstance on Dispose or
 * finalization. A borrowing wrapper only forgets it, and in both cases the pointer becomes null
 * afterwards.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public abstract class ShapeIntegerIteratorBase : IDisposable
{
	public enum InitMode
	{
		Uninitialized = 0
	}

	protected unsafe ShapeIntegerMapNative.Iterator* _NativeInstance;

	protected bool _DeleteOnFinalize;

	public unsafe ShapeIntegerIteratorBase(ShapeIntegerMapNative.Iterator* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
	{
		_NativeInstance = instance;
		_DeleteOnFinalize = deleteOnFinalize;
	}

	public unsafe ShapeIntegerIteratorBase(InitMode init)
	{
		_NativeInstance = null;
		_DeleteOnFinalize = true;
	}

	/// <summary>
	/// Frees the iterator with Module1.delete, passing a size argument of 16, then clears the
	/// pointer so a second call is a no-op.
	/// </summary>
	protected virtual unsafe void DeleteInstance()
	{
		ShapeIntegerMapNative.Iterator* ptr = _NativeInstance;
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
			return (void*)_NativeInstance == (void*)((ShapeIntegerIteratorBase)obj)._NativeInstance;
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

	~ShapeIntegerIteratorBase()
	{
		// Runs the same release as Dispose, because the disposing flag does not change what
		// ReleaseNativeInstance does.
		Dispose(disposing: false);
	}
}
