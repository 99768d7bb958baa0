using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

//
// Summary:
//     Base handle holding a pointer to a native mouse gesture map.
public abstract partial class MouseGestureMapBase : IDisposable
{
	//
	// Summary:
	//     Initialization modes of the handle.
	public enum InitMode
	{
		Uninitialized = 0
	}

	protected unsafe NativeMouseGestureMap* _NativeInstance;

	protected bool _DeleteOnFinalize;

	//
	// Summary:
	//     Releases the native instance when the handle is disposed.
	//
	// Parameters:
	//   disposing:
	protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
	{
		// Repeat calls are no-ops, since the pointer is null after the first one.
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
	~MouseGestureMapBase()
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
			// Cleared whether or not the map was owned, so IsDisposed turns true either way.
			_NativeInstance = null;
		}
	}

	//
	// Summary:
	//     This method checks handle's binding.
	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe bool IsDisposed()
	{
		// True as well for a handle from the InitMode constructor before a pointer is assigned.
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
		// Two wrappers over the same native map are equal, regardless of ownership.
		if (GetType().IsInstanceOfType(obj))
		{
			GC.KeepAlive(this);
			return _NativeInstance == ((MouseGestureMapBase)obj)._NativeInstance;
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
	public unsafe MouseGestureMapBase(NativeMouseGestureMap* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
	{
		_NativeInstance = null;
		_DeleteOnFinalize = true;
		_NativeInstance = instance;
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
	public unsafe MouseGestureMapBase(InitMode init)
	{
		// The owning flag starts true, so an instance a derived constructor assigns is handed to
		// DeleteInstance on dispose unless the flag is reset.
		_NativeInstance = null;
		_DeleteOnFinalize = true;
	}
}
