/*
 * Wraps a native on-surface array pointer. It is deleted on dispose or finalization only when
 * _DeleteOnFinalize is set, and the pointer is cleared in either case.
 */
using System;

namespace TELVIBEX.Occt;

public abstract unsafe partial class NativeSequenceBase8 : IDisposable
{
	protected NativeOnSurfArray* _NativeInstance;

	protected bool _DeleteOnFinalize;

	public NativeSequenceBase8(NativeOnSurfArray* instance, bool deleteOnFinalize)
	{
		_NativeInstance = instance;
		_DeleteOnFinalize = deleteOnFinalize;
	}

	private void ReleaseNativeInstance()
	{
		// A null pointer means already released or never set, so later Dispose calls and the
		// finalizer skip deletion.
		if (_NativeInstance != null)
		{
			if (_DeleteOnFinalize)
			{
				DeleteInstance();
			}
			_NativeInstance = null;
		}
	}

	public bool IsDisposed()
	{
		return _NativeInstance == null;
	}

	public override bool Equals(object obj)
	{
		if (GetType().IsInstanceOfType(obj))
		{
			GC.KeepAlive(this);
			return _NativeInstance == ((NativeSequenceBase8)obj)._NativeInstance;
		}
		return false;
	}

	public override int GetHashCode()
	{
		return (int)_NativeInstance;
	}

	protected virtual void Dispose(bool disposing)
	{
		ReleaseNativeInstance();
	}

	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
		GC.KeepAlive(this);
	}

	~NativeSequenceBase8()
	{
		// Runs only if Dispose was never called, since Dispose suppresses finalization.
		Dispose(false);
	}

	protected enum InitMode
	{
		Uninitialized = 0
	}
}
