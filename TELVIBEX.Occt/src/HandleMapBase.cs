/*
 * Holds a native HandleMapNative pointer behind IDisposable, and _DeleteOnFinalize tells release
 * whether to destroy it through DeleteInstance or only forget it. Explicit Dispose and the
 * finalizer take the same route into ReleaseNativeInstance, which nulls the pointer so a repeated
 * release does nothing.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public abstract partial class HandleMapBase : IDisposable
{
	public enum InitMode
	{
		Uninitialized = 0
	}

	protected unsafe HandleMapNative* _NativeInstance;

	protected bool _DeleteOnFinalize;

	public unsafe HandleMapBase(HandleMapNative* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
	{
		_NativeInstance = instance;
		_DeleteOnFinalize = deleteOnFinalize;
	}

	public unsafe HandleMapBase(InitMode init)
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
		return (this == null || _NativeInstance == null) ? true : false;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public override unsafe bool Equals(object obj)
	{
		if (GetType().IsInstanceOfType(obj))
		{
			GC.KeepAlive(this);
			// Identity is the native address, so two wrappers over one map are equal, and two
			// released wrappers, both null, are equal too.
			return (void*)_NativeInstance == (void*)((HandleMapBase)obj)._NativeInstance;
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

	~HandleMapBase()
	{
		Dispose(disposing: false);
	}
}
