/*
 * Manages a native OrientedShapeShapeMapNative iterator pointer for managed code. Ownership is
 * fixed at construction by deleteOnFinalize, or set to owning-but-empty by the InitMode
 * constructor. Dispose and the finalizer both reach ReleaseNativeInstance, which frees owned
 * memory through DeleteInstance and then nulls the field.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public abstract class OrientedShapeShapeIteratorBase : IDisposable
{
	public enum InitMode
	{
		Uninitialized = 0
	}

	protected unsafe OrientedShapeShapeMapNative.Iterator* _NativeInstance;

	protected bool _DeleteOnFinalize;

	public unsafe OrientedShapeShapeIteratorBase(OrientedShapeShapeMapNative.Iterator* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
	{
		_NativeInstance = instance;
		_DeleteOnFinalize = deleteOnFinalize;
	}

	public unsafe OrientedShapeShapeIteratorBase(InitMode init)
	{
		_NativeInstance = null;
		_DeleteOnFinalize = true;
	}

	protected virtual unsafe void DeleteInstance()
	{
		OrientedShapeShapeMapNative.Iterator* ptr = _NativeInstance;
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
		// IsInstanceOfType accepts obj of this runtime type or a subtype and rejects null, so
		// other kinds of wrapper never compare equal.
		if (GetType().IsInstanceOfType(obj))
		{
			// Keeps this wrapper from being finalized before its pointer is read.
			GC.KeepAlive(this);
			return (void*)_NativeInstance == (void*)((OrientedShapeShapeIteratorBase)obj)._NativeInstance;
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

	~OrientedShapeShapeIteratorBase()
	{
		Dispose(disposing: false);
	}
}
