/*
 * Ties the lifetime of a native Extrema_ELPCOfLocateExtPC pointer to this managed wrapper. Both
 * Dispose and the finalizer end in ReleaseInstance. It calls DeleteInstance only if
 * _DeleteOnFinalize is set, and it clears the pointer in either case.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System;
namespace TELVIBEX.Occt;
public abstract class ElpcBase : IDisposable
{
	public enum InitMode
	{
		Uninitialized
	}

	protected unsafe global::Extrema_ELPCOfLocateExtPC* _NativeInstance;

	/// <summary>
	/// Set from the constructor argument; false means a release drops the pointer without calling
	/// DeleteInstance.
	/// </summary>
	protected bool _DeleteOnFinalize;

	/// <summary>
	/// Runs Module1.qxt and then Module1.aiop on the pointer; the null check and the reset keep a
	/// repeated call from reaching them again.
	/// </summary>
	protected virtual unsafe void DeleteInstance()
	{
		global::Extrema_ELPCOfLocateExtPC* nativeInstance;
		global::Extrema_ELPCOfLocateExtPC* nativeInstance2 = _NativeInstance;
		if (nativeInstance2 != null)
		{
			nativeInstance = nativeInstance2;
			Module1.qxt(nativeInstance);
			Module1.aiop(nativeInstance);
			_NativeInstance = null;
		}
	}

	public unsafe ElpcBase(global::Extrema_ELPCOfLocateExtPC* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
	{
		_NativeInstance = null;
		_DeleteOnFinalize = true;
		_NativeInstance = instance;
		_DeleteOnFinalize = deleteOnFinalize;
	}

	private unsafe void ReleaseInstance()
	{
		if (this != null && _NativeInstance != null)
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
		if (this != null && _NativeInstance != null)
		{
			return false;
		}
		return true;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public override unsafe bool Equals(object obj)
	{
		// Requires obj to have this object's runtime type or a type derived from it; a null obj
		// fails the test and gives false.
		if (GetType().IsInstanceOfType(obj))
		{
			GC.KeepAlive(this);
			return _NativeInstance == ((ElpcBase)obj)._NativeInstance;
		}
		return false;
	}

	public override unsafe int GetHashCode()
	{
		return (int)_NativeInstance;
	}

	protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
	{
		ReleaseInstance();
	}

	public void Dispose()
	{
		Dispose(disposing: true);
		GC.SuppressFinalize(this);
		GC.KeepAlive(this);
	}

	~ElpcBase()
	{
		Dispose(disposing: false);
	}

	public unsafe ElpcBase(InitMode init)
	{
		_NativeInstance = null;
		_DeleteOnFinalize = true;
	}
}
