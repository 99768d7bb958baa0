/*
 * Configures a native pipe-shell sweep builder: each method casts the stored pointer to the
 * builder type and forwards its arguments to one native routine, and overloads fill any omitted
 * arguments with fixed defaults. Mode, profile, tolerance, degree, segment and transition settings
 * go in through setters, while IsReady, GetStatus, MakeSolid, ErrorOnSurface, Simulate and
 * Profiles read state back. Every call ends with GC.KeepAlive so the wrapper stays reachable while
 * the native routine runs.
 */
using System;
using static Module1;
namespace TELVIBEX.Occt
{
	public sealed class BRepOffsetAPI_MakePipeShell : BRepPrimAPI_MakeSweep
	{
		public unsafe global::BRepOffsetAPI_MakePipeShell* NativeInstance
		{
			get
			{
				return (global::BRepOffsetAPI_MakePipeShell*)_NativeInstance;
			}
		}

		/// <summary>
		/// Omitting the contact type sends NoContact, so this is the same as the three-argument
		/// overload called with that value.
		/// </summary>
		public unsafe void SetMode(TopoDS_Wire AuxiliarySpine, bool CurvilinearEquivalence)
		{
			// Reading AuxiliarySpine.NativeInstance on a null wire throws NullReferenceException
			// before any native call is made.
			alnp((global::BRepOffsetAPI_MakePipeShell*)_NativeInstance, AuxiliarySpine.NativeInstance, CurvilinearEquivalence, (global::BRepFill_TypeOfContact)BRepFill_TypeOfContact.NoContact);
			GC.KeepAlive(this);
		}

		public unsafe void SetMode(TopoDS_Wire AuxiliarySpine, bool CurvilinearEquivalence, BRepFill_TypeOfContact KeepContact)
		{
			alnp((global::BRepOffsetAPI_MakePipeShell*)_NativeInstance, AuxiliarySpine.NativeInstance, CurvilinearEquivalence, (global::BRepFill_TypeOfContact)KeepContact);
			GC.KeepAlive(this);
		}

		/// <summary>
		/// Unlike the other SetMode overloads, this one returns the native result as a bool.
		/// </summary>
		public unsafe bool SetMode(TopoDS_Shape SpineSupport)
		{
			bool result = alnp((global::BRepOffsetAPI_MakePipeShell*)_NativeInstance, SpineSupport.NativeInstance);
			GC.KeepAlive(this);
			return result;
		}

		/// <summary>
		/// Passes false as the Frenet flag, the same as SetMode(false).
		/// </summary>
		public unsafe void SetMode()
		{
			alnp((global::BRepOffsetAPI_MakePipeShell*)_NativeInstance, false);
			GC.KeepAlive(this);
		}

		public unsafe void SetMode(bool IsFrenet)
		{
			alnp((global::BRepOffsetAPI_MakePipeShell*)_NativeInstance, IsFrenet);
			GC.KeepAlive(this);
		}

		public unsafe void SetDiscreteMode()
		{
			alnq((global::BRepOffsetAPI_MakePipeShell*)_NativeInstance);
			GC.KeepAlive(this);
		}

		/// <summary>
		/// Both the contact and correction flags default to false; the overloads without Location
		/// call a separate native form that takes no vertex.
		/// </summary>
		public unsafe void Add(TopoDS_Shape Profile, TopoDS_Vertex Location)
		{
			alno((global::BRepOffsetAPI_MakePipeShell*)_NativeInstance, Profile.NativeInstance, Location.NativeInstance, false, false);
			GC.KeepAlive(this);
		}

		public unsafe void Add(TopoDS_Shape Profile, TopoDS_Vertex Location, bool WithContact)
		{
			alno((global::BRepOffsetAPI_MakePipeShell*)_NativeInstance, Profile.NativeInstance, Location.NativeInstance, WithContact, false);
			GC.KeepAlive(this);
		}

		public unsafe void Add(TopoDS_Shape Profile, TopoDS_Vertex Location, bool WithContact, bool WithCorrection)
		{
			alno((global::BRepOffsetAPI_MakePipeShell*)_NativeInstance, Profile.NativeInstance, Location.NativeInstance, WithContact, WithCorrection);
			GC.KeepAlive(this);
		}

		public unsafe void Add(TopoDS_Shape Profile)
		{
			alno((global::BRepOffsetAPI_MakePipeShell*)_NativeInstance, Profile.NativeInstance, false, false);
			GC.KeepAlive(this);
		}

		public unsafe void Add(TopoDS_Shape Profile, bool WithContact)
		{
			alno((global::BRepOffsetAPI_MakePipeShell*)_NativeInstance, Profile.NativeInstance, WithContact, false);
			GC.KeepAlive(this);
		}

		public unsafe void Add(TopoDS_Shape Profile, bool WithContact, bool WithCorrection)
		{
			alno((global::BRepOffsetAPI_MakePipeShell*)_NativeInstance, Profile.NativeInstance, WithContact, WithCorrection);
			GC.KeepAlive(this);
		}

