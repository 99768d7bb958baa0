/*
 * Wraps native bounding-box-tree, precision and vertex-inspector objects in managed handles that
 * either own or borrow a raw pointer. Each base class keeps the pointer and a delete flag. Dispose
 * and the finalizer both go through ReleaseNativeInstance, which deletes only when the flag is set
 * and then nulls the pointer, so later calls find nothing to release. Equality and hashing use the
 * pointer value.
 */
using global::System;
using global::System.Collections;
using global::System.Collections.Generic;
using global::System.ComponentModel;
using global::System.Runtime.InteropServices;


namespace TELVIBEX.Occt
{

/// <summary>
/// Bounding box tree of shapes.
/// </summary>
public sealed unsafe class BRepBuilderAPI_BndBoxTree: NativeObjectHandle
{
	/// <summary>
	/// Takes the address of the caller's struct and passes false to the base, while the pointer
	/// overload passes true; the struct must stay at a fixed address while this wrapper uses it.
	/// </summary>
	public BRepBuilderAPI_BndBoxTree(ref global::BndBoxTreeNative nativeInstance): base((global::BndBoxTreeNative*)global::System.Runtime.CompilerServices.Unsafe.AsPointer(ref nativeInstance), false)
	{
	}
	
	public BRepBuilderAPI_BndBoxTree(global::BndBoxTreeNative* nativeInstance): base(nativeInstance, true)
	{
	}
	
	public new global::BndBoxTreeNative* NativeInstance { get { return (global::BndBoxTreeNative*)_NativeInstance; } }

	[return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)]
	public bool IsEmpty()
	{
		// Reads the 32-bit integer at byte offset 4 of the native object and reports empty when it
		// is zero; KeepAlive keeps the wrapper from being finalized during the read.
		bool ret__ = *(int*)((byte*)_NativeInstance + 4) == 0;
		global::System.GC.KeepAlive(this);
		return ret__;
	}
}

public abstract unsafe class BuilderApiBase: object, global::System.IDisposable
{
	protected global::BRepBuilderAPI* _NativeInstance;
	
	protected bool _DeleteOnFinalize;
	
	/// <summary>
	/// Hands the pointer to Module1.aiop and then clears it; a null pointer skips the call.
	/// </summary>
	protected virtual void DeleteInstance()
	{
		global::BRepBuilderAPI* d = _NativeInstance;
		if (d != null)
		{
			Module1.aiop(d);
			_NativeInstance = null;
		}
	}
	
	public BuilderApiBase(global::BRepBuilderAPI* instance, [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)] bool deleteOnFinalize): base()
	{
		_NativeInstance = null;
		_DeleteOnFinalize = true;
		_NativeInstance = instance;
		_DeleteOnFinalize = deleteOnFinalize;
	}
	
	~BuilderApiBase()
	{
		Dispose(false);
	}
	
	/// <summary>
	/// Returns early when the pointer is already null, deletes only if _DeleteOnFinalize is set,
	/// and then nulls the pointer, so a wrapper with the flag false just forgets a native object
	/// owned elsewhere.
	/// </summary>
	private void ReleaseNativeInstance()
	{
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
		// Matches only when obj is of this wrapper's runtime type or derived from it, and null
		// gives false; it then compares native addresses, so two wrappers around one object are
		// equal.
		if (this.GetType().IsInstanceOfType(obj))
		{
			ret__ = _NativeInstance == ((BuilderApiBase)obj)._NativeInstance;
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
		// Truncates the address to int without overflow checks; equal pointers give equal hashes,
		// matching Equals, and a released wrapper hashes to 0.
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
	
	/// <summary>
	/// Releasing and then suppressing finalization keeps the finalizer from releasing again; a
	/// repeated Dispose finds a null pointer and returns.
	/// </summary>
	public void Dispose()
	{
		Dispose(true);
		global::System.GC.SuppressFinalize(this);
		global::System.GC.KeepAlive(this);
	}
	
	public BuilderApiBase(InitMode init): base()
	{
		_NativeInstance = null;
		_DeleteOnFinalize = true;
	}
	
	public enum InitMode: int
	{
		Uninitialized = 0
	}
}

/// <summary>
/// Provides the precision value used by the BRepBuilderAPI algorithms.
/// </summary>
public sealed unsafe class BRepBuilderAPI: BuilderApiBase
{
	public BRepBuilderAPI(ref global::BRepBuilderAPI nativeInstance): base((global::BRepBuilderAPI*)global::System.Runtime.CompilerServices.Unsafe.AsPointer(ref nativeInstance), false)
	{
	}
	
	public BRepBuilderAPI(global::BRepBuilderAPI* nativeInstance): base(nativeInstance, true)
	{
	}
	
	public new global::BRepBuilderAPI* NativeInstance { get { return (global::BRepBuilderAPI*)_NativeInstance; } }

	/// <summary>
	/// returns saved system linear tolerance
	/// </summary>
	public static double Precision()
	{
		// Static, so no instance or KeepAlive is involved: the getter returns Module1.aksp(), and
		// the setter below forwards P to the one-argument aksp.
		return Module1.aksp();
	}
	
	/// <summary>
	/// sets system linear tolerance
	/// </summary>
	public static void Precision(double P)
	{
		Module1.aksp(P);
	}
}

public abstract unsafe class VertexInspectorBase: object, global::System.IDisposable
{
	protected global::BRepBuilderAPI_VertexInspector* _NativeInstance;
	
	protected bool _DeleteOnFinalize;
	
	protected virtual void DeleteInstance()
	{
		global::BRepBuilderAPI_VertexInspector* d = _NativeInstance;
		if (d != null)
		{
			global::BRepBuilderAPI_VertexInspector* a = d;
			// Module1.pyi runs on the object before Module1.delete receives it with 80u, because
			// the pointer must not be used after delete; it is then cleared.
			Module1.pyi(a);
			Module1.delete(a, 80u);
			_NativeInstance = null;
		}
	}
	
	public VertexInspectorBase(global::BRepBuilderAPI_VertexInspector* instance, [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)] bool deleteOnFinalize): base()
	{
		_NativeInstance = null;
		_DeleteOnFinalize = true;
		_NativeInstance = instance;
		_DeleteOnFinalize = deleteOnFinalize;
	}
	
	~VertexInspectorBase()
	{
		Dispose(false);
	}
	
	private void ReleaseNativeInstance()
	{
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
			ret__ = _NativeInstance == ((VertexInspectorBase)obj)._NativeInstance;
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
		Dispose(true);
		global::System.GC.SuppressFinalize(this);
		global::System.GC.KeepAlive(this);
	}
	
	public VertexInspectorBase(InitMode init): base()
	{
		_NativeInstance = null;
		_DeleteOnFinalize = true;
	}
	
	public enum InitMode: int
	{
		Uninitialized = 0
	}
}
}
