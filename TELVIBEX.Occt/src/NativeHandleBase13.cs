/*
 * Holds a pointer to a native handle structure together with a flag telling whether the wrapper
 * owns it. Both Dispose() and the finalizer call Dispose(bool), which runs BaseFinalize. If the
 * pointer is set, BaseFinalize calls DeleteInstance when the structure is owned, then clears the
 * pointer so repeat calls do nothing. Identity is the native address, used by Equals and
 * GetHashCode.
 */
using global::System;
using global::System.Runtime.InteropServices;


namespace TELVIBEX.Occt;

public abstract partial class NativeHandleBase13 : IDisposable
{
	public enum InitMode
	{
		Uninitialized
	}

	protected unsafe NativeHandleStruct2* _NativeInstance;

	protected bool _DeleteOnFinalize;

	public unsafe NativeHandleBase13(NativeHandleStruct2* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
	{
		_NativeInstance = null;
		_DeleteOnFinalize = true;
		_NativeInstance = instance;
		_DeleteOnFinalize = deleteOnFinalize;
	}

	private unsafe void BaseFinalize()
	{
		int disposed;
		if (this != null && _NativeInstance != null)
		{
			disposed = 0;
		}
		else
		{
			disposed = 1;
		}
		if ((byte)disposed == 0)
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
		int disposed;
		if (this != null && _NativeInstance != null)
		{
			disposed = 0;
		}
		else
		{
			disposed = 1;
		}
		return (byte)disposed != 0;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public override unsafe bool Equals(object obj)
	{
		if (GetType().IsInstanceOfType(obj))
		{
			GC.KeepAlive(this);
			// Two wrappers are equal when they hold the same address, even if they are distinct
			// managed objects.
			return (nint)_NativeInstance == (nint)((NativeHandleBase13)obj)._NativeInstance;
		}
		return false;
	}

	public override unsafe int GetHashCode()
	{
		return (int)(nint)_NativeInstance;
	}

	protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
	{
		BaseFinalize();
	}

	public void Dispose()
	{
		Dispose(disposing: true);
		// Stops the finalizer from running Dispose(false) again for an object that was already
		// disposed.
		GC.SuppressFinalize(this);
		GC.KeepAlive(this);
	}

	~NativeHandleBase13()
	{
		Dispose(disposing: false);
	}

	public unsafe NativeHandleBase13(InitMode init)
	{
		_NativeInstance = null;
		_DeleteOnFinalize = true;
	}
}
