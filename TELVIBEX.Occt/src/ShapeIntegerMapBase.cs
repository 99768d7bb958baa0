/*
 * Keeps a native ShapeIntegerMapNative pointer inside a disposable managed object whose
 * _DeleteOnFinalize flag decides whether release calls DeleteInstance. Both Dispose and the
 * finalizer funnel into ReleaseNativeInstance, which clears the pointer after any deletion, so the
 * wrapper is released at most once.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public abstract partial class ShapeIntegerMapBase : IDisposable
{
	public enum InitMode
	{
		Uninitialized = 0
	}

	protected unsafe ShapeIntegerMapNative* _NativeInstance;

	protected bool _DeleteOnFinalize;

	public unsafe ShapeIntegerMapBase(ShapeIntegerMapNative* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
	{
		_NativeInstance = instance;
		_DeleteOnFinalize = deleteOnFinalize;
	}

	public unsafe ShapeIntegerMapBase(InitMode init)
	{
		_NativeInstance = null;
		_DeleteOnFinalize = true;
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
		// Reports true once the pointer is null, whether that came from release or from the
		// InitMode constructor.
		return (this == null || _NativeInstance == null) ? true : false;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public override unsafe bool Equals(object obj)
	{
		if (GetType().IsInstanceOfType(obj))
		{
			GC.KeepAlive(this);
			return (void*)_NativeInstance == (void*)((ShapeIntegerMapBase)obj)._NativeInstance;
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

	~ShapeIntegerMapBase()
	{
		Dispose(disposing: false);
	}
}
