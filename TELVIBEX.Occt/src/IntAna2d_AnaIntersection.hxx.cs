/*
 * Wraps a native IntAna2d_AnaIntersection and exposes its Perform overloads and result queries.
 * The base class holds the pointer and an ownership flag. When ownership was given, it hands the
 * pointer to Module1.aiop and clears the field, on Dispose or on finalization. Each Perform
 * overload passes the native pointers of this object and of its two arguments to Module1.ajds. The
 * query methods read from the same native object that every Perform overload receives, with IsDone
 * reading memory directly and the others calling into Module1.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

unsafe public abstract class AnaIntersectionBase : IDisposable
{
	protected unsafe global::IntAna2d_AnaIntersection *_NativeInstance;
	/// <summary>
	/// True makes this wrapper responsible for the native object; false means disposal just drops
	/// the pointer.
	/// </summary>
	protected bool _DeleteOnFinalize;

	protected virtual void DeleteInstance ()
	{
		global::IntAna2d_AnaIntersection * ___ptrToDelete = _NativeInstance;
		if (___ptrToDelete is not null) {
			// Clearing the field right after the call stops a second DeleteInstance from passing
			// the same pointer again.
			Module1.aiop ((void*)___ptrToDelete);
			_NativeInstance = null;
		}
	}

	#nullable enable
	public AnaIntersectionBase (global::IntAna2d_AnaIntersection * instance, [MarshalAs (UnmanagedType.I1)] bool deleteOnFinalize)
	{
		_NativeInstance = null;
		_DeleteOnFinalize = true;
		this._NativeInstance = instance;
		this._DeleteOnFinalize = deleteOnFinalize;
	}

	public unsafe AnaIntersectionBase (InitMode init)
	{
		_NativeInstance = null;
		_DeleteOnFinalize = true;
	}
	#nullable restore

	~AnaIntersectionBase ()
	{
		Dispose_OcctFinalizer ();
	}

	private void Dispose_OcctFinalizer ()
	{
		Dispose_OcctFinalizer_Actual ();
	}

	private unsafe void Dispose_OcctFinalizer_Actual ()
	{
		// Shared by Dispose and the finalizer; once the pointer is null every later call does
		// nothing, so disposing twice has no further effect.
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
		// Also true for a wrapper built with InitMode.Uninitialized, which never received a
		// pointer.
		return (this is not null && this._NativeInstance is not null) ? false : true;
	}

	[return: MarshalAs (UnmanagedType.I1)]
	public override unsafe bool Equals(object obj)
	{
		if (base.GetType().IsInstanceOfType (obj)) {
				GC.KeepAlive (this);
			// The cast cannot fail here because IsInstanceOfType already confirmed obj is of this
			// runtime type or derived from it.
			return ((nint)_NativeInstance == (nint)((AnaIntersectionBase)obj)._NativeInstance) ? true : false;
		}
		return false;
	}

	public override unsafe int GetHashCode ()
	{
		return (int)(nint)_NativeInstance;
	}

	protected virtual void Dispose ([MarshalAs (UnmanagedType.I1)] bool disposing)
	{
		// Both branches take the same path, so the value of disposing does not change what
		// happens.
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

} // class AnaIntersectionBase



#nullable enable
unsafe public sealed class IntAna2d_AnaIntersection : AnaIntersectionBase
{
	/// <summary>
	/// Non-owning: the native object outlives this wrapper unless the two-argument constructor is
	/// used with true.
	/// </summary>
	public IntAna2d_AnaIntersection (global::IntAna2d_AnaIntersection * nativeInstance) : base (nativeInstance, false)
	{
	}
	public IntAna2d_AnaIntersection (global::IntAna2d_AnaIntersection * nativeInstance, [MarshalAs (UnmanagedType.I1)] bool deleteOnFinalize) : base (nativeInstance, deleteOnFinalize)
	{
	}
	public global::IntAna2d_AnaIntersection * NativeInstance {
		get {
			return _NativeInstance;
		}
	}

	public void Perform (gp_Hypr2d H, IntAna2d_Conic C)
	{
		// Every overload calls the same Module1.ajds name; the pointer types of the two arguments
		// decide which native overload C# binds to.
		Module1.ajds ((global::IntAna2d_AnaIntersection*)_NativeInstance, H.NativeInstance, C.NativeInstance);
		// Keeps this wrapper from being finalized while the native call is still using its
		// pointer.
		GC.KeepAlive (this);
	}

	public void Perform (gp_Parab2d P, IntAna2d_Conic C)
	{
		Module1.ajds ((global::IntAna2d_AnaIntersection*)_NativeInstance, P.NativeInstance, C.NativeInstance);
		GC.KeepAlive (this);
	}

	public void Perform (gp_Elips2d E, IntAna2d_Conic C)
	{
		Module1.ajds ((global::IntAna2d_AnaIntersection*)_NativeInstance, E.NativeInstance, C.NativeInstance);
		GC.KeepAlive (this);
	}

	public void Perform (gp_Circ2d C, IntAna2d_Conic Co)
	{
		Module1.ajds ((global::IntAna2d_AnaIntersection*)_NativeInstance, C.NativeInstance, Co.NativeInstance);
		GC.KeepAlive (this);
	}

	public void Perform (gp_Lin2d L, IntAna2d_Conic C)
	{
		Module1.ajds ((global::IntAna2d_AnaIntersection*)_NativeInstance, L.NativeInstance, C.NativeInstance);
		GC.KeepAlive (this);
	}

	public void Perform (gp_Lin2d L, gp_Circ2d C)
	{
		Module1.ajds ((global::IntAna2d_AnaIntersection*)_NativeInstance, L.NativeInstance, C.NativeInstance);
		GC.KeepAlive (this);
	}

	public void Perform (gp_Circ2d C1, gp_Circ2d C2)
	{
		Module1.ajds ((global::IntAna2d_AnaIntersection*)_NativeInstance, C1.NativeInstance, C2.NativeInstance);
		GC.KeepAlive (this);
	}

	public void Perform (gp_Lin2d L1, gp_Lin2d L2)
	{
		Module1.ajds ((global::IntAna2d_AnaIntersection*)_NativeInstance, L1.NativeInstance, L2.NativeInstance);
		GC.KeepAlive (this);
	}

	[return: MarshalAs (UnmanagedType.I1)]
	public bool IsDone ()
	{
		// Reads the first byte of the native object instead of calling Module1; any nonzero byte
		// counts as true, so this depends on the native layout keeping that flag at offset 0.
		var __ret = *(byte *)_NativeInstance != 0;
		GC.KeepAlive (this);
		return __ret;
	}

	[return: MarshalAs (UnmanagedType.I1)]
	public bool IsEmpty ()
	{
		var __ret = Module1.ajdr ((global::IntAna2d_AnaIntersection*)_NativeInstance);
		GC.KeepAlive (this);
		return __ret;
	}

	[return: MarshalAs (UnmanagedType.I1)]
	public bool IdenticalElements ()
	{
		var __ret = Module1.ajdq ((global::IntAna2d_AnaIntersection*)_NativeInstance);
		GC.KeepAlive (this);
		return __ret;
	}

	[return: MarshalAs (UnmanagedType.I1)]
	public bool ParallelElements ()
	{
		var __ret = Module1.ajdp ((global::IntAna2d_AnaIntersection*)_NativeInstance);
		GC.KeepAlive (this);
		return __ret;
	}

	/// <summary>
	/// Returns the count exactly as the native call reports it, with no conversion or check.
	/// </summary>
	public int NbPoints ()
	{
		var __ret = Module1.ajdo ((global::IntAna2d_AnaIntersection*)_NativeInstance);
		GC.KeepAlive (this);
		return __ret;
	}

} // class IntAna2d_AnaIntersection
#nullable restore
