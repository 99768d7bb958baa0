/*
 * Base for wrappers that hold a NativeObjectHandle pointer together with an ownership flag, both
 * fixed by its only constructor. Dispose and the finalizer both release through
 * ReleaseNativeInstance. It calls DeleteInstance only when the flag is set and then nulls the
 * pointer, so repeated disposal does nothing more and IsDisposed turns true. Equality and hashing
 * use the pointer address.
 */
using System;

namespace TELVIBEX.Occt;
public abstract partial class NativeObjectBase24 : IDisposable
{
    protected unsafe NativeObjectHandle* _NativeInstance;

    protected bool _DeleteOnFinalize;

	public unsafe NativeObjectBase24(NativeObjectHandle* instance, bool deleteOnFinalize)
	{
		_NativeInstance = null;
		_DeleteOnFinalize = true;
		_NativeInstance = instance;
		_DeleteOnFinalize = deleteOnFinalize;
	}

	public void Dispose()
	{
		Dispose(disposing: true);
		GC.SuppressFinalize(this);
		GC.KeepAlive(this);
	}

	private unsafe void ReleaseNativeInstance()
	{
		if (_NativeInstance != null)
		{
			if (_DeleteOnFinalize)
			{
				DeleteInstance();
			}
			_NativeInstance = null;
		}
	}

	public unsafe bool IsDisposed()
	{
		return _NativeInstance == null;
	}

	public override unsafe bool Equals(object obj)
	{
		if (GetType().IsInstanceOfType(obj))
		{
			GC.KeepAlive(this);
			return _NativeInstance == ((NativeObjectBase24)obj)._NativeInstance;
		}
		return false;
	}

	public override unsafe int GetHashCode()
	{
		return (int)_NativeInstance;
	}

	protected virtual void Dispose(bool disposing)
	{
		ReleaseNativeInstance();
	}

	~NativeObjectBase24()
	{
		Dispose(disposing: false);
	}

	protected enum InitMode
	{
		Uninitialized
	}
}
