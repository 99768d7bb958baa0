using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using System.Runtime.CompilerServices;

namespace TELVIBEX.Occt;

public abstract partial class NativeCharacterArrayBase : IDisposable
{
	protected unsafe CharacterArrayData * _NativeInstance;
	protected bool _DeleteOnFinalize;

	/// <summary>
	/// The arguments always replace the defaults set first. The instance is deleted on release only
	/// when deleteOnFinalize is true.
	/// </summary>
	public unsafe NativeCharacterArrayBase (CharacterArrayData * instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
	{
		_NativeInstance = null;
		_DeleteOnFinalize = true;

		_NativeInstance = instance;
		_DeleteOnFinalize = deleteOnFinalize;
	}

	~NativeCharacterArrayBase ()
	{
		Dispose(false);
	}

	/// <summary>
	/// The pointer is cleared whether or not it was deleted, so a repeated Dispose or the finalizer
	/// finds nothing to release.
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
			return _NativeInstance == ((NativeCharacterArrayBase)obj)._NativeInstance;
		}

		return false;
	}

	public override unsafe int GetHashCode ()
	{
		// Uses the low 32 bits of the native address, so equal wrappers hash alike.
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

	public unsafe NativeCharacterArrayBase (InitMode init)
	{
		// Leaves the pointer null, so IsDisposed is true until a subclass sets it.
		_NativeInstance = null;
		_DeleteOnFinalize = true;
	}

	public enum InitMode {
		Uninitialized = 0,
	}
}
