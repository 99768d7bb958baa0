using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using System.Runtime.CompilerServices;

namespace TELVIBEX.Occt;

public abstract partial class NativeExtendedStringArrayBase : IDisposable
{
	protected unsafe ExtendedStringArrayData * _NativeInstance;
	protected bool _DeleteOnFinalize;

	/// <summary>
	/// Both fields end up holding the arguments. Only a true deleteOnFinalize makes release delete
	/// the instance.
	/// </summary>
	public unsafe NativeExtendedStringArrayBase (ExtendedStringArrayData * instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
	{
		_NativeInstance = null;
		_DeleteOnFinalize = true;

		_NativeInstance = instance;
		_DeleteOnFinalize = deleteOnFinalize;
	}

	~NativeExtendedStringArrayBase ()
	{
		Dispose(false);
	}

	/// <summary>
	/// Nulling the pointer after an optional delete makes a second Dispose or the finalizer do
	/// nothing.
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
			return _NativeInstance == ((NativeExtendedStringArrayBase)obj)._NativeInstance;
		}

		return false;
	}

	public override unsafe int GetHashCode ()
	{
		// The low 32 bits of the address, so wrappers that share an instance share a hash.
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

	public unsafe NativeExtendedStringArrayBase (InitMode init)
	{
		// With the pointer left null, IsDisposed reports true until a subclass assigns an
		// instance.
		_NativeInstance = null;
		_DeleteOnFinalize = true;
	}

	public enum InitMode {
		Uninitialized = 0,
	}
}
