/*
 * Manages the lifetime of a native BndLib_AddSurface pointer. Disposal and finalization share one
 * release path that deletes the object only when this wrapper owns it.
 */
using global::System;
using global::System.Collections;
using global::System.Collections.Generic;
using global::System.ComponentModel;
using global::System.Runtime.InteropServices;


namespace TELVIBEX.Occt
{

public abstract unsafe class SurfaceBase: object, global::System.IDisposable
{
	protected global::BndLib_AddSurface* _NativeInstance;
	
	protected bool _DeleteOnFinalize;
	
	protected virtual void DeleteInstance()
	{
		global::BndLib_AddSurface* d = _NativeInstance;
		if (d != null)
		{
			// Passes the pointer to Module1.aiop and then nulls it, so a later call skips
			// deletion.
			Module1.aiop(d);
			_NativeInstance = null;
		}
	}
	
	/// <summary>
	/// Creates a wrapper with no native object; it counts as disposed until a pointer is stored.
	/// </summary>
	public SurfaceBase(InitMode init): base()
	{
		_NativeInstance = null;
		_DeleteOnFinalize = true;
	}
	
	public SurfaceBase(global::BndLib_AddSurface* instance, [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)] bool deleteOnFinalize): base()
	{
		_NativeInstance = null;
		_DeleteOnFinalize = true;
		_NativeInstance = instance;
		_DeleteOnFinalize = deleteOnFinalize;
	}
	
	~SurfaceBase()
	{
		Dispose(false);
	}
	
	private void ReleaseNativeInstance()
	{
		// A null pointer means the object is already released, so the method returns; otherwise
		// deletion follows only when _DeleteOnFinalize is true.
		if ((this != null) && _NativeInstance != null)
		{
		}
		else
		{
			return;
		}
		if (_DeleteOnFinalize)
		{
			DeleteInstance();
		}
		_NativeInstance = null;
	}
	
	[return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)]
	public bool IsDisposed()
	{
		return (this == null) || (_NativeInstance == null);
	}
	
	[return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)]
	public override bool Equals(object obj)
	{
		bool ret__;
		if (this.GetType().IsInstanceOfType(obj))
		{
			// Identity is the native address, so separate wrappers of the same object are equal,
			// and a null obj gives false.
			ret__ = _NativeInstance == ((SurfaceBase)obj)._NativeInstance;
			global::System.GC.KeepAlive(this);
			return ret__;
		}
		else
		{
			return false;
		}
	}
	
	public override int GetHashCode()
	{
		return unchecked((int)(_NativeInstance));
	}
	
	protected virtual void Dispose([global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)] bool disposing)
	{
		if (disposing)
		{
			ReleaseNativeInstance();
		}
		else
		{
			ReleaseNativeInstance();
		}
	}
	
	public void Dispose()
	{
		// After this explicit release, SuppressFinalize keeps the finalizer from running the
		// release a second time.
		Dispose(true);
		global::System.GC.SuppressFinalize(this);
		global::System.GC.KeepAlive(this);
	}
	
	public enum InitMode: int
	{
		Uninitialized = 0
	}
}
}
