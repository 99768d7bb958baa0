/*
 * Base for IntCurvesFace_ShapeIntersector wrappers that stores the native pointer and whether
 * disposal deletes it. Dispose and the finalizer both call ReleaseNativeInstance, which calls
 * DeleteInstance only for owning wrappers and then nulls the pointer, so a second release does
 * nothing. Equality needs obj to be of this wrapper's type and hold the same address, and the hash
 * comes from that address.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;
public abstract partial class ShapeIntersectorBase : IDisposable
{
    /// <summary>
    /// Typed as the derived native type and private protected, so subclasses use it without casts.
    /// </summary>
    private protected unsafe global::IntCurvesFace_ShapeIntersector* _NativeInstance;

    protected bool _DeleteOnFinalize;

	internal unsafe ShapeIntersectorBase(global::IntCurvesFace_ShapeIntersector* instance, bool deleteOnFinalize)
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
			return _NativeInstance == ((ShapeIntersectorBase)obj)._NativeInstance;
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

	~ShapeIntersectorBase()
	{
		Dispose(disposing: false);
	}

	public enum InitMode
	{
		Uninitialized
	}

	public unsafe ShapeIntersectorBase(InitMode init)
	{
		_NativeInstance = null;
		_DeleteOnFinalize = true;
	}
}
