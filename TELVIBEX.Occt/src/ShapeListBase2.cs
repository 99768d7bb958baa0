/*
 * Base for wrappers that hold a NativeShapeArray pointer and an ownership flag, both set by its
 * only constructor. Dispose and the finalizer both go through ReleaseNativeInstance. It calls
 * DeleteInstance only when the flag is set and nulls the pointer afterwards, so IsDisposed turns
 * true and repeated disposal does nothing more. Equality and hashing use the pointer address.
 */
using System;

namespace TELVIBEX.Occt;
public abstract partial class ShapeListBase2 : IDisposable
{
    protected unsafe NativeShapeArray* _NativeInstance;

    protected bool _DeleteOnFinalize;

	public unsafe ShapeListBase2(NativeShapeArray* instance, bool deleteOnFinalize)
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
			return _NativeInstance == ((ShapeListBase2)obj)._NativeInstance;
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

	~ShapeListBase2()
	{
		Dispose(disposing: false);
	}

	protected enum InitMode
	{
		Uninitialized
	}
}