		public unsafe void Delete(TopoDS_Shape Profile)
		{
			alnn((global::BRepOffsetAPI_MakePipeShell*)_NativeInstance, Profile.NativeInstance);
			GC.KeepAlive(this);
		}

		/// <summary>
		/// Returns the native readiness flag unchanged; no method here checks it before other
		/// calls.
		/// </summary>
		public unsafe bool IsReady()
		{
			bool result = alnm((global::BRepOffsetAPI_MakePipeShell*)_NativeInstance);
			GC.KeepAlive(this);
			return result;
		}

		public unsafe BRepBuilderAPI_PipeError GetStatus()
		{
			// The native enum value is cast to the managed BRepBuilderAPI_PipeError with its
			// numeric value kept.
			global::BRepBuilderAPI_PipeError result = alnl((global::BRepOffsetAPI_MakePipeShell*)_NativeInstance);
			GC.KeepAlive(this);
			return (BRepBuilderAPI_PipeError)result;
		}

		/// <summary>
		/// The defaults are 0.0001 for Tol3d, 0.0001 for BoundTol and 0.01 for TolAngular, so
		/// SetTolerance(0.001) sends (0.001, 0.0001, 0.01).
		/// </summary>
		public unsafe void SetTolerance()
		{
			alnk((global::BRepOffsetAPI_MakePipeShell*)_NativeInstance, 0.0001, 0.0001, 0.01);
			GC.KeepAlive(this);
		}

		public unsafe void SetTolerance(double Tol3d)
		{
			alnk((global::BRepOffsetAPI_MakePipeShell*)_NativeInstance, Tol3d, 0.0001, 0.01);
			GC.KeepAlive(this);
		}

		public unsafe void SetTolerance(double Tol3d, double BoundTol)
		{
			alnk((global::BRepOffsetAPI_MakePipeShell*)_NativeInstance, Tol3d, BoundTol, 0.01);
			GC.KeepAlive(this);
		}

		public unsafe void SetTolerance(double Tol3d, double BoundTol, double TolAngular)
		{
			alnk((global::BRepOffsetAPI_MakePipeShell*)_NativeInstance, Tol3d, BoundTol, TolAngular);
			GC.KeepAlive(this);
		}

		/// <summary>
		/// The degree and segment limits are passed through unchanged, with no range check here.
		/// </summary>
		public unsafe void SetMaxDegree(int NewMaxDegree)
		{
			alnj((global::BRepOffsetAPI_MakePipeShell*)_NativeInstance, NewMaxDegree);
			GC.KeepAlive(this);
		}

		public unsafe void SetMaxSegments(int NewMaxSegments)
		{
			alni((global::BRepOffsetAPI_MakePipeShell*)_NativeInstance, NewMaxSegments);
			GC.KeepAlive(this);
		}

		public unsafe void SetForceApproxC1(bool ForceApproxC1)
		{
			alnh((global::BRepOffsetAPI_MakePipeShell*)_NativeInstance, ForceApproxC1);
			GC.KeepAlive(this);
		}

		/// <summary>
		/// With no argument, the transition mode sent is BRepBuilderAPI_Transformed.
		/// </summary>
		public unsafe void SetTransitionMode()
		{
			alng((global::BRepOffsetAPI_MakePipeShell*)_NativeInstance, (global::BRepBuilderAPI_TransitionMode)BRepBuilderAPI_TransitionMode.BRepBuilderAPI_Transformed);
			GC.KeepAlive(this);
		}

		public unsafe void SetTransitionMode(BRepBuilderAPI_TransitionMode Mode)
		{
			alng((global::BRepOffsetAPI_MakePipeShell*)_NativeInstance, (global::BRepBuilderAPI_TransitionMode)Mode);
			GC.KeepAlive(this);
		}

		public unsafe void Simulate(int NumberOfSection, TopTools_ListOfShape Result)
		{
			alnf((global::BRepOffsetAPI_MakePipeShell*)_NativeInstance, NumberOfSection, Result.NativeInstance);
			GC.KeepAlive(this);
		}

		public unsafe bool MakeSolid()
		{
			bool result = alne((global::BRepOffsetAPI_MakePipeShell*)_NativeInstance);
			GC.KeepAlive(this);
			return result;
		}

		public unsafe double ErrorOnSurface()
		{
			double result = alnd((global::BRepOffsetAPI_MakePipeShell*)_NativeInstance);
			GC.KeepAlive(this);
			return result;
		}

		public unsafe void Profiles(TopTools_ListOfShape theProfiles)
		{
			NativeShapeList2* nativeInstance = theProfiles.NativeInstance;
			// Reads the 32-bit word stored 40 bytes into the native builder and passes it, with
			// the list's native pointer, to ljr instead of calling a builder routine.
			ljr(*(int*)((nint)_NativeInstance + 40), nativeInstance);
			GC.KeepAlive(this);
		}
	}
}
