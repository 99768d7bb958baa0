using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using System.Runtime.CompilerServices;

namespace TELVIBEX.Occt;

public abstract partial class NativeMapBase8 : IDisposable
{
	protected unsafe NativeExtendedStringArray * _NativeInstance;
	protected bool _DeleteOnFinalize;

	/// <summary>
	/// Whether the instance is deleted on release depends only on deleteOnFinalize. The defaults
	/// above are overwritten.
	/// </summary>
	public unsafe NativeMapBase8 (NativeExtendedStringArray * instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
	{
		_NativeInstance = null;
		_DeleteOnFinalize = true;

		_NativeInstance = instance;
		_DeleteOnFinalize = deleteOnFinalize;
	}

	~NativeMapBase8 ()
	{
		Dispose(false);
	}

	/// <summary>
	/// The pointer is reset even when nothing is deleted, so any later Dispose or the finalizer
	/// returns at once.
	/// </summary>
	unsafe void ReleaseNative () {
		if (this != null && _NativeInstance != null) {
			if (_DeleteOnFinalize) {
				DeleteInstance();
			}

			_NativeInstance = null;
		}
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe bool IsDisposed ()
	{
		return this == null || _NativeInstance == null;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public override unsafe bool Equals(object obj)
	{
		if (GetType().IsInstanceOfType(obj)) {
			GC.KeepAlive(this);
			return _NativeInstance == ((NativeMapBase8)obj)._NativeInstance;
		}

		return false;
	}

	public override unsafe int GetHashCode ()
	{
		// The pointer truncated to 32 bits, matching the identity test in Equals.
		return unchecked((int) (long) _NativeInstance);
	}

	protected virtual void Dispose ([MarshalAs(UnmanagedType.U1)] bool isDisposing)
	{
		ReleaseNative();
	}

	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
		GC.KeepAlive(this);
	}

	//
	// This abstract class may not contain a parameterless constructor, because
	// the respective constructors of this classes' subclasses may decide to
	// initialize native instance memory in a different way, for example using
	// only a single 'new' native operator.
	//

	protected enum InitMode
	{
		Uninitialized = 0,
	}
}
