/*
 * Wraps a pointer to a native integer-to-shape map structure and uses a flag set at construction
 * to decide whether that structure is deleted with the wrapper. Dispose() and the finalizer share
 * one path through Dispose(bool) and BaseFinalize. BaseFinalize calls DeleteInstance only for an
 * owned, non-null pointer and then sets the pointer to null. Equals and GetHashCode work on the
 * native address.
 */
using global::System;
using global::System.Runtime.InteropServices;


namespace TELVIBEX.Occt;

public abstract partial class NativeIntShapeMapBase : IDisposable
{
	public enum InitMode
	{
		Uninitialized
	}

	protected unsafe NativeIntShapeMapStruct* _NativeInstance;

	protected bool _DeleteOnFinalize;

	/// <summary>
	/// With deleteOnFinalize false the memory is borrowed and is left alone on dispose or
	/// finalization.
	/// </summary>
	public unsafe NativeIntShapeMapBase(NativeIntShapeMapStruct* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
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
			return (nint)_NativeInstance == (nint)((NativeIntShapeMapBase)obj)._NativeInstance;
		}
		return false;
	}

	public override unsafe int GetHashCode()
	{
		// This is the address cast to int, so wrappers that are equal by Equals get the same
		// value.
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

	~NativeIntShapeMapBase()
	{
		Dispose(disposing: false);
	}

	public unsafe NativeIntShapeMapBase(InitMode init)
	{
		_NativeInstance = null;
		_DeleteOnFinalize = true;
	}
}
