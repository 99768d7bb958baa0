/*
 * Wraps a pointer to a native iterator over an integer-to-shape map and deletes it on dispose or
 * finalization when the wrapper owns it. Unlike the map base classes, this class supplies
 * DeleteInstance itself, and BaseFinalize calls it through Dispose(bool). Derived classes may
 * override DeleteInstance. After cleanup the pointer is null, so IsDisposed() turns true and
 * repeat calls do nothing.
 */
using global::System;
using global::System.Runtime.InteropServices;


namespace TELVIBEX.Occt;

public abstract class NativeIntShapeMapIteratorBase : IDisposable
{
	public enum InitMode
	{
		Uninitialized
	}

	protected unsafe NativeIntShapeMapStruct.Iterator* _NativeInstance;

	protected bool _DeleteOnFinalize;

	protected virtual unsafe void DeleteInstance()
	{
		NativeIntShapeMapStruct.Iterator* ptr = _NativeInstance;
		if (ptr != null)
		{
			// Passes the pointer with the size 16 to Module1.@delete, then nulls the field so
			// BaseFinalize or a second call finds nothing left to delete.
			Module1.@delete((void*)ptr, 16u);
			_NativeInstance = null;
		}
	}

	public unsafe NativeIntShapeMapIteratorBase(NativeIntShapeMapStruct.Iterator* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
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
			// Compares native addresses, not managed references.
			return (nint)_NativeInstance == (nint)((NativeIntShapeMapIteratorBase)obj)._NativeInstance;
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
		GC.SuppressFinalize(this);
		GC.KeepAlive(this);
	}

	~NativeIntShapeMapIteratorBase()
	{
		Dispose(disposing: false);
	}

	public unsafe NativeIntShapeMapIteratorBase(InitMode init)
	{
		_NativeInstance = null;
		_DeleteOnFinalize = true;
	}
}
