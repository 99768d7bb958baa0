/*
 * Holds a native BndLib_Add3dCurve pointer for a managed wrapper and releases it at most once,
 * through either Dispose or the finalizer.
 */
using global::System;
using global::System.Collections;
using global::System.Collections.Generic;
using global::System.ComponentModel;
using global::System.Runtime.InteropServices;


namespace TELVIBEX.Occt
{

public abstract unsafe class Curve3dBase: object, global::System.IDisposable
{
	protected global::BndLib_Add3dCurve* _NativeInstance;
	
	protected bool _DeleteOnFinalize;
	
	protected virtual void DeleteInstance()
	{
		global::BndLib_Add3dCurve* d = _NativeInstance;
		if (d != null)
		{
			// Module1.aiop receives the pointer, which is then cleared so that a repeated call
			// does nothing.
			Module1.aiop(d);
			_NativeInstance = null;
		}
	}
	
	/// <summary>
	/// Leaves no native object, so IsDisposed reports true until _NativeInstance is assigned.
	/// </summary>
	public Curve3dBase(InitMode init): base()
	{
		_NativeInstance = null;
		_DeleteOnFinalize = true;
	}
	
	public Curve3dBase(global::BndLib_Add3dCurve* instance, [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)] bool deleteOnFinalize): base()
	{
		_NativeInstance = null;
		_DeleteOnFinalize = true;
		_NativeInstance = instance;
		_DeleteOnFinalize = deleteOnFinalize;
	}
	
	~Curve3dBase()
	{
		Dispose(false);
	}
	
	private void ReleaseNativeInstance()
	{
		// Returning early on a null pointer makes a second release a no-op; when the flag is
		// false, the pointer is only dropped and the native object is not deleted.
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
			// Compares native addresses only when obj has this wrapper's runtime type or a subtype
			// of it.
			ret__ = _NativeInstance == ((Curve3dBase)obj)._NativeInstance;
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
		// Truncating the address without overflow checks keeps the hash consistent with the
		// pointer comparison in Equals.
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
