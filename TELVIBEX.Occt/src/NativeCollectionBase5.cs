/*
 * Holds a raw pointer to a native point-on-surface array and a flag that decides whether disposal
 * deletes it. Dispose and the finalizer both go through ReleaseNativeInstance, which nulls the
 * pointer, so repeated calls do nothing and IsDisposed turns true.
 */
using System;

namespace TELVIBEX.Occt;

public abstract unsafe partial class NativeCollectionBase5 : IDisposable
{
	protected NativePointOnSurfArray1* _NativeInstance;

	protected bool _DeleteOnFinalize;

	public NativeCollectionBase5(NativePointOnSurfArray1* instance, bool deleteOnFinalize)
	{
		_NativeInstance = instance;
		_DeleteOnFinalize = deleteOnFinalize;
	}

	private void ReleaseNativeInstance()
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

	public bool IsDisposed()
	{
		return _NativeInstance == null;
	}

	public override bool Equals(object obj)
	{
		if (GetType().IsInstanceOfType(obj))
		{
			GC.KeepAlive(this);
			return _NativeInstance == ((NativeCollectionBase5)obj)._NativeInstance;
		}
		return false;
	}

	public override int GetHashCode()
	{
		// Keeps only the low 32 bits of the address, so distinct pointers can share a hash while
		// Equals still compares full pointers.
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

	~NativeCollectionBase5()
	{
		Dispose(false);
	}

	public NativeCollectionBase5(InitMode init)
	{
		_NativeInstance = null;
		_DeleteOnFinalize = true;
	}

	public enum InitMode
	{
		Uninitialized = 0
	}
}
