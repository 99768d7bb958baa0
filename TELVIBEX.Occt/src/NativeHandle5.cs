using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

//
// Summary:
//     Base handle holding a pointer to a native map instance.
public abstract partial class NativeHandle5 : IDisposable
{
	//
	// Summary:
	//     Initialization modes of the handle.
	public enum InitMode
	{
		/// <summary>
		/// The InitMode constructor never reads this value.
		/// </summary>
		Uninitialized = 0
	}

	/// <summary>
	/// Null means unbound; IsDisposed, Equals and GetHashCode all work from this address.
	/// </summary>
	protected unsafe NativeBaseMap* _NativeInstance;

	/// <summary>
	/// When false the handle only borrows the native object, and disposing just drops the pointer.
	/// </summary>
	protected bool _DeleteOnFinalize;

	//
	// Summary:
	//     NOTE: You should ALWAYS call the base class' Dispose method in the sealed function
	//     which overrides this method (a good way is to write code between a try...finally
	//     block) so that base classes can clean themselves up properly.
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
		GC.SuppressFinalize(this);
		GC.KeepAlive(this);
	}
	~NativeHandle5()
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
			// Cleared for borrowed instances too, so IsDisposed reports true whether or not memory
			// was freed.
			_NativeInstance = null;
		}
	}

	//
	// Summary:
	//     This method checks handle's binding.
	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe bool IsDisposed()
	{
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
		// A null obj, or one that is not this runtime type or a subtype of it, compares unequal.
		if (GetType().IsInstanceOfType(obj))
		{
			GC.KeepAlive(this);
			return _NativeInstance == ((NativeHandle5)obj)._NativeInstance;
		}
		return false;
	}

	//
	// Summary:
	//     This function calculates the hash code of the given instance.
	public override unsafe int GetHashCode()
	{
		// Hashes the same address Equals compares, so equal handles hash alike.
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
	public unsafe NativeHandle5(NativeBaseMap* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
	{
		_NativeInstance = null;
		_DeleteOnFinalize = true;
		_NativeInstance = instance;
		_DeleteOnFinalize = deleteOnFinalize;
	}

	//
	// Summary:
	//     This scheme of constructor guarantees that memory of managed heap allocated
	//     for this handle has 0 signature.
	//
	// Parameters:
	//   init:
	//     This scheme of initialization is for exclusive usage by a constructor of the
	//     agent. When the value of init is equal to Uninitialized, no additional processing
	//     takes place. It is expected that the agent will set its own instance in the constructor.
	public unsafe NativeHandle5(InitMode init)
	{
		_NativeInstance = null;
		_DeleteOnFinalize = true;
	}
}
