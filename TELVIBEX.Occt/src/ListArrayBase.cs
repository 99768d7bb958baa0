/*
 * Base for wrappers that hold a NativeListArray pointer plus an ownership flag set at
 * construction. Dispose and the finalizer both go through ReleaseNativeInstance. It calls
 * DeleteInstance only when the flag is set and then nulls the pointer, so later releases do
 * nothing and IsDisposed turns true. Equality needs obj to be of this wrapper's type and hold the
 * same address, and the hash comes from that address.
 */
using System;

namespace TELVIBEX.Occt;
public abstract partial class ListArrayBase : IDisposable
{
    protected unsafe NativeListArray* _NativeInstance;

    protected bool _DeleteOnFinalize;

	public unsafe ListArrayBase(NativeListArray* instance, bool deleteOnFinalize)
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
			return _NativeInstance == ((ListArrayBase)obj)._NativeInstance;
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

	~ListArrayBase()
	{
		Dispose(disposing: false);
	}

	public enum InitMode
	{
		Uninitialized
	}

	/// <summary>
	/// Starts with no native object and with ownership on, so IsDisposed is true until a pointer is
	/// assigned.
	/// </summary>
	public unsafe ListArrayBase(InitMode init)
	{
		_NativeInstance = null;
		_DeleteOnFinalize = true;
	}
}
