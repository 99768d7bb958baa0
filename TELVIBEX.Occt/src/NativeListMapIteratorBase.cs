/*
 * Wraps a pointer to a native iterator over an integer-to-list map and owns it when built with
 * deleteOnFinalize true. Its own DeleteInstance passes the iterator to Module1.@delete.
 * BaseFinalize reaches DeleteInstance from Dispose() or the finalizer through Dispose(bool), then
 * nulls the pointer, so repeated disposal does nothing. Equality and the hash code follow the
 * native address.
 */
using global::System;
using global::System.Runtime.InteropServices;


namespace TELVIBEX.Occt;

public abstract class NativeListMapIteratorBase : IDisposable
{
	public enum InitMode
	{
		Uninitialized
	}

	protected unsafe NativeIntListMapStruct.Iterator* _NativeInstance;

	protected bool _DeleteOnFinalize;

	protected virtual unsafe void DeleteInstance()
	{
		NativeIntListMapStruct.Iterator* ptr = _NativeInstance;
		if (ptr != null)
		{
			// The size given is 16; the field is cleared right after so this wrapper cannot hand
			// the same pointer over twice.
			Module1.@delete((void*)ptr, 16u);
			_NativeInstance = null;
		}
	}

	public unsafe NativeListMapIteratorBase(NativeIntListMapStruct.Iterator* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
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
			return (nint)_NativeInstance == (nint)((NativeListMapIteratorBase)obj)._NativeInstance;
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

	~NativeListMapIteratorBase()
	{
		Dispose(disposing: false);
	}

	public void Dispose()
	{
		Dispose(disposing: true);
		// Keeps the finalizer from calling Dispose(false) again after an explicit dispose.
		GC.SuppressFinalize(this);
		GC.KeepAlive(this);
	}

	public unsafe NativeListMapIteratorBase(InitMode init)
	{
		_NativeInstance = null;
		_DeleteOnFinalize = true;
	}
}
