using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

//
// Summary:
//     Base handle holding a pointer to a native map iterator instance.
public abstract class NativeIteratorHandle3 : IDisposable
{
	//
	// Summary:
	//     Initialization modes of the handle.
	public enum InitMode
	{
		Uninitialized = 0
	}

	protected unsafe NativeBaseMap.Iterator* _NativeInstance;

	protected bool _DeleteOnFinalize;

	//
	// Summary:
	//     Deletes the native instance.
	protected virtual unsafe void DeleteInstance()
	{
		// Clears the pointer itself too, so a direct call followed by Dispose frees only once.
		NativeBaseMap.Iterator* instance = _NativeInstance;
		if (instance != null)
		{
			Module1.delete(instance, 16u);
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
		DeleteInstanceInternal();
	}

	//
	// Summary:
	//     Releases all resources used by this Handle.
	public void Dispose()
	{
		Dispose(disposing: true);
		// Release has already happened above, so no finalizer run is needed.
		GC.SuppressFinalize(this);
		GC.KeepAlive(this);
	}
	~NativeIteratorHandle3()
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
			// Cleared even when not owned, so the handle counts as disposed after Dispose either
			// way.
			_NativeInstance = null;
		}
	}

	//
	// Summary:
	//     This method checks handle's binding.
	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe bool IsDisposed()
	{
		// Also true for a handle built with InitMode until a derived constructor sets the pointer.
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
		// Identity is the native address: two wrappers of one object are equal whatever their
		// ownership.
		if (GetType().IsInstanceOfType(obj))
		{
			GC.KeepAlive(this);
			return _NativeInstance == ((NativeIteratorHandle3)obj)._NativeInstance;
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
	public unsafe NativeIteratorHandle3(NativeBaseMap.Iterator* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
	{
		_NativeInstance = null;
		_DeleteOnFinalize = true;
		_NativeInstance = instance;
		// With false, Dispose drops the pointer and leaves the native iterator alive.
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
	public unsafe NativeIteratorHandle3(InitMode init)
	{
		_NativeInstance = null;
		_DeleteOnFinalize = true;
	}
}
