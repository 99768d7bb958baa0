/*
 * Drives a native normal-projection builder. Init supplies the target shape, Add queues shapes to
 * project, and the setters pass parameters through. BuildWire returns a native flag and receives
 * the caller's list by its native pointer. Each method forwards to one native routine and keeps
 * the wrapper reachable until that routine returns.
 */
using System;
using static Module1;
namespace TELVIBEX.Occt
{
	public sealed class BRepOffsetAPI_NormalProjection : BRepBuilderAPI_MakeShape
	{
		public unsafe global::BRepOffsetAPI_NormalProjection* NativeInstance
		{
			get
			{
				return (global::BRepOffsetAPI_NormalProjection*)_NativeInstance;
			}
		}

		public unsafe void Init(TopoDS_Shape S)
		{
			almx((global::BRepOffsetAPI_NormalProjection*)_NativeInstance, S.NativeInstance);
			GC.KeepAlive(this);
		}

		public unsafe void Add(TopoDS_Shape ToProj)
		{
			almw((global::BRepOffsetAPI_NormalProjection*)_NativeInstance, ToProj.NativeInstance);
			GC.KeepAlive(this);
		}

		public unsafe void SetParams(double Tol3D, double Tol2D, GeomAbs_Shape InternalContinuity, int MaxDegree, int MaxSeg)
		{
			// Continuity is cast to the native enum with the same numeric value; tolerances,
			// degree and segment count are passed without checks.
			almv((global::BRepOffsetAPI_NormalProjection*)_NativeInstance, Tol3D, Tol2D, (global::GeomAbs_Shape)InternalContinuity, MaxDegree, MaxSeg);
			GC.KeepAlive(this);
		}

		public unsafe void SetMaxDistance(double MaxDist)
		{
			almu((global::BRepOffsetAPI_NormalProjection*)_NativeInstance, MaxDist);
			GC.KeepAlive(this);
		}

		/// <summary>
		/// With no argument, FaceBoundaries defaults to true, as does With3d in Compute3d().
		/// </summary>
		public unsafe void SetLimit()
		{
			almt((global::BRepOffsetAPI_NormalProjection*)_NativeInstance, true);
			GC.KeepAlive(this);
		}

		public unsafe void SetLimit(bool FaceBoundaries)
		{
			almt((global::BRepOffsetAPI_NormalProjection*)_NativeInstance, FaceBoundaries);
			GC.KeepAlive(this);
		}

		public unsafe void Compute3d()
		{
			alms((global::BRepOffsetAPI_NormalProjection*)_NativeInstance, true);
			GC.KeepAlive(this);
		}

		public unsafe void Compute3d(bool With3d)
		{
			alms((global::BRepOffsetAPI_NormalProjection*)_NativeInstance, With3d);
			GC.KeepAlive(this);
		}

		public unsafe bool BuildWire(TopTools_ListOfShape Liste)
		{
			// A null Liste throws NullReferenceException when its NativeInstance is read, before
			// the native call is made.
			bool result = almo((global::BRepOffsetAPI_NormalProjection*)_NativeInstance, Liste.NativeInstance);
			GC.KeepAlive(this);
			return result;
		}
	}
}
