/*
 * Gives a native OrientedShapeShapeMapNative pointer a managed, disposable owner.
 * _DeleteOnFinalize chooses between destroying the map through DeleteInstance and merely dropping
 * it. Dispose and the finalizer share ReleaseNativeInstance, whose nulling of the pointer keeps a
 * second release harmless and makes IsDisposed report true.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public abstract partial class OrientedShapeShapeMapBase : IDisposable
{
	public enum InitMode
	{
		Uninitialized = 0
	}

	protected unsafe OrientedShapeShapeMapNative* _NativeInstance;

	protected bool _DeleteOnFinalize;

	public unsafe OrientedShapeShapeMapBase(OrientedShapeShapeMapNative* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
	{
		_NativeInstance = instance;
		_DeleteOnFinalize = deleteOnFinalize;
	}

	public unsafe OrientedShapeShapeMapBase(InitMode init)
	{
		_NativeInstance = null;
		_DeleteOnFinalize = true;
	}

	private unsafe void ReleaseNativeInstance()
	{
		if (this != null && _NativeInstance != null)
		{
			// Non-owning wrappers skip deletion but still drop the pointer, which leaves the
			// native map to whoever created it.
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
			return (void*)_NativeInstance == (void*)((OrientedShapeShapeMapBase)obj)._NativeInstance;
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

	~OrientedShapeShapeMapBase()
	{
		Dispose(disposing: false);
	}
}
