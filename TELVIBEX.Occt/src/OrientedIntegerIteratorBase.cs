/*
 * Ties the lifetime of a native NativeHandleStruct2 iterator to a managed IDisposable wrapper. The
 * constructor records whether this wrapper owns the pointer. Release through Dispose or the
 * finalizer deletes the pointer only when owned and clears it in every case, which makes
 * IsDisposed true and turns further releases into no-ops.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public abstract class OrientedIntegerIteratorBase : IDisposable
{
	public enum InitMode
	{
		Uninitialized = 0
	}

	protected unsafe NativeHandleStruct2.Iterator* _NativeInstance;

	protected bool _DeleteOnFinalize;

	public unsafe OrientedIntegerIteratorBase(NativeHandleStruct2.Iterator* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
	{
		_NativeInstance = instance;
		_DeleteOnFinalize = deleteOnFinalize;
	}

	public unsafe OrientedIntegerIteratorBase(InitMode init)
	{
		_NativeInstance = null;
		_DeleteOnFinalize = true;
	}

	protected virtual unsafe void DeleteInstance()
	{
		NativeHandleStruct2.Iterator* ptr = _NativeInstance;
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
			return (void*)_NativeInstance == (void*)((OrientedIntegerIteratorBase)obj)._NativeInstance;
		}
		return false;
	}

	public override unsafe int GetHashCode()
	{
		// Casts the address to int, which drops the upper bits in a 64-bit process; equal pointers
		// still hash alike, and that is what Equals needs.
		return (int)_NativeInstance;
	}

	protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
	{
		ReleaseNativeInstance();
	}

	public void Dispose()
	{
		Dispose(disposing: true);
		// The native instance is already released, so the finalizer would have nothing to do.
		GC.SuppressFinalize(this);
		GC.KeepAlive(this);
	}

	~OrientedIntegerIteratorBase()
	{
		Dispose(disposing: false);
	}
}
