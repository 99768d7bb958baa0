/*
 * Wraps a native loft builder. Init resets it with solid, ruled and precision choices, AddWire and
 * AddVertex supply sections, and the setters and getters forward smoothing, continuity, weights,
 * degree and mutable-input options to native routines. GetStatus is the one call that skips the
 * native routines and reads the error status straight from the object's memory. Every call ends
 * with GC.KeepAlive so the wrapper stays reachable until the native work is done.
 */
using System;
using static Module1;
namespace TELVIBEX.Occt
{
	public sealed partial class BRepOffsetAPI_ThruSections : BRepBuilderAPI_MakeShape
	{
		internal unsafe global::BRepOffsetAPI_ThruSections* NativeInstance
		{
			get
			{
				return (global::BRepOffsetAPI_ThruSections*)_NativeInstance;
			}
		}

		/// <summary>
		/// The defaults are isSolid false, ruled false and pres3d 1E-06, so Init(true) sends (true,
		/// false, 1E-06).
		/// </summary>
		public unsafe void Init()
		{
			almm((global::BRepOffsetAPI_ThruSections*)_NativeInstance, false, false, 1E-06);
			GC.KeepAlive(this);
		}

		public unsafe void Init(bool isSolid)
		{
			almm((global::BRepOffsetAPI_ThruSections*)_NativeInstance, isSolid, false, 1E-06);
			GC.KeepAlive(this);
		}

		public unsafe void Init(bool isSolid, bool ruled)
		{
			almm((global::BRepOffsetAPI_ThruSections*)_NativeInstance, isSolid, ruled, 1E-06);
			GC.KeepAlive(this);
		}

		public unsafe void Init(bool isSolid, bool ruled, double pres3d)
		{
			almm((global::BRepOffsetAPI_ThruSections*)_NativeInstance, isSolid, ruled, pres3d);
			GC.KeepAlive(this);
		}

		public unsafe void AddWire(TopoDS_Wire wire)
		{
			// A null wire throws NullReferenceException when its NativeInstance is read, before
			// anything is added.
			alml((global::BRepOffsetAPI_ThruSections*)_NativeInstance, wire.NativeInstance);
			GC.KeepAlive(this);
		}

		public unsafe void AddVertex(TopoDS_Vertex aVertex)
		{
			almk((global::BRepOffsetAPI_ThruSections*)_NativeInstance, aVertex.NativeInstance);
			GC.KeepAlive(this);
		}

		public unsafe void CheckCompatibility()
		{
			// With no argument, the check flag sent is true.
			almj((global::BRepOffsetAPI_ThruSections*)_NativeInstance, true);
			GC.KeepAlive(this);
		}

		public unsafe void CheckCompatibility(bool check)
		{
			almj((global::BRepOffsetAPI_ThruSections*)_NativeInstance, check);
			GC.KeepAlive(this);
		}

		public unsafe void SetSmoothing(bool UseSmoothing)
		{
			almi((global::BRepOffsetAPI_ThruSections*)_NativeInstance, UseSmoothing);
			GC.KeepAlive(this);
		}

		public unsafe void SetContinuity(GeomAbs_Shape C)
		{
			almh((global::BRepOffsetAPI_ThruSections*)_NativeInstance, (global::GeomAbs_Shape)C);
			GC.KeepAlive(this);
		}

		public unsafe void SetCriteriumWeight(double W1, double W2, double W3)
		{
			// The three weights are passed through unchanged, with no range or sign check here.
			almg((global::BRepOffsetAPI_ThruSections*)_NativeInstance, W1, W2, W3);
			GC.KeepAlive(this);
		}

		public unsafe void SetMaxDegree(int MaxDeg)
		{
			almf((global::BRepOffsetAPI_ThruSections*)_NativeInstance, MaxDeg);
			GC.KeepAlive(this);
		}

		public unsafe GeomAbs_Shape Continuity()
		{
			global::GeomAbs_Shape result = alme((global::BRepOffsetAPI_ThruSections*)_NativeInstance);
			GC.KeepAlive(this);
			return (GeomAbs_Shape)result;
		}

		public unsafe int MaxDegree()
		{
			int result = almd((global::BRepOffsetAPI_ThruSections*)_NativeInstance);
			GC.KeepAlive(this);
			return result;
		}

		public unsafe bool UseSmoothing()
		{
			bool result = almc((global::BRepOffsetAPI_ThruSections*)_NativeInstance);
			GC.KeepAlive(this);
			return result;
		}

		public unsafe void SetMutableInput(bool theIsMutableInput)
		{
			allx((global::BRepOffsetAPI_ThruSections*)_NativeInstance, theIsMutableInput);
			GC.KeepAlive(this);
		}

		public unsafe bool IsMutableInput()
		{
			bool result = allw((global::BRepOffsetAPI_ThruSections*)_NativeInstance);
			GC.KeepAlive(this);
			return result;
		}

		public unsafe BRepFill_ThruSectionErrorStatus GetStatus()
		{
			// The status int sits 272 bytes into the native builder and is cast straight to
			// BRepFill_ThruSectionErrorStatus, so its value must match the enum's numbering.
			int result = *(int*)((nint)_NativeInstance + 272);
			GC.KeepAlive(this);
			return (BRepFill_ThruSectionErrorStatus)result;
		}
	}
}
