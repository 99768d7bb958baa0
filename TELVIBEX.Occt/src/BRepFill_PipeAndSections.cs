/*
 * Wraps native BRepFill objects in managed classes that forward each call to a Module1 entry
 * point. Five of them pair an abstract base with a sealed subclass. The base holds the raw pointer
 * and an ownership flag, and implements Dispose, the finalizer, pointer equality and hashing. The
 * subclass exposes NativeInstance and the forwarding methods. Ownership is fixed by the
 * constructor: a pointer argument is owned and released on Dispose or finalization, while a ref
 * argument is only borrowed. Each forwarding method calls GC.KeepAlive(this) after the native
 * call, so the wrapper stays reachable until that call returns.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
	/// <summary>
	/// Holds at most one native BRepFill_Pipe. A null pointer is the empty state, so every check
	/// below is a null test.
	/// </summary>
	public abstract class PipeNativeBase : IDisposable
	{
		/// <summary>
		/// Selects the constructor that leaves the wrapper with no native object attached.
		/// </summary>
		public enum InitMode
		{
			Uninitialized
		}

		/// <summary>
		/// Raw native pointer. It is null before attachment and again after release.
		/// </summary>
		protected unsafe global::BRepFill_Pipe* _NativeInstance;

		/// <summary>
		/// True when this wrapper must release the native object. It is false for objects borrowed
		/// through the subclass's ref constructor.
		/// </summary>
		protected bool _DeleteOnFinalize;

		/// <summary>
		/// Passes the pointer to Module1.ktx, then to Module1.aiop, then clears the field. The
		/// final clear makes a repeated call a no-op. An override changes what Dispose and the
		/// finalizer do for owned objects.
		/// </summary>
		protected virtual unsafe void DeleteInstance()
		{
			global::BRepFill_Pipe* val = _NativeInstance;
			if (val != null)
			{
				global::BRepFill_Pipe* ptr = val;
				Module1.ktx(ptr);
				Module1.aiop((void*)ptr);
				_NativeInstance = null;
			}
		}

		/// <summary>
		/// The two default writes are overwritten at once, so the final state is exactly instance
		/// and deleteOnFinalize. A null instance yields a wrapper whose IsDisposed is already true.
		/// </summary>
		public unsafe PipeNativeBase(global::BRepFill_Pipe* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
		{
			_NativeInstance = null;
			_DeleteOnFinalize = true;
			_NativeInstance = instance;
			_DeleteOnFinalize = deleteOnFinalize;
		}

		/// <summary>
		/// Attaches nothing but marks the wrapper as owning. IsDisposed returns true and Dispose
		/// does nothing until a subclass sets the protected field.
		/// </summary>
		public unsafe PipeNativeBase(InitMode init)
		{
			_NativeInstance = null;
			_DeleteOnFinalize = true;
		}

		/// <summary>
		/// The single release path for Dispose and the finalizer. An empty wrapper is skipped, an
		/// owned object goes through DeleteInstance, and a borrowed one is only detached. The
		/// pointer always ends null, so a second Dispose finds nothing to do.
		/// </summary>
		private unsafe void ReleaseInstance()
		{
			int disposed = ((_NativeInstance == null) ? 1 : 0);
			if ((byte)disposed == 0)
			{
				if (_DeleteOnFinalize)
				{
					DeleteInstance();
				}
				_NativeInstance = null;
			}
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool IsDisposed()
		{
			// True whenever no pointer is held, not only after Dispose. This includes wrappers
			// built with InitMode or with a null pointer.
			int disposed = ((_NativeInstance == null) ? 1 : 0);
			return (byte)disposed != 0;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe override bool Equals(object obj)
		{
			// obj must be an instance of this object's runtime type, so a null obj or an unrelated
			// wrapper gives false. Two wrappers are equal when they hold the same address, for
			// example an owned and a borrowed wrapper of one native object.
			if (GetType().IsInstanceOfType(obj))
			{
				GC.KeepAlive(this);
				return _NativeInstance == ((PipeNativeBase)obj)._NativeInstance;
			}
			return false;
		}

		public unsafe override int GetHashCode()
		{
			// Casts the address to int, which keeps only its low 32 bits on 64-bit processes.
			// Equal pointers still hash alike, which matches Equals. Every empty wrapper hashes to
			// zero.
			return (int)(nint)_NativeInstance;
		}

		/// <summary>
		/// The disposing flag is not consulted, so explicit disposal and the finalizer release in
		/// the same way.
		/// </summary>
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			ReleaseInstance();
		}

		public void Dispose()
		{
			// Suppressing finalization after the release stops the finalizer from repeating the
			// work. KeepAlive keeps the object reachable until both steps finish.
			Dispose(disposing: true);
			GC.SuppressFinalize(this);
			GC.KeepAlive(this);
		}
		~PipeNativeBase()
		{
			// Runs only if Dispose was never called. For an owned pointer it is the last point at
			// which the native object gets released.
			Dispose(disposing: false);
		}
	}

	/// <summary>
	/// Each method forwards the current pointer, which is null after Dispose or when nothing was
	/// attached.
	/// </summary>
	public sealed class BRepFill_Pipe : PipeNativeBase
	{
		/// <summary>
		/// Borrows the referenced object. Unsafe.AsPointer takes its address without pinning it, so
		/// the target must stay at that address while the wrapper is used. The wrapper never
		/// releases it.
		/// </summary>
		public unsafe BRepFill_Pipe(ref global::BRepFill_Pipe nativeInstance)
			: base((global::BRepFill_Pipe*)Unsafe.AsPointer(ref nativeInstance), deleteOnFinalize: false)
		{
		}

		/// <summary>
		/// Takes ownership, so Dispose or the finalizer will release the pointed-to object.
		/// </summary>
		public unsafe BRepFill_Pipe(global::BRepFill_Pipe* nativeInstance)
			: base(nativeInstance, deleteOnFinalize: true)
		{
		}

		/// <summary>
		/// The returned pointer is null once this wrapper is disposed. A stored copy must not be
		/// used after that.
		/// </summary>
		public unsafe global::BRepFill_Pipe* NativeInstance => _NativeInstance;

		/// <summary>
		/// Equivalent to the three-argument overload with GeneratePartCase false. A null Spine or
		/// Profile throws NullReferenceException while its NativeInstance is read, before any
		/// native call.
		/// </summary>
		public unsafe void Perform(TopoDS_Wire Spine, TopoDS_Shape Profile)
		{
			Module1.aixm(_NativeInstance, Spine.NativeInstance, Profile.NativeInstance, false);
			GC.KeepAlive(this);
		}

		public unsafe void Perform(TopoDS_Wire Spine, TopoDS_Shape Profile, [MarshalAs(UnmanagedType.U1)] bool GeneratePartCase)
		{
			Module1.aixm(_NativeInstance, Spine.NativeInstance, Profile.NativeInstance, GeneratePartCase);
			GC.KeepAlive(this);
		}

		/// <summary>
		/// Returns the native double unchanged; no check or conversion is added here.
		/// </summary>
		public unsafe double ErrorOnSurface()
		{
			double result = Module1.aixi(_NativeInstance);
			GC.KeepAlive(this);
			return result;
		}

		/// <summary>
		/// Hands over the native list behind L by pointer and returns nothing itself.
		/// </summary>
		public unsafe void Generated(TopoDS_Shape S, TopTools_ListOfShape L)
		{
			Module1.aixf(_NativeInstance, S.NativeInstance, L.NativeInstance);
			GC.KeepAlive(this);
		}
	}

	/// <summary>
	/// Same ownership and disposal scheme as PipeNativeBase, applied to BRepFill_Section. Only the
	/// call made in DeleteInstance differs.
	/// </summary>
	public abstract class SectionNativeBase : IDisposable
	{
		public enum InitMode
		{
			Uninitialized
		}

		protected unsafe global::BRepFill_Section* _NativeInstance;

		protected bool _DeleteOnFinalize;

		/// <summary>
		/// The pointer goes to Module1.lmq, then Module1.aiop. The field is cleared afterwards so a
		/// repeat call is a no-op.
		/// </summary>
		protected virtual unsafe void DeleteInstance()
		{
			global::BRepFill_Section* val = _NativeInstance;
			if (val != null)
			{
				global::BRepFill_Section* ptr = val;
				Module1.lmq(ptr);
				Module1.aiop((void*)ptr);
				_NativeInstance = null;
			}
		}

		/// <summary>
		/// The final field values are exactly the arguments. deleteOnFinalize false means Dispose
		/// only detaches.
		/// </summary>
		public unsafe SectionNativeBase(global::BRepFill_Section* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
		{
			_NativeInstance = null;
			_DeleteOnFinalize = true;
			_NativeInstance = instance;
			_DeleteOnFinalize = deleteOnFinalize;
		}

		public unsafe SectionNativeBase(InitMode init)
		{
			_NativeInstance = null;
			_DeleteOnFinalize = true;
		}

		/// <summary>
		/// Owned objects are released and borrowed ones are detached. In both cases the pointer
		/// ends null.
		/// </summary>
		private unsafe void ReleaseInstance()
		{
			int disposed = ((_NativeInstance == null) ? 1 : 0);
			if ((byte)disposed == 0)
			{
				if (_DeleteOnFinalize)
				{
					DeleteInstance();
				}
				_NativeInstance = null;
			}
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool IsDisposed()
		{
			int disposed = ((_NativeInstance == null) ? 1 : 0);
			return (byte)disposed != 0;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe override bool Equals(object obj)
		{
			// A null obj, or one that is not of this runtime type, gives false. Otherwise wrappers
			// are equal when their addresses are equal.
			if (GetType().IsInstanceOfType(obj))
			{
				GC.KeepAlive(this);
				return _NativeInstance == ((SectionNativeBase)obj)._NativeInstance;
			}
			return false;
		}

		public unsafe override int GetHashCode()
		{
			// Low 32 bits of the address, consistent with Equals.
			return (int)(nint)_NativeInstance;
		}

		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			ReleaseInstance();
		}

		public void Dispose()
		{
			Dispose(disposing: true);
			GC.SuppressFinalize(this);
			GC.KeepAlive(this);
		}

		~SectionNativeBase()
		{
			// Only reached when Dispose was skipped.
			Dispose(disposing: false);
		}
	}

	/// <summary>
	/// The four flag readers below read bytes straight from the native object's memory, so they
	/// depend on its layout. Set goes through Module1.
	/// </summary>
	public sealed class BRepFill_Section : SectionNativeBase
	{
		public unsafe BRepFill_Section(ref global::BRepFill_Section nativeInstance)
			: base((global::BRepFill_Section*)Unsafe.AsPointer(ref nativeInstance), deleteOnFinalize: false)
		{
		}

		public unsafe BRepFill_Section(global::BRepFill_Section* nativeInstance)
			: base(nativeInstance, deleteOnFinalize: true)
		{
		}

		public unsafe global::BRepFill_Section* NativeInstance => _NativeInstance;

		/// <summary>
		/// Passes IsLaw through to native code. Nothing in this wrapper ties it to the byte IsLaw()
		/// reads.
		/// </summary>
		public unsafe void Set([MarshalAs(UnmanagedType.U1)] bool IsLaw)
		{
			Module1.aixa(_NativeInstance, IsLaw);
			GC.KeepAlive(this);
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool IsLaw()
		{
			global::BRepFill_Section* nativeInstance = _NativeInstance;
			// Reads the byte at offset 36; any nonzero value counts as true. On an empty wrapper
			// this dereferences address 36, so an object must be attached.
			byte b = *(byte*)((nint)nativeInstance + 36);
			bool isLaw = b != 0;
			GC.KeepAlive(this);
			return isLaw;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool IsPunctual()
		{
			global::BRepFill_Section* nativeInstance = _NativeInstance;
			// Same direct read, one byte further at offset 37.
			byte b = *(byte*)((nint)nativeInstance + 37);
			bool isPunctual = b != 0;
			GC.KeepAlive(this);
			return isPunctual;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool WithContact()
		{
			global::BRepFill_Section* nativeInstance = _NativeInstance;
			// Direct read of the byte at offset 38. Nonzero means true.
			byte b = *(byte*)((nint)nativeInstance + 38);
			bool withContact = b != 0;
			GC.KeepAlive(this);
			return withContact;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool WithCorrection()
		{
			global::BRepFill_Section* nativeInstance = _NativeInstance;
			// Direct read of the byte at offset 39, the last of the four adjacent flags.
			byte b = *(byte*)((nint)nativeInstance + 39);
			bool withCorrection = b != 0;
			GC.KeepAlive(this);
			return withCorrection;
		}
	}

	/// <summary>
	/// The pointer lives in the Standard_Transient base, and every method casts it back to
	/// BRepFill_PipeShell before forwarding.
	/// </summary>
	public sealed class BRepFill_PipeShell : Standard_Transient
	{
		/// <summary>
		/// Takes the borrowed address through Unsafe.AsPointer and hands it to the base as a
		/// Standard_Transient pointer.
		/// </summary>
		public unsafe BRepFill_PipeShell(ref global::BRepFill_PipeShell nativeInstance)
			: base((global::Standard_Transient*)Unsafe.AsPointer(ref nativeInstance))
		{
		}

		public unsafe BRepFill_PipeShell(global::BRepFill_PipeShell* nativeInstance)
			: base((global::Standard_Transient*)nativeInstance)
		{
		}

		/// <summary>
		/// The cast back holds because both constructors here store a BRepFill_PipeShell pointer.
		/// </summary>
		public unsafe global::BRepFill_PipeShell* NativeInstance => (global::BRepFill_PipeShell*)_NativeInstance;

		/// <summary>
		/// Defaults are CurvilinearEquivalence true and BRepFill_NoContact, so Set(w) behaves like
		/// Set(w, true).
		/// </summary>
		public unsafe void Set(TopoDS_Wire AuxiliarySpine)
		{
			Module1.aiww((global::BRepFill_PipeShell*)_NativeInstance, AuxiliarySpine.NativeInstance, true, global::BRepFill_TypeOfContact.BRepFill_NoContact);
			GC.KeepAlive(this);
		}

		public unsafe void Set(TopoDS_Wire AuxiliarySpine, [MarshalAs(UnmanagedType.U1)] bool CurvilinearEquivalence)
		{
			Module1.aiww((global::BRepFill_PipeShell*)_NativeInstance, AuxiliarySpine.NativeInstance, CurvilinearEquivalence, global::BRepFill_TypeOfContact.BRepFill_NoContact);
			GC.KeepAlive(this);
		}

		/// <summary>
		/// The managed enum is converted to the native one by number, so the two enums' values must
		/// correspond.
		/// </summary>
		public unsafe void Set(TopoDS_Wire AuxiliarySpine, [MarshalAs(UnmanagedType.U1)] bool CurvilinearEquivalence, BRepFill_TypeOfContact KeepContact)
		{
			Module1.aiww((global::BRepFill_PipeShell*)_NativeInstance, AuxiliarySpine.NativeInstance, CurvilinearEquivalence, (global::BRepFill_TypeOfContact)KeepContact);
			GC.KeepAlive(this);
		}

		/// <summary>
		/// Unlike the other Set overloads, this one returns the native result as a bool.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool Set(TopoDS_Shape SpineSupport)
		{
			bool result = Module1.aiww((global::BRepFill_PipeShell*)_NativeInstance, SpineSupport.NativeInstance);
			GC.KeepAlive(this);
			return result;
		}

		/// <summary>
		/// Makes the same native call as Set(false).
		/// </summary>
		public unsafe void Set()
		{
			Module1.aiww((global::BRepFill_PipeShell*)_NativeInstance, false);
			GC.KeepAlive(this);
		}

		public unsafe void Set([MarshalAs(UnmanagedType.U1)] bool Frenet)
		{
			Module1.aiww((global::BRepFill_PipeShell*)_NativeInstance, Frenet);
			GC.KeepAlive(this);
		}

		public unsafe void SetDiscrete()
		{
			Module1.aiwx((global::BRepFill_PipeShell*)_NativeInstance);
			GC.KeepAlive(this);
		}

		/// <summary>
		/// The degree is passed through as given, with no range check at this layer.
		/// </summary>
		public unsafe void SetMaxDegree(int NewMaxDegree)
		{
			Module1.aiwv((global::BRepFill_PipeShell*)_NativeInstance, NewMaxDegree);
			GC.KeepAlive(this);
		}

		/// <summary>
		/// The count is passed through as given, with no range check here.
		/// </summary>
		public unsafe void SetMaxSegments(int NewMaxSegments)
		{
			Module1.aiwu((global::BRepFill_PipeShell*)_NativeInstance, NewMaxSegments);
			GC.KeepAlive(this);
		}

		public unsafe void SetForceApproxC1([MarshalAs(UnmanagedType.U1)] bool ForceApproxC1)
		{
			Module1.aiwt((global::BRepFill_PipeShell*)_NativeInstance, ForceApproxC1);
			GC.KeepAlive(this);
		}

		/// <summary>
		/// Both flags default to false, so Add(p, v) equals Add(p, v, false, false).
		/// </summary>
		public unsafe void Add(TopoDS_Shape Profile, TopoDS_Vertex Location)
		{
			Module1.aiws((global::BRepFill_PipeShell*)_NativeInstance, Profile.NativeInstance, Location.NativeInstance, false, false);
			GC.KeepAlive(this);
		}

		public unsafe void Add(TopoDS_Shape Profile, TopoDS_Vertex Location, [MarshalAs(UnmanagedType.U1)] bool WithContact)
		{
			Module1.aiws((global::BRepFill_PipeShell*)_NativeInstance, Profile.NativeInstance, Location.NativeInstance, WithContact, false);
			GC.KeepAlive(this);
		}

		public unsafe void Add(TopoDS_Shape Profile, TopoDS_Vertex Location, [MarshalAs(UnmanagedType.U1)] bool WithContact, [MarshalAs(UnmanagedType.U1)] bool WithCorrection)
		{
			Module1.aiws((global::BRepFill_PipeShell*)_NativeInstance, Profile.NativeInstance, Location.NativeInstance, WithContact, WithCorrection);
			GC.KeepAlive(this);
		}

		/// <summary>
		/// Overloads without a location vertex use a separate native call. Its two flags also
		/// default to false.
		/// </summary>
		public unsafe void Add(TopoDS_Shape Profile)
		{
			Module1.aiws((global::BRepFill_PipeShell*)_NativeInstance, Profile.NativeInstance, false, false);
			GC.KeepAlive(this);
		}

		public unsafe void Add(TopoDS_Shape Profile, [MarshalAs(UnmanagedType.U1)] bool WithContact)
		{
			Module1.aiws((global::BRepFill_PipeShell*)_NativeInstance, Profile.NativeInstance, WithContact, false);
			GC.KeepAlive(this);
		}

		public unsafe void Add(TopoDS_Shape Profile, [MarshalAs(UnmanagedType.U1)] bool WithContact, [MarshalAs(UnmanagedType.U1)] bool WithCorrection)
		{
			Module1.aiws((global::BRepFill_PipeShell*)_NativeInstance, Profile.NativeInstance, WithContact, WithCorrection);
			GC.KeepAlive(this);
		}

		/// <summary>
		/// Identifies the profile by passing its native shape pointer.
		/// </summary>
		public unsafe void DeleteProfile(TopoDS_Shape Profile)
		{
			Module1.aiwr((global::BRepFill_PipeShell*)_NativeInstance, Profile.NativeInstance);
			GC.KeepAlive(this);
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool IsReady()
		{
			bool result = Module1.aiwq((global::BRepFill_PipeShell*)_NativeInstance);
			GC.KeepAlive(this);
			return result;
		}

		/// <summary>
		/// Default tolerances are Tol3d 0.0001, BoundTol 0.0001 and TolAngular 0.01. Longer
		/// overloads replace them from the left, so SetTolerance(0.001) sends 0.001, 0.0001, 0.01.
		/// </summary>
		public unsafe void SetTolerance()
		{
			Module1.aiwp((global::BRepFill_PipeShell*)_NativeInstance, 0.0001, 0.0001, 0.01);
			GC.KeepAlive(this);
		}

		public unsafe void SetTolerance(double Tol3d)
		{
			Module1.aiwp((global::BRepFill_PipeShell*)_NativeInstance, Tol3d, 0.0001, 0.01);
			GC.KeepAlive(this);
		}

		public unsafe void SetTolerance(double Tol3d, double BoundTol)
		{
			Module1.aiwp((global::BRepFill_PipeShell*)_NativeInstance, Tol3d, BoundTol, 0.01);
			GC.KeepAlive(this);
		}

		public unsafe void SetTolerance(double Tol3d, double BoundTol, double TolAngular)
		{
			Module1.aiwp((global::BRepFill_PipeShell*)_NativeInstance, Tol3d, BoundTol, TolAngular);
			GC.KeepAlive(this);
		}

		/// <summary>
		/// Defaults are BRepFill_Modified, Angmin 0.01 and Angmax 6.0. SetTransition(m, 0.02) sends
		/// m, 0.02, 6.0. The values reach native code unchecked.
		/// </summary>
		public unsafe void SetTransition()
		{
			Module1.aiwo((global::BRepFill_PipeShell*)_NativeInstance, global::BRepFill_TransitionStyle.BRepFill_Modified, 0.01, 6.0);
			GC.KeepAlive(this);
		}

		public unsafe void SetTransition(BRepFill_TransitionStyle Mode)
		{
			Module1.aiwo((global::BRepFill_PipeShell*)_NativeInstance, (global::BRepFill_TransitionStyle)Mode, 0.01, 6.0);
			GC.KeepAlive(this);
		}

		public unsafe void SetTransition(BRepFill_TransitionStyle Mode, double Angmin)
		{
			Module1.aiwo((global::BRepFill_PipeShell*)_NativeInstance, (global::BRepFill_TransitionStyle)Mode, Angmin, 6.0);
			GC.KeepAlive(this);
		}

		public unsafe void SetTransition(BRepFill_TransitionStyle Mode, double Angmin, double Angmax)
		{
			Module1.aiwo((global::BRepFill_PipeShell*)_NativeInstance, (global::BRepFill_TransitionStyle)Mode, Angmin, Angmax);
			GC.KeepAlive(this);
		}

		/// <summary>
		/// NumberOfSection is passed unchecked, together with the native list behind Sections.
		/// </summary>
		public unsafe void Simulate(int NumberOfSection, TopTools_ListOfShape Sections)
		{
			Module1.aiwn((global::BRepFill_PipeShell*)_NativeInstance, NumberOfSection, Sections.NativeInstance);
			GC.KeepAlive(this);
		}

		/// <summary>
		/// The bool comes straight from native code. This wrapper raises nothing itself when it is
		/// false.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool Build()
		{
			bool result = Module1.aiwm((global::BRepFill_PipeShell*)_NativeInstance);
			GC.KeepAlive(this);
			return result;
		}

		/// <summary>
		/// Returns the native flag unchanged.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool MakeSolid()
		{
			bool result = Module1.aiwl((global::BRepFill_PipeShell*)_NativeInstance);
			GC.KeepAlive(this);
			return result;
		}

		public unsafe double ErrorOnSurface()
		{
			double result = Module1.aiwj((global::BRepFill_PipeShell*)_NativeInstance);
			GC.KeepAlive(this);
			return result;
		}

		/// <summary>
		/// Passes theProfiles as its native list pointer and returns nothing itself.
		/// </summary>
		public unsafe void Profiles(TopTools_ListOfShape theProfiles)
		{
			Module1.ljr((global::BRepFill_PipeShell*)_NativeInstance, theProfiles.NativeInstance);
			GC.KeepAlive(this);
		}

		public unsafe void Generated(TopoDS_Shape S, TopTools_ListOfShape L)
		{
			Module1.aiwg((global::BRepFill_PipeShell*)_NativeInstance, S.NativeInstance, L.NativeInstance);
			GC.KeepAlive(this);
		}

		/// <summary>
		/// Uses the owning constructor and does no type check, so the pointer must already refer to
		/// a BRepFill_PipeShell.
		/// </summary>
		public static unsafe BRepFill_PipeShell CreateDowncasted(global::BRepFill_PipeShell* instance)
		{
			return new BRepFill_PipeShell(instance);
		}
	}

	/// <summary>
	/// Same scheme as the other native bases, applied to BRepFill_SectionPlacement.
	/// </summary>
	public abstract class SectionPlacementNativeBase : IDisposable
	{
		public enum InitMode
		{
			Uninitialized
		}

		protected unsafe global::BRepFill_SectionPlacement* _NativeInstance;

		protected bool _DeleteOnFinalize;

		/// <summary>
		/// Releases through Module1.ktw and then Module1.aiop, and clears the field.
		/// </summary>
		protected virtual unsafe void DeleteInstance()
		{
			global::BRepFill_SectionPlacement* val = _NativeInstance;
			if (val != null)
			{
				global::BRepFill_SectionPlacement* ptr = val;
				Module1.ktw(ptr);
				Module1.aiop((void*)ptr);
				_NativeInstance = null;
			}
		}

		public unsafe SectionPlacementNativeBase(global::BRepFill_SectionPlacement* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
		{
			_NativeInstance = null;
			_DeleteOnFinalize = true;
			_NativeInstance = instance;
			_DeleteOnFinalize = deleteOnFinalize;
		}

		public unsafe SectionPlacementNativeBase(InitMode init)
		{
			_NativeInstance = null;
			_DeleteOnFinalize = true;
		}

		/// <summary>
		/// The null check makes repeated disposal harmless.
		/// </summary>
		private unsafe void ReleaseInstance()
		{
			int disposed = ((_NativeInstance == null) ? 1 : 0);
			if ((byte)disposed == 0)
			{
				if (_DeleteOnFinalize)
				{
					DeleteInstance();
				}
				_NativeInstance = null;
			}
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool IsDisposed()
		{
			int disposed = ((_NativeInstance == null) ? 1 : 0);
			return (byte)disposed != 0;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe override bool Equals(object obj)
		{
			if (GetType().IsInstanceOfType(obj))
			{
				GC.KeepAlive(this);
				return _NativeInstance == ((SectionPlacementNativeBase)obj)._NativeInstance;
			}
			return false;
		}

		public unsafe override int GetHashCode()
		{
			// Address truncated to int, matching pointer equality.
			return (int)(nint)_NativeInstance;
		}

		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			ReleaseInstance();
		}

		public void Dispose()
		{
			Dispose(disposing: true);
			GC.SuppressFinalize(this);
			GC.KeepAlive(this);
		}

		~SectionPlacementNativeBase()
		{
			// Runs only when Dispose was not called.
			Dispose(disposing: false);
		}
	}

	public sealed class BRepFill_SectionPlacement : SectionPlacementNativeBase
	{
		/// <summary>
		/// Borrowed through an unpinned address, so the wrapper never releases the target.
		/// </summary>
		public unsafe BRepFill_SectionPlacement(ref global::BRepFill_SectionPlacement nativeInstance)
			: base((global::BRepFill_SectionPlacement*)Unsafe.AsPointer(ref nativeInstance), deleteOnFinalize: false)
		{
		}

		/// <summary>
		/// Owning constructor; the object is released on Dispose or finalization.
		/// </summary>
		public unsafe BRepFill_SectionPlacement(global::BRepFill_SectionPlacement* nativeInstance)
			: base(nativeInstance, deleteOnFinalize: true)
		{
		}

		public unsafe global::BRepFill_SectionPlacement* NativeInstance => _NativeInstance;

		/// <summary>
		/// Returns the native double without any check.
		/// </summary>
		public unsafe double AbscissaOnPath()
		{
			double result = Module1.aiwd(_NativeInstance);
			GC.KeepAlive(this);
			return result;
		}
	}

	public sealed partial class BRepFill_ShapeLaw : BRepFill_SectionLaw
	{
		/// <summary>
		/// Casts the pointer held by BRepFill_SectionLaw; it is valid only when the wrapped object
		/// is a BRepFill_ShapeLaw.
		/// </summary>
		public unsafe global::BRepFill_ShapeLaw* NativeInstance => (global::BRepFill_ShapeLaw*)_NativeInstance;

		/// <summary>
		/// Wraps the pointer without checking its type.
		/// </summary>
		public static unsafe BRepFill_ShapeLaw CreateDowncasted(global::BRepFill_ShapeLaw* instance)
		{
			return new BRepFill_ShapeLaw(instance);
		}
	}

	/// <summary>
	/// Same scheme as the other native bases, applied to BRepFill_TrimShellCorner.
	/// </summary>
	public abstract class TrimShellCornerNativeBase : IDisposable
	{
		public enum InitMode
		{
			Uninitialized
		}

		protected unsafe global::BRepFill_TrimShellCorner* _NativeInstance;

		protected bool _DeleteOnFinalize;

		/// <summary>
		/// Releases through Module1.ktv and then Module1.aiop, and clears the field.
		/// </summary>
		protected virtual unsafe void DeleteInstance()
		{
			global::BRepFill_TrimShellCorner* val = _NativeInstance;
			if (val != null)
			{
				global::BRepFill_TrimShellCorner* ptr = val;
				Module1.ktv(ptr);
				Module1.aiop((void*)ptr);
				_NativeInstance = null;
			}
		}

		public unsafe TrimShellCornerNativeBase(global::BRepFill_TrimShellCorner* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
		{
			_NativeInstance = null;
			_DeleteOnFinalize = true;
			_NativeInstance = instance;
			_DeleteOnFinalize = deleteOnFinalize;
		}

		public unsafe TrimShellCornerNativeBase(InitMode init)
		{
			_NativeInstance = null;
			_DeleteOnFinalize = true;
		}

		/// <summary>
		/// Owned objects are released and borrowed ones are detached. The pointer ends null either
		/// way.
		/// </summary>
		private unsafe void ReleaseInstance()
		{
			int disposed = ((_NativeInstance == null) ? 1 : 0);
			if ((byte)disposed == 0)
			{
				if (_DeleteOnFinalize)
				{
					DeleteInstance();
				}
				_NativeInstance = null;
			}
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool IsDisposed()
		{
			int disposed = ((_NativeInstance == null) ? 1 : 0);
			return (byte)disposed != 0;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe override bool Equals(object obj)
		{
			if (GetType().IsInstanceOfType(obj))
			{
				GC.KeepAlive(this);
				return _NativeInstance == ((TrimShellCornerNativeBase)obj)._NativeInstance;
			}
			return false;
		}

		public unsafe override int GetHashCode()
		{
			// Low 32 bits of the address.
			return (int)(nint)_NativeInstance;
		}

		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			ReleaseInstance();
		}

		public void Dispose()
		{
			Dispose(disposing: true);
			GC.SuppressFinalize(this);
			GC.KeepAlive(this);
		}

		~TrimShellCornerNativeBase()
		{
			// Only reached when Dispose was skipped.
			Dispose(disposing: false);
		}
	}

	public sealed class BRepFill_TrimShellCorner : TrimShellCornerNativeBase
	{
		/// <summary>
		/// Borrows through an unpinned address, so the target must not move while the wrapper is
		/// used.
		/// </summary>
		public unsafe BRepFill_TrimShellCorner(ref global::BRepFill_TrimShellCorner nativeInstance)
			: base((global::BRepFill_TrimShellCorner*)Unsafe.AsPointer(ref nativeInstance), deleteOnFinalize: false)
		{
		}

		public unsafe BRepFill_TrimShellCorner(global::BRepFill_TrimShellCorner* nativeInstance)
			: base(nativeInstance, deleteOnFinalize: true)
		{
		}

		public unsafe global::BRepFill_TrimShellCorner* NativeInstance => _NativeInstance;

		/// <summary>
		/// Nothing here makes Perform a prerequisite for IsDone, HasSection or Modified. Those read
		/// whatever state the native object holds when called.
		/// </summary>
		public unsafe void Perform()
		{
			Module1.aivw(_NativeInstance);
			GC.KeepAlive(this);
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool IsDone()
		{
			bool result = Module1.aivv(_NativeInstance);
			GC.KeepAlive(this);
			return result;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool HasSection()
		{
			bool result = Module1.aivu(_NativeInstance);
			GC.KeepAlive(this);
			return result;
		}

		/// <summary>
		/// S and theModified are passed by their native pointers. A null argument throws before the
		/// native call.
		/// </summary>
		public unsafe void Modified(TopoDS_Shape S, TopTools_ListOfShape theModified)
		{
			Module1.aivt(_NativeInstance, S.NativeInstance, theModified.NativeInstance);
			GC.KeepAlive(this);
		}
	}

	/// <summary>
	/// Same scheme as the other native bases, applied to BRepFill_TrimSurfaceTool.
	/// </summary>
	public abstract class TrimSurfaceToolNativeBase : IDisposable
	{
		public enum InitMode
		{
			Uninitialized
		}

		protected unsafe global::BRepFill_TrimSurfaceTool* _NativeInstance;

		protected bool _DeleteOnFinalize;

		/// <summary>
		/// Releases through Module1.ktu and then Module1.aiop, and clears the field.
		/// </summary>
		protected virtual unsafe void DeleteInstance()
		{
			global::BRepFill_TrimSurfaceTool* val = _NativeInstance;
			if (val != null)
			{
				global::BRepFill_TrimSurfaceTool* ptr = val;
				Module1.ktu(ptr);
				Module1.aiop((void*)ptr);
				_NativeInstance = null;
			}
		}

		public unsafe TrimSurfaceToolNativeBase(global::BRepFill_TrimSurfaceTool* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
		{
			_NativeInstance = null;
			_DeleteOnFinalize = true;
			_NativeInstance = instance;
			_DeleteOnFinalize = deleteOnFinalize;
		}

		public unsafe TrimSurfaceToolNativeBase(InitMode init)
		{
			_NativeInstance = null;
			_DeleteOnFinalize = true;
		}

		/// <summary>
		/// The null check makes a second Dispose a no-op.
		/// </summary>
		private unsafe void ReleaseInstance()
		{
			int disposed = ((_NativeInstance == null) ? 1 : 0);
			if ((byte)disposed == 0)
			{
				if (_DeleteOnFinalize)
				{
					DeleteInstance();
				}
				_NativeInstance = null;
			}
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool IsDisposed()
		{
			int disposed = ((_NativeInstance == null) ? 1 : 0);
			return (byte)disposed != 0;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe override bool Equals(object obj)
		{
			if (GetType().IsInstanceOfType(obj))
			{
				GC.KeepAlive(this);
				return _NativeInstance == ((TrimSurfaceToolNativeBase)obj)._NativeInstance;
			}
			return false;
		}

		public unsafe override int GetHashCode()
		{
			// Low 32 bits of the address, consistent with Equals.
			return (int)(nint)_NativeInstance;
		}

		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			ReleaseInstance();
		}

		public void Dispose()
		{
			Dispose(disposing: true);
			GC.SuppressFinalize(this);
			GC.KeepAlive(this);
		}

		~TrimSurfaceToolNativeBase()
		{
			Dispose(disposing: false);
		}
	}

	public sealed class BRepFill_TrimSurfaceTool : TrimSurfaceToolNativeBase
	{
		/// <summary>
		/// Borrowed, so the wrapper never releases the referenced object.
		/// </summary>
		public unsafe BRepFill_TrimSurfaceTool(ref global::BRepFill_TrimSurfaceTool nativeInstance)
			: base((global::BRepFill_TrimSurfaceTool*)Unsafe.AsPointer(ref nativeInstance), deleteOnFinalize: false)
		{
		}

		/// <summary>
		/// Owning constructor.
		/// </summary>
		public unsafe BRepFill_TrimSurfaceTool(global::BRepFill_TrimSurfaceTool* nativeInstance)
			: base(nativeInstance, deleteOnFinalize: true)
		{
		}

		public unsafe global::BRepFill_TrimSurfaceTool* NativeInstance => _NativeInstance;

		/// <summary>
		/// Both edges and the point sequence go to native code as pointers. A null argument throws
		/// NullReferenceException before the call.
		/// </summary>
		public unsafe void IntersectWith(TopoDS_Edge EdgeOnF1, TopoDS_Edge EdgeOnF2, TColgp_SequenceOfPnt Points)
		{
			Module1.aivr(_NativeInstance, EdgeOnF1.NativeInstance, EdgeOnF2.NativeInstance, Points.NativeInstance);
			GC.KeepAlive(this);
		}
	}
}
