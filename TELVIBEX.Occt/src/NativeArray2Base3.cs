/*
 * Ties a native array structure to a .NET object by keeping its pointer and a flag that says
 * whether this wrapper must delete it. Dispose() and the finalizer both go through Dispose(bool)
 * to BaseFinalize. BaseFinalize calls DeleteInstance only when the flag is set, then nulls the
 * pointer, so a second call does nothing. Equals and GetHashCode use the native address, so two
 * wrappers over one structure are equal.
 */
using global::System;
using global::System.Runtime.InteropServices;


namespace TELVIBEX.Occt;

public abstract partial class NativeArray2Base3 : IDisposable
{
	public enum InitMode
	{
		Uninitialized
	}

	protected unsafe NativeArray2Struct* _NativeInstance;

	protected bool _DeleteOnFinalize;

	public unsafe NativeArray2Base3(NativeArray2Struct* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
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
			return (nint)_NativeInstance == (nint)((NativeArray2Base3)obj)._NativeInstance;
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

	~NativeArray2Base3()
	{
		Dispose(disposing: false);
	}

	/// <summary>
	/// The pointer stays null here, so IsDisposed() reports true until a derived class stores one.
	/// </summary>
	public unsafe NativeArray2Base3(InitMode init)
	{
		_NativeInstance = null;
		_DeleteOnFinalize = true;
	}
}
