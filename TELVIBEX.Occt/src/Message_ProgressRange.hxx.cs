/*
 * Wraps a native Message_ProgressRange and exposes a break query, its negation and a close
 * operation. The base class releases an owned native object in two steps, Module1.lvb and then
 * Module1.delete, and then nulls the pointer. The same lvb call that Close makes therefore also
 * runs before the memory is released. Dispose and the finalizer share one path, and non-owning
 * wrappers only drop the pointer.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

unsafe public abstract class ProgressRangeBase : IDisposable
{
	protected unsafe global::Message_ProgressRange *_NativeInstance;
	/// <summary>
	/// Only when true does disposal run the lvb-then-delete sequence.
	/// </summary>
	protected bool _DeleteOnFinalize;

	protected virtual void DeleteInstance ()
	{
		global::Message_ProgressRange * ___ptrToDelete;
		global::Message_ProgressRange * __local__NativeInstance = _NativeInstance;
		if (__local__NativeInstance is not null) {
			___ptrToDelete = __local__NativeInstance;
			// lvb must run before the memory is freed; reversing the two calls would hand freed
			// memory to lvb.
			Module1.lvb (___ptrToDelete);
			Module1.delete ((void*)___ptrToDelete, (uint)32);
			_NativeInstance = null;
		}
	}

	#nullable enable
	public ProgressRangeBase (global::Message_ProgressRange * instance, [MarshalAs (UnmanagedType.I1)] bool deleteOnFinalize)
	{
		_NativeInstance = null;
		_DeleteOnFinalize = true;
		this._NativeInstance = instance;
		this._DeleteOnFinalize = deleteOnFinalize;
	}

	~ProgressRangeBase ()
	{
		Dispose_OcctFinalizer ();
	}

	private void Dispose_OcctFinalizer ()
	{
		Dispose_OcctFinalizer_Actual ();
	}

	private unsafe void Dispose_OcctFinalizer_Actual ()
	{
		// Shared by Dispose and finalizer; the null check makes repeated disposal do nothing.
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
			return ((nint)_NativeInstance == (nint)((ProgressRangeBase)obj)._NativeInstance) ? true : false;
		}
		return false;
	}

	public override unsafe int GetHashCode ()
	{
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

	/// <summary>
	/// Starts empty with ownership on, so IsDisposed is true until a pointer is assigned.
	/// </summary>
	public unsafe ProgressRangeBase (InitMode init)
	{
		_NativeInstance = null;
		_DeleteOnFinalize = true;
	}
	#nullable restore

} // class ProgressRangeBase



#nullable enable
unsafe public sealed class Message_ProgressRange : ProgressRangeBase
{
	/// <summary>
	/// Non-owning: disposing runs neither lvb nor delete on this native object.
	/// </summary>
	public Message_ProgressRange (global::Message_ProgressRange * nativeInstance) : base (nativeInstance, false)
	{
	}
	public Message_ProgressRange (global::Message_ProgressRange * nativeInstance, [MarshalAs (UnmanagedType.I1)] bool deleteOnFinalize) : base (nativeInstance, deleteOnFinalize)
	{
	}
	public global::Message_ProgressRange * NativeInstance {
		get {
			return _NativeInstance;
		}
	}

	[return: MarshalAs (UnmanagedType.I1)]
	public bool UserBreak ()
	{
		var __ret = Module1.mbi ((global::Message_ProgressRange*)_NativeInstance);
		GC.KeepAlive (this);
		return __ret;
	}

	[return: MarshalAs (UnmanagedType.I1)]
	public bool More ()
	{
		// Calls the same Module1.mbi as UserBreak and negates it, so More is true exactly when
		// UserBreak would return false.
		var __ret = !Module1.mbi ((global::Message_ProgressRange*)_NativeInstance);
		GC.KeepAlive (this);
		return __ret;
	}

	public void Close ()
	{
		// This is the same call DeleteInstance makes before freeing, so on an owned wrapper it
		// runs again when the wrapper is disposed.
		Module1.lvb ((global::Message_ProgressRange*)_NativeInstance);
		GC.KeepAlive (this);
	}

} // class Message_ProgressRange
#nullable restore
