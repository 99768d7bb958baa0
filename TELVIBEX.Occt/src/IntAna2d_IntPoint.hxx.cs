/*
 * Wraps a native IntAna2d_IntPoint and exposes three reads of it. SecondIsImplicit and
 * ParamOnFirst read fields directly from the native object's memory at fixed byte offsets, while
 * ParamOnSecond calls Module1.ajea. The base class handles ownership and disposal like the other
 * wrappers: it calls Module1.aiop only when it owns the object, then nulls the pointer.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

unsafe public abstract class IntPointBase : IDisposable
{
	protected unsafe global::IntAna2d_IntPoint *_NativeInstance;
	protected bool _DeleteOnFinalize;

	protected virtual void DeleteInstance ()
	{
		global::IntAna2d_IntPoint * ___ptrToDelete = _NativeInstance;
		if (___ptrToDelete is not null) {
			Module1.aiop ((void*)___ptrToDelete);
			_NativeInstance = null;
		}
	}

	#nullable enable
	public IntPointBase (global::IntAna2d_IntPoint * instance, [MarshalAs (UnmanagedType.I1)] bool deleteOnFinalize)
	{
		_NativeInstance = null;
		_DeleteOnFinalize = true;
		this._NativeInstance = instance;
		this._DeleteOnFinalize = deleteOnFinalize;
	}

	public unsafe IntPointBase (InitMode init)
	{
		_NativeInstance = null;
		_DeleteOnFinalize = true;
	}
	#nullable restore

	~IntPointBase ()
	{
		Dispose_OcctFinalizer ();
	}

	private void Dispose_OcctFinalizer ()
	{
		Dispose_OcctFinalizer_Actual ();
	}

	private unsafe void Dispose_OcctFinalizer_Actual ()
	{
		// Runs the delete at most once, because the pointer is nulled here and again inside
		// DeleteInstance.
		if ((this is not null && this._NativeInstance is not null) ? true : false) {
			if (_DeleteOnFinalize) {
				DeleteInstance ();
			}
			_NativeInstance = null;
		}
	}

	[return: MarshalAs (UnmanagedType.I1)]
	public unsafe bool IsDisposed ()
	{
		return (this is not null && this._NativeInstance is not null) ? false : true;
	}

	[return: MarshalAs (UnmanagedType.I1)]
	public override unsafe bool Equals(object obj)
	{
		if (base.GetType().IsInstanceOfType (obj)) {
				GC.KeepAlive (this);
			return ((nint)_NativeInstance == (nint)((IntPointBase)obj)._NativeInstance) ? true : false;
		}
		return false;
	}

	public override unsafe int GetHashCode ()
	{
		// Truncates the address to int; only consistency with Equals matters, not uniqueness.
		return (int)(nint)_NativeInstance;
	}

	protected virtual void Dispose ([MarshalAs (UnmanagedType.I1)] bool disposing)
	{
		if (disposing) {
			Dispose_OcctFinalizer_Actual ();
		} else {
			Dispose_OcctFinalizer_Actual ();
		}
	}

	public void Dispose ()
	{
		Dispose (true);
		GC.SuppressFinalize (this);
		GC.KeepAlive (this);
	}

	#nullable enable
	public enum InitMode { Uninitialized };
	#nullable restore

} // class IntPointBase



#nullable enable
unsafe public sealed class IntAna2d_IntPoint : IntPointBase
{
	/// <summary>
	/// Non-owning form; use the two-argument constructor with true to have disposal release the
	/// native point.
	/// </summary>
	public IntAna2d_IntPoint (global::IntAna2d_IntPoint * nativeInstance) : base (nativeInstance, false)
	{
	}
	public IntAna2d_IntPoint (global::IntAna2d_IntPoint * nativeInstance, [MarshalAs (UnmanagedType.I1)] bool deleteOnFinalize) : base (nativeInstance, deleteOnFinalize)
	{
	}
	public global::IntAna2d_IntPoint * NativeInstance {
		get {
			return _NativeInstance;
		}
	}

	[return: MarshalAs (UnmanagedType.I1)]
	public bool SecondIsImplicit ()
	{
		// Reads one byte at offset 40 of the native object and treats any nonzero value as true.
		// The result is only right if the native layout keeps that field at that offset.
		var __ret = *(byte *)((nint)_NativeInstance + 40) != 0;
		GC.KeepAlive (this);
		return __ret;
	}

	public double ParamOnFirst ()
	{
		// Reads the 8-byte double at offset 8 directly; for an object at address 0x1000 the value
		// comes from 0x1008.
		var __ret = *(double *)((nint)_NativeInstance + 8);
		GC.KeepAlive (this);
		return __ret;
	}

	public double ParamOnSecond ()
	{
		// Unlike ParamOnFirst, this value comes from a native call rather than a raw field read.
		var __ret = Module1.ajea ((global::IntAna2d_IntPoint*)_NativeInstance);
		GC.KeepAlive (this);
		return __ret;
	}

} // class IntAna2d_IntPoint
#nullable restore
