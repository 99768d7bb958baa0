/*
 * Owns or borrows a native self-intersection pointer depending on _DeleteOnFinalize. The InitMode
 * constructor starts with a null pointer and the flag set, so the object reports disposed until a
 * pointer is assigned.
 */
using System;

namespace TELVIBEX.Occt;

public abstract unsafe partial class NativeObjectBase16 : IDisposable
{
	protected global::BRepExtrema_SelfIntersection* _NativeInstance;

	protected bool _DeleteOnFinalize;

	public NativeObjectBase16(global::BRepExtrema_SelfIntersection* instance, bool deleteOnFinalize)
	{
		_NativeInstance = instance;
		_DeleteOnFinalize = deleteOnFinalize;
	}

	public NativeObjectBase16(InitMode init)
	{
		_NativeInstance = null;
		_DeleteOnFinalize = true;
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
		// Matches only when obj is of this runtime type or a subtype, then compares the wrapped
		// addresses, so two wrappers over one native object are equal.
		if (GetType().IsInstanceOfType(obj))
		{
			GC.KeepAlive(this);
			return _NativeInstance == ((NativeObjectBase16)obj)._NativeInstance;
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

	~NativeObjectBase16()
	{
		Dispose(false);
	}

	public enum InitMode
	{
		Uninitialized = 0
	}
}
