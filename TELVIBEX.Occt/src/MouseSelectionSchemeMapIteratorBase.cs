using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

//
// Summary:
//     Base handle holding a pointer to a native mouse selection scheme map iterator.
public abstract class MouseSelectionSchemeMapIteratorBase : IDisposable
{
	//
	// Summary:
	//     Initialization modes of the handle.
	public enum InitMode
	{
		Uninitialized = 0
	}

	protected unsafe NativeMouseSelectionSchemeMap.Iterator* _NativeInstance;

	protected bool _DeleteOnFinalize;

	//
	// Summary:
	//     Deletes the native instance.
	protected virtual unsafe void DeleteInstance()
	{
		// Nulls the pointer here as well, so a later Dispose does not delete the iterator again.
		NativeMouseSelectionSchemeMap.Iterator* instance = _NativeInstance;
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
		// Later calls see a null pointer and return without deleting.
		DeleteInstanceInternal();
	}

	//
	// Summary:
	//     Releases all resources used by this Handle.
	public void Dispose()
	{
		Dispose(disposing: true);
		// The native iterator is already released, so no finalizer run is needed.
		GC.SuppressFinalize(this);
		GC.KeepAlive(this);
	}
	~MouseSelectionSchemeMapIteratorBase()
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
			// Dropped even when borrowed; only an owned iterator is passed to DeleteInstance.
			_NativeInstance = null;
		}
	}

	//
	// Summary:
	//     This method checks handle's binding.
	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe bool IsDisposed()
	{
		// An InitMode handle reads as disposed until a derived constructor sets its pointer.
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
		// A null obj or one outside this runtime type compares unequal; otherwise native addresses
		// decide.
		if (GetType().IsInstanceOfType(obj))
		{
			GC.KeepAlive(this);
			return _NativeInstance == ((MouseSelectionSchemeMapIteratorBase)obj)._NativeInstance;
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
	public unsafe MouseSelectionSchemeMapIteratorBase(NativeMouseSelectionSchemeMap.Iterator* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
	{
		_NativeInstance = null;
		_DeleteOnFinalize = true;
		_NativeInstance = instance;
		// With false, Dispose leaves the native iterator alive and only forgets it.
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
	public unsafe MouseSelectionSchemeMapIteratorBase(InitMode init)
	{
		_NativeInstance = null;
		_DeleteOnFinalize = true;
	}
}
