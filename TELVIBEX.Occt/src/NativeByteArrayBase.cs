using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using System.Runtime.CompilerServices;

namespace TELVIBEX.Occt;

public abstract partial class NativeByteArrayBase : IDisposable
{
	protected unsafe NativeByteArray * _NativeInstance;
	protected bool _DeleteOnFinalize;

	/// <summary>
	/// Ownership follows deleteOnFinalize alone. The defaults set just above are always overwritten
	/// by the arguments.
	/// </summary>
	public unsafe NativeByteArrayBase (NativeByteArray * instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
	{
		_NativeInstance = null;
		_DeleteOnFinalize = true;

		_NativeInstance = instance;
		_DeleteOnFinalize = deleteOnFinalize;
	}

	~NativeByteArrayBase ()
	{
		Dispose(false);
	}

	/// <summary>
	/// The pointer is cleared even when the memory is not deleted, so a second Dispose or a later
	/// finalizer does nothing.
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
			return _NativeInstance == ((NativeByteArrayBase)obj)._NativeInstance;
		}

		return false;
	}

	public override unsafe int GetHashCode ()
	{
		// The low 32 bits of the native address, so wrappers that compare equal also share a hash.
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

	public unsafe NativeByteArrayBase (InitMode init)
	{
		// The pointer stays null, so IsDisposed reports true until a subclass assigns an instance.
		_NativeInstance = null;
		_DeleteOnFinalize = true;
	}

	public enum InitMode {
		Uninitialized = 0,
	}
}
