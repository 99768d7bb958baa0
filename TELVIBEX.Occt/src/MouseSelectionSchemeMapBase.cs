using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

//
// Summary:
//     Base handle holding a pointer to a native mouse selection scheme map.
public abstract partial class MouseSelectionSchemeMapBase : IDisposable
{
	//
	// Summary:
	//     Initialization modes of the handle.
	public enum InitMode
	{
		Uninitialized = 0
	}

	protected unsafe NativeMouseSelectionSchemeMap* _NativeInstance;

	protected bool _DeleteOnFinalize;

	//
	// Summary:
	//     Releases the native instance when the handle is disposed.
	//
	// Parameters:
	//   disposing:
	protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
	{
		// A second Dispose finds the pointer null and does nothing.
		DeleteInstanceInternal();
	}

	//
	// Summary:
	//     Releases all resources used by this Handle.
	public void Dispose()
	{
		Dispose(disposing: true);
		// No finalizer run is needed after the release above.
		GC.SuppressFinalize(this);
		GC.KeepAlive(this);
	}
	~MouseSelectionSchemeMapBase()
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
			// Reset for owned and borrowed maps alike, so IsDisposed reports true afterwards.
			_NativeInstance = null;
		}
	}

	//
	// Summary:
	//     This method checks handle's binding.
	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe bool IsDisposed()
	{
		// Also true for an InitMode handle whose derived constructor has not yet set a pointer.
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
		// Compares native addresses only; ownership does not affect equality.
		if (GetType().IsInstanceOfType(obj))
		{
			GC.KeepAlive(this);
			return _NativeInstance == ((MouseSelectionSchemeMapBase)obj)._NativeInstance;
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
	public unsafe MouseSelectionSchemeMapBase(NativeMouseSelectionSchemeMap* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
	{
		_NativeInstance = null;
		_DeleteOnFinalize = true;
		_NativeInstance = instance;
		// With false this handle never hands the map to DeleteInstance.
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
	public unsafe MouseSelectionSchemeMapBase(InitMode init)
	{
		_NativeInstance = null;
		// Ownership defaults to true for whatever instance a derived constructor assigns.
		_DeleteOnFinalize = true;
	}
}
