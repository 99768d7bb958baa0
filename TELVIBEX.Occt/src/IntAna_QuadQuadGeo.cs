/*
 * Wraps a native IntAna_QuadQuadGeo that intersects pairs of elementary surfaces. Ten Perform
 * overloads cover every pairing of cylinder, cone, sphere and torus. Each passes both native
 * pointers and a tolerance to the native object. Results are then read back through the done flag,
 * the result type, the solution count and HasCommonGen. Each method calls GC.KeepAlive after its
 * native call, so the wrapper stays reachable and cannot be finalized until that call returns.
 */
using System;

namespace TELVIBEX.Occt
{
	public sealed class IntAna_QuadQuadGeo : QuadQuadGeoHandleBase
	{
		public unsafe IntAna_QuadQuadGeo(global::IntAna_QuadQuadGeo* nativeInstance)
			: base(nativeInstance, false)
		{
		}

		public unsafe IntAna_QuadQuadGeo(global::IntAna_QuadQuadGeo* nativeInstance, bool deleteOnFinalize)
			: base(nativeInstance, deleteOnFinalize)
		{
		}

		public unsafe global::IntAna_QuadQuadGeo* NativeInstance => _NativeInstance;

		/// <summary>
		/// Tor1 and Tor2 reach the native call in that order; both must be non-null, since their
		/// NativeInstance is read.
		/// </summary>
		public unsafe void Perform(gp_Torus Tor1, gp_Torus Tor2, double Tol)
		{
			NativeMethods.Perform(_NativeInstance, Tor1.NativeInstance, Tor2.NativeInstance, Tol);
			GC.KeepAlive(this);
		}

		public unsafe void Perform(gp_Sphere Sph, gp_Torus Tor, double Tol)
		{
			NativeMethods.Perform(_NativeInstance, Sph.NativeInstance, Tor.NativeInstance, Tol);
			GC.KeepAlive(this);
		}

		public unsafe void Perform(gp_Cone Con, gp_Torus Tor, double Tol)
		{
			NativeMethods.Perform(_NativeInstance, Con.NativeInstance, Tor.NativeInstance, Tol);
			GC.KeepAlive(this);
		}

		public unsafe void Perform(gp_Cylinder Cyl, gp_Torus Tor, double Tol)
		{
			NativeMethods.Perform(_NativeInstance, Cyl.NativeInstance, Tor.NativeInstance, Tol);
			GC.KeepAlive(this);
		}

		public unsafe void Perform(gp_Cone Con1, gp_Cone Con2, double Tol)
		{
			NativeMethods.Perform(_NativeInstance, Con1.NativeInstance, Con2.NativeInstance, Tol);
			GC.KeepAlive(this);
		}

		public unsafe void Perform(gp_Sphere Sph, gp_Cone Con, double Tol)
		{
			NativeMethods.Perform(_NativeInstance, Sph.NativeInstance, Con.NativeInstance, Tol);
			GC.KeepAlive(this);
		}

		public unsafe void Perform(gp_Sphere Sph1, gp_Sphere Sph2, double Tol)
		{
			NativeMethods.Perform(_NativeInstance, Sph1.NativeInstance, Sph2.NativeInstance, Tol);
			GC.KeepAlive(this);
		}

		public unsafe void Perform(gp_Cylinder Cyl, gp_Cone Con, double Tol)
		{
			NativeMethods.Perform(_NativeInstance, Cyl.NativeInstance, Con.NativeInstance, Tol);
			GC.KeepAlive(this);
		}

		public unsafe void Perform(gp_Cylinder Cyl, gp_Sphere Sph, double Tol)
		{
			NativeMethods.Perform(_NativeInstance, Cyl.NativeInstance, Sph.NativeInstance, Tol);
			GC.KeepAlive(this);
		}

		public unsafe void Perform(gp_Cylinder Cyl1, gp_Cylinder Cyl2, double Tol)
		{
			NativeMethods.Perform(_NativeInstance, Cyl1.NativeInstance, Cyl2.NativeInstance, Tol);
			GC.KeepAlive(this);
		}

		/// <summary>
		/// Reads the first byte of the native object as the done flag, nonzero meaning true;
		/// nothing here checks that Perform has run.
		/// </summary>
		public unsafe bool IsDone()
		{
			bool result = *(byte*)_NativeInstance != 0;
			GC.KeepAlive(this);
			return result;
		}

		public unsafe IntAna_ResultType TypeInter()
		{
			// The native enum is cast straight to the managed IntAna_ResultType, which relies on
			// both enums sharing underlying values.
			global::IntAna_ResultType result = NativeMethods.TypeInter(_NativeInstance);
			GC.KeepAlive(this);
			return (IntAna_ResultType)result;
		}

		/// <summary>
		/// Returned as the native side reports it; this method does not consult IsDone first.
		/// </summary>
		public unsafe int NbSolutions()
		{
			int result = NativeMethods.NbSolutions(_NativeInstance);
			GC.KeepAlive(this);
			return result;
		}

		public unsafe bool HasCommonGen()
		{
			bool result = NativeMethods.HasCommonGen(_NativeInstance);
			GC.KeepAlive(this);
			return result;
		}
	}
}
