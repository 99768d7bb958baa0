/*
 * Keeps the pointer to a native integer-to-list-of-shapes map and an ownership flag. Dispose() and
 * the finalizer both call Dispose(bool), whose BaseFinalize deletes the structure through
 * DeleteInstance only when the flag is set and the pointer is non-null. It then clears the
 * pointer. Two wrappers are equal and hash alike when they point at the same native map.
 */
using global::System;
using global::System.Runtime.InteropServices;


namespace TELVIBEX.Occt;

public abstract partial class NativeListMapBase : IDisposable
{
	public enum InitMode
	{
		Uninitialized
	}

	protected unsafe NativeIntListMapStruct* _NativeInstance;

	protected bool _DeleteOnFinalize;

	/// <summary>
	/// With deleteOnFinalize false the wrapper only borrows the structure and never deletes it.
	/// </summary>
	public unsafe NativeListMapBase(NativeIntListMapStruct* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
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
			return (nint)_NativeInstance == (nint)((NativeListMapBase)obj)._NativeInstance;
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

	~NativeListMapBase()
	{
		Dispose(disposing: false);
	}

	public unsafe NativeListMapBase(InitMode init)
	{
		// There is no structure yet: the pointer is null, so IsDisposed() returns true.
		_NativeInstance = null;
		_DeleteOnFinalize = true;
	}
}
