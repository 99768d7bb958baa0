using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using System.Runtime.CompilerServices;

namespace TELVIBEX.Occt;

public abstract partial class NativeBoundedBase : IDisposable
{
	protected unsafe IntegerArrayData * _NativeInstance;
	protected bool _DeleteOnFinalize;

	/// <summary>
	/// The arguments always replace the defaults. Release deletes the instance only if
	/// deleteOnFinalize is true.
	/// </summary>
	public unsafe NativeBoundedBase (IntegerArrayData * instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
	{
		_NativeInstance = null;
		_DeleteOnFinalize = true;

		_NativeInstance = instance;
		_DeleteOnFinalize = deleteOnFinalize;
	}

	~NativeBoundedBase ()
	{
		Dispose(false);
	}

	/// <summary>
	/// The pointer is cleared with or without deletion, so repeated Dispose calls and the finalizer
	/// become no-ops.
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
			return _NativeInstance == ((NativeBoundedBase)obj)._NativeInstance;
		}

		return false;
	}

	public override unsafe int GetHashCode ()
	{
		// Truncates the address to 32 bits, so wrappers equal by pointer get equal hashes.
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

	public unsafe NativeBoundedBase (InitMode init)
	{
		// The pointer stays null, so IsDisposed is true until a subclass assigns one.
		_NativeInstance = null;
		_DeleteOnFinalize = true;
	}

	public enum InitMode {
		Uninitialized = 0,
	}
}
