using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
	/// <summary>
	/// Splits a surface on simple parts using methods of descendant classes. This
	/// is a base tool for splitting surfaces. Methods SplitResult and
	/// Segments inherited from the parent class
	/// ShapeUpgrade_Tool return the result as a Shell of subfaces (if segment
	/// mode is off) and as a Wire of isolines splitting the surface (if segment mode
	/// is on).
	/// Parameter Segment is used in methods Perform and SetSegmentMode()
	/// </summary>
	public class ShapeUpgrade_SplitSurface : Standard_Transient
	{
		public unsafe ShapeUpgrade_SplitSurface(global::ShapeUpgrade_SplitSurface* nativeInstance) : base((global::Standard_Transient*)nativeInstance)
		{
		}

		public unsafe global::ShapeUpgrade_SplitSurface* NativeInstance
		{
			get => (global::ShapeUpgrade_SplitSurface*)_NativeInstance;
		}

		public static new unsafe ShapeUpgrade_SplitSurface CreateDowncasted(global::ShapeUpgrade_SplitSurface* instance)
		{
			// A null pointer gives null, not a wrapper.
			if (instance == null) return null;
			// IsKind also matches subclasses, so the first matching test in this order picks the
			// wrapper. Any other kind gets the base wrapper.
			if (OCCTInterop.Standard_Transient_IsKind((global::Standard_Transient*)instance, OCCTInterop.ShapeUpgrade_ConvertSurfaceToBezierBasis_get_type_descriptor()))
			{
				return new ShapeUpgrade_ConvertSurfaceToBezierBasis((global::ShapeUpgrade_ConvertSurfaceToBezierBasis*)instance);
			}
			if (OCCTInterop.Standard_Transient_IsKind((global::Standard_Transient*)instance, OCCTInterop.ShapeUpgrade_SplitSurfaceAngle_get_type_descriptor()))
			{
				return new ShapeUpgrade_SplitSurfaceAngle((global::ShapeUpgrade_SplitSurfaceAngle*)instance);
			}
			if (OCCTInterop.Standard_Transient_IsKind((global::Standard_Transient*)instance, OCCTInterop.ShapeUpgrade_SplitSurfaceArea_get_type_descriptor()))
			{
				return new ShapeUpgrade_SplitSurfaceArea((global::ShapeUpgrade_SplitSurfaceArea*)instance);
			}
			if (OCCTInterop.Standard_Transient_IsKind((global::Standard_Transient*)instance, OCCTInterop.ShapeUpgrade_SplitSurfaceContinuity_get_type_descriptor()))
			{
				return new ShapeUpgrade_SplitSurfaceContinuity((global::ShapeUpgrade_SplitSurfaceContinuity*)instance);
			}
			return new ShapeUpgrade_SplitSurface(instance);
		}

		/// <summary>
		/// Provides splitting surface on parts using parameters of a subclass,
		/// with segment mode on.
		/// </summary>
		public unsafe void Perform()
		{
			// Same as Perform(true).
			OCCTInterop.ShapeUpgrade_SplitSurface_Perform((global::ShapeUpgrade_SplitSurface*)_NativeInstance, true);
			GC.KeepAlive(this);
		}

		/// <summary>
		/// Provides splitting surface on parts using parameters of a subclass.
		/// Segment mode is taken into account.
		/// Duplicates information about the shape in shape extend tool. Result to
		/// wiremode or shellmode should be available by calling methods Status()
		/// inherited from the parent class.
		/// If methods Status() return DONE then result is contained in a shell.
		/// If Segment is true then the methods Status() return OK and the result is
		/// contained in a wire.
		/// </summary>
		/// <param name="Segment"></param>
		public unsafe void Perform([MarshalAs(UnmanagedType.U1)] bool Segment)
		{
			// Segment is marshalled as a one-byte bool.
			OCCTInterop.ShapeUpgrade_SplitSurface_Perform((global::ShapeUpgrade_SplitSurface*)_NativeInstance, Segment);
			GC.KeepAlive(this);
		}
	}
}
