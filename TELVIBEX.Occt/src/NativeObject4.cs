/*
 * Holds a raw pointer to a native packed integer map and ties its lifetime to the managed wrapper.
 * Dispose and the finalizer both reach ReleaseNative, which destroys and frees the map only when
 * the wrapper was built as its owner. Either way it then clears the pointer, so IsDisposed reports
 * true afterwards.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public abstract class NativeObject4 : IDisposable
{
	public enum InitMode
	{
		Uninitialized
	}

	protected unsafe global::TColStd_PackedMapOfInteger* _NativeInstance;

	protected bool _DeleteOnFinalize;

	/// <summary>
	/// Runs the native destructor before freeing the memory, and nulls the pointer so a second call
	/// finds nothing to do.
	/// </summary>
	protected virtual unsafe void DeleteInstance()
	{
		global::TColStd_PackedMapOfInteger* ptr = _NativeInstance;
		if (ptr != null)
		{
			global::TColStd_PackedMapOfInteger* ptr2 = ptr;
			NativeModule.DestroyPackedMapOfInteger(ptr2);
			NativeModule.FreeNative(ptr2);
			_NativeInstance = null;
		}
	}

	public unsafe NativeObject4(global::TColStd_PackedMapOfInteger* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
	{
		_NativeInstance = null;
		_DeleteOnFinalize = true;
		_NativeInstance = instance;
		_DeleteOnFinalize = deleteOnFinalize;
	}

	~NativeObject4()
	{
		FinalizeNative();
	}

	private void FinalizeNative()
	{
		ReleaseNative();
	}

	private unsafe void ReleaseNative()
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
		return (byte)((this == null || _NativeInstance == null) ? 1 : 0) != 0;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public override unsafe bool Equals(object obj)
	{
		if (GetType().IsInstanceOfType(obj))
		{
			GC.KeepAlive(this);
			return (byte)((_NativeInstance == ((NativeObject4)obj)._NativeInstance) ? 1 : 0) != 0;
		}
		return false;
	}

	/// <summary>
	/// Equal pointers give equal hashes, which keeps this consistent with Equals.
	/// </summary>
	public override unsafe int GetHashCode()
	{
		return (int)_NativeInstance;
	}

	protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
	{
		ReleaseNative();
	}

	public void Dispose()
	{
		Dispose(disposing: true);
		// ReleaseNative has already run, so the finalizer need not repeat it.
		GC.SuppressFinalize(this);
		GC.KeepAlive(this);
	}

	public unsafe NativeObject4(InitMode init)
	{
		_NativeInstance = null;
		_DeleteOnFinalize = true;
	}
}
