/*
 * Holds a pointer to a native GeomConvert together with a flag saying whether this wrapper owns
 * it. Explicit Dispose and the finalizer both funnel into ReleaseNativeInstance. That method frees
 * the object through Module1.aiop only when the wrapper owns it, and always clears the pointer.
 * Two wrappers are equal when they hold the same pointer.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public abstract class ConvertBase : IDisposable
{
	protected unsafe global::GeomConvert* _NativeInstance;

	protected bool _DeleteOnFinalize;

	public unsafe ConvertBase(global::GeomConvert* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
	{
		_NativeInstance = instance;
		_DeleteOnFinalize = deleteOnFinalize;
	}

	/// <summary>
	/// Creates a wrapper with no native object that owns whatever a subclass later assigns;
	/// IsDisposed is true until then.
	/// </summary>
	public unsafe ConvertBase(InitMode init)
	{
		_NativeInstance = null;
		_DeleteOnFinalize = true;
	}

	~ConvertBase()
	{
		Dispose(false);
	}

	protected virtual unsafe void DeleteInstance()
	{
		global::GeomConvert* instance = _NativeInstance;
		if (instance != null)
		{
			// Unlike the curve and surface bases, nothing at an offset inside the instance is
			// handled first; the instance alone goes to Module1.aiop.
			Module1.aiop(instance);
			_NativeInstance = null;
		}
	}

	private unsafe void ReleaseNativeInstance()
	{
		// A null pointer means already released or never set, so repeated calls do nothing.
		if (_NativeInstance != null)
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
		return _NativeInstance == null;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public override unsafe bool Equals(object obj)
	{
		if (GetType().IsInstanceOfType(obj))
		{
			GC.KeepAlive(this);
			return _NativeInstance == ((ConvertBase)obj)._NativeInstance;
		}
		return false;
	}

	public override unsafe int GetHashCode()
	{
		// The cast keeps only the low 32 bits of the pointer on 64-bit, so distinct instances can
		// share a hash while Equals still compares full pointers; a disposed wrapper hashes to 0.
		return (int)(nint)_NativeInstance;
	}

	protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
	{
		ReleaseNativeInstance();
	}

	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
		// Keeps the wrapper reachable until release and SuppressFinalize have both run.
		GC.KeepAlive(this);
	}

	public enum InitMode
	{
		Uninitialized = 0
	}
}
