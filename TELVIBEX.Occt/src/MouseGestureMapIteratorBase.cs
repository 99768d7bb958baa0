using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

//
// Summary:
//     Base handle holding a pointer to a native mouse gesture map iterator.
public abstract class MouseGestureMapIteratorBase : IDisposable
{
	//
	// Summary:
	//     Initialization modes of the handle.
	public enum InitMode
	{
		Uninitialized = 0
	}

	protected unsafe NativeMouseGestureMap.Iterator* _NativeInstance;

	protected bool _DeleteOnFinalize;

	//
	// Summary:
	//     Deletes the native instance.
	protected virtual unsafe void DeleteInstance()
	{
		// Also nulls the pointer, so calling this and then Dispose never deletes twice.
		NativeMouseGestureMap.Iterator* instance = _NativeInstance;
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
		// Later calls find a null pointer and return.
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
	~MouseGestureMapIteratorBase()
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
			// Dropped even for a borrowed iterator; only owned ones reach DeleteInstance.
			_NativeInstance = null;
		}
	}

	//
	// Summary:
	//     This method checks handle's binding.
	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe bool IsDisposed()
	{
		// A handle made with InitMode reads as disposed until its pointer is set.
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
		// Equality is by native address; a null obj or one of an unrelated type is never equal.
		if (GetType().IsInstanceOfType(obj))
		{
			GC.KeepAlive(this);
			return _NativeInstance == ((MouseGestureMapIteratorBase)obj)._NativeInstance;
		}
		return false;
	}

	//
	// Summary:
	//     This function calculates the hash code of the given instance.
	public override unsafe int GetHashCode()
	{
		// Uses the same address as Equals, keeping equal handles' hashes equal.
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
	public unsafe MouseGestureMapIteratorBase(NativeMouseGestureMap.Iterator* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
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
	public unsafe MouseGestureMapIteratorBase(InitMode init)
	{
		// Starts as owner, so a pointer set later by a derived constructor is deleted on dispose.
		_NativeInstance = null;
		_DeleteOnFinalize = true;
	}
}
