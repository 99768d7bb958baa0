using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

//
// Summary:
//     Base handle holding a pointer to a native animation progress structure.
public abstract class AnimationProgressBase : IDisposable
{
	//
	// Summary:
	//     Initialization modes of the handle.
	public enum InitMode
	{
		Uninitialized = 0
	}

	protected unsafe global::AIS_AnimationProgress* _NativeInstance;

	protected bool _DeleteOnFinalize;

	//
	// Summary:
	//     Deletes the native instance.
	protected virtual unsafe void DeleteInstance()
	{
		// Nulls the pointer too, so Dispose after a direct call does not delete twice.
		global::AIS_AnimationProgress* instance = _NativeInstance;
		if (instance != null)
		{
			// 24 bytes equals the three doubles AIS_AnimationProgress reads at offsets 0, 8 and
			// 16.
			Module1.delete(instance, 24u);
			_NativeInstance = null;
		}
	}

	//
	// Summary:
	//     Releases the native instance when the handle is disposed.
	//
	// Parameters:
	//   disposing:
	protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
	{
		// A repeat call finds a null pointer and does nothing.
		DeleteInstanceInternal();
	}

	//
	// Summary:
	//     Releases all resources used by this Handle.
	public void Dispose()
	{
		Dispose(disposing: true);
		GC.SuppressFinalize(this);
		GC.KeepAlive(this);
	}

	//
	// Summary:
	//     Releases the native instance when the handle is collected.
	~AnimationProgressBase()
	{
		Dispose(disposing: false);
	}

	//
	// Summary:
	//     Deletes the native instance if it is owned and releases the binding.
	private unsafe void DeleteInstanceInternal()
	{
		if (this != null && _NativeInstance != null)
		{
			if (_DeleteOnFinalize)
			{
				DeleteInstance();
			}
			// Cleared even when borrowed, so IsDisposed is true afterwards in both cases.
			_NativeInstance = null;
		}
	}

	//
	// Summary:
	//     This method checks handle's binding.
	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe bool IsDisposed()
	{
		// Also true for an InitMode handle whose pointer has not been set yet.
		return (this != null && _NativeInstance != null) ? false : true;
	}

	//
	// Summary:
	//     This function checks if two objects are equal.
	//
	// Parameters:
	//   obj:
	//     Specifies the reference object to compare with this instance
	[return: MarshalAs(UnmanagedType.U1)]
	public override unsafe bool Equals(object? obj)
	{
		// Equal when both wrap the same native address, whatever their ownership.
		if (GetType().IsInstanceOfType(obj))
		{
			GC.KeepAlive(this);
			return _NativeInstance == ((AnimationProgressBase)obj)._NativeInstance;
		}
		return false;
	}

	//
	// Summary:
	//     This function calculates the hash code of the given instance.
	public override unsafe int GetHashCode()
	{
		return (int)_NativeInstance;
	}

	//
	// Summary:
	//     Constructor from pointer to native instance.
	//
	// Parameters:
	//   instance:
	//     Pointer to native instance
	//
	//   deleteOnFinalize:
	//     If instance is owned then is deleted otherwise is just a reference
	public unsafe AnimationProgressBase(global::AIS_AnimationProgress* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
	{
		_NativeInstance = null;
		_DeleteOnFinalize = true;
		_NativeInstance = instance;
		// False leaves the structure alive when this handle is disposed.
		_DeleteOnFinalize = deleteOnFinalize;
	}

	//
	// Summary:
	//     Constructor for exclusive usage by a constructor of the agent, which sets its
	//     own instance.
	//
	// Parameters:
	//   init:
	//     Initialization mode
	public unsafe AnimationProgressBase(InitMode init)
	{
		_NativeInstance = null;
		_DeleteOnFinalize = true;
	}
}
