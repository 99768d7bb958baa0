/*
 * Base for wrappers that hold a NativeArray1Struct pointer and decide at construction whether
 * disposal deletes it. Dispose and the finalizer both reach ReleaseNativeInstance. That method
 * calls DeleteInstance only for owning wrappers and then nulls the pointer, so a second release
 * does nothing and IsDisposed turns true. Two wrappers are equal when obj is of this wrapper's
 * type and holds the same address, and the hash comes from that address.
 */
using System;

namespace TELVIBEX.Occt;
public abstract partial class HandleBase : IDisposable
{
    protected unsafe NativeArray1Struct* _NativeInstance;

    protected bool _DeleteOnFinalize;

	public unsafe HandleBase(NativeArray1Struct* instance, bool deleteOnFinalize)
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
			return _NativeInstance == ((HandleBase)obj)._NativeInstance;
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

	~HandleBase()
	{
		Dispose(disposing: false);
	}

	public enum InitMode
	{
		Uninitialized
	}

	/// <summary>
	/// Leaves the pointer null, so the wrapper reports IsDisposed until a pointer is assigned.
	/// </summary>
	public unsafe HandleBase(InitMode init)
	{
		_NativeInstance = null;
		_DeleteOnFinalize = true;
	}
}
