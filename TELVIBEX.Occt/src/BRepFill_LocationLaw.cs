/*
 * Wraps a native BRepFill_LocationLaw and forwards each query to native code, filling in default
 * tolerances and location where overloads omit them. CreateDowncasted runs native type tests to
 * choose the managed wrapper class. Callers then get a BRepFill_ACRLaw, BRepFill_EdgeOnSurfLaw or
 * Edge3DLaw-based wrapper instead of the plain base when a test matches.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
	public class BRepFill_LocationLaw : Standard_Transient
	{
		public unsafe BRepFill_LocationLaw(global::BRepFill_LocationLaw* nativeInstance)
			: base((global::Standard_Transient*)nativeInstance)
		{
		}

		public unsafe global::BRepFill_LocationLaw* NativeInstance => (global::BRepFill_LocationLaw*)_NativeInstance;

		public unsafe void DeleteTransform()
		{
			Module1.ajcg(NativeInstance);
			GC.KeepAlive(this);
		}

		/// <summary>
		/// Equivalent to NbHoles(1E-07).
		/// </summary>
		public unsafe int NbHoles()
		{
			int result = Module1.ajcf(NativeInstance, 1E-07);
			GC.KeepAlive(this);
			return result;
		}

		public unsafe int NbHoles(double Tol)
		{
			int result = Module1.ajcf(NativeInstance, Tol);
			GC.KeepAlive(this);
			return result;
		}

		public unsafe void Holes(TColStd_Array1OfInteger Interval)
		{
			Module1.ajce(NativeInstance, Interval.NativeInstance);
			GC.KeepAlive(this);
		}

		public unsafe int NbLaw()
		{
			int result = Module1.ajcd(NativeInstance);
			GC.KeepAlive(this);
			return result;
		}

		/// <summary>
		/// Passes 0 as Location; the six-argument overload lets the caller choose it.
		/// </summary>
		public unsafe void PerformVertex(int Index, TopoDS_Vertex InputVertex, double TolMin, TopoDS_Vertex OutputVertex)
		{
			Module1.ajbz(NativeInstance, Index, InputVertex.NativeInstance, TolMin, OutputVertex.NativeInstance, 0);
			GC.KeepAlive(this);
		}

		public unsafe void PerformVertex(int Index, TopoDS_Vertex InputVertex, double TolMin, TopoDS_Vertex OutputVertex, int Location)
		{
			Module1.ajbz(NativeInstance, Index, InputVertex.NativeInstance, TolMin, OutputVertex.NativeInstance, Location);
			GC.KeepAlive(this);
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool IsClosed()
		{
			bool result = Module1.ajbx(NativeInstance);
			GC.KeepAlive(this);
			return result;
		}

		/// <summary>
		/// Uses a spatial tolerance of 1E-07 and an angular tolerance of 1E-4; the two-argument
		/// overload keeps the same angular default.
		/// </summary>
		public unsafe int IsG1(int Index)
		{
			int result = Module1.ajbw(NativeInstance, Index, 1E-07, 1E-4);
			GC.KeepAlive(this);
			return result;
		}

		public unsafe int IsG1(int Index, double SpatialTolerance)
		{
			int result = Module1.ajbw(NativeInstance, Index, SpatialTolerance, 1E-4);
			GC.KeepAlive(this);
			return result;
		}

		public unsafe int IsG1(int Index, double SpatialTolerance, double AngularTolerance)
		{
			int result = Module1.ajbw(NativeInstance, Index, SpatialTolerance, AngularTolerance);
			GC.KeepAlive(this);
			return result;
		}

		public unsafe void D0(double Abscissa, TopoDS_Shape Section)
		{
			Module1.ajbv(NativeInstance, Abscissa, Section.NativeInstance);
			GC.KeepAlive(this);
		}

		public unsafe double Abscissa(int Index, double Param)
		{
			double result = Module1.ajbt(NativeInstance, Index, Param);
			GC.KeepAlive(this);
			return result;
		}

		/// <summary>
		/// Returns null for a null pointer. Otherwise it tests the object with Module1.ajbs against
		/// the values from ajbr, ajbq and ajbp, in that order, and builds the wrapper for the first
		/// match, so an object passing more than one test gets the earliest class.
		/// BRepFill_Edge3DLaw goes through its own CreateDowncasted, and an object that matches
		/// none falls back to a plain BRepFill_LocationLaw.
		/// </summary>
		public unsafe static BRepFill_LocationLaw? CreateDowncasted(global::BRepFill_LocationLaw* instance)
		{
			BRepFill_LocationLaw? result;
			if (instance == null)
			{
				result = null;
			}
			else if (Module1.ajbs((global::Standard_Transient*)instance, Module1.ajbr()))
			{
				result = new BRepFill_ACRLaw((global::BRepFill_ACRLaw*)instance);
			}
			else if (Module1.ajbs((global::Standard_Transient*)instance, Module1.ajbq()))
			{
				result = BRepFill_Edge3DLaw.CreateDowncasted((global::BRepFill_Edge3DLaw*)instance);
			}
			else if (Module1.ajbs((global::Standard_Transient*)instance, Module1.ajbp()))
			{
				result = new BRepFill_EdgeOnSurfLaw((global::BRepFill_EdgeOnSurfLaw*)instance);
			}
			else
			{
				result = new BRepFill_LocationLaw(instance);
			}
			return result;
		}
	}
}
