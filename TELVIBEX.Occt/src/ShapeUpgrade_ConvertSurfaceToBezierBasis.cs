using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Converts Surface from Geom to Bezier basis. It can be any kind of Bezier
    /// surface including rational.
    /// 
    /// Inherits
    /// SplitSurface, splits the bezier surface.
    /// </summary>
    public sealed partial class ShapeUpgrade_ConvertSurfaceToBezierBasis : ShapeUpgrade_SplitSurface
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe ShapeUpgrade_ConvertSurfaceToBezierBasis(global::ShapeUpgrade_ConvertSurfaceToBezierBasis* nativeInstance) : base((global::ShapeUpgrade_SplitSurface*)nativeInstance)
        {
        }

        /// <summary>
        /// The plane, revolution, extrusion and BSpline flags are single bytes at offsets 68, 69,
        /// 70 and 71 of the native object. These offsets must match the native class layout.
        /// </summary>
        public unsafe global::ShapeUpgrade_ConvertSurfaceToBezierBasis* NativeInstance
        {
            get => (global::ShapeUpgrade_ConvertSurfaceToBezierBasis*)_NativeInstance;
        }

        /// <summary>
        /// Sets/Unsets mode to convert Plane to Bezier. In this case information about
        /// position is lost.
        /// </summary>
        /// <param name="mode"></param>
        public unsafe void SetPlaneMode(bool mode)
        {
            *(bool*)((nint)_NativeInstance + 68) = mode;
            // Only the byte is written. No native code runs when a mode changes.
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Returns mode to convert Plane to Bezier. In this case information about
        /// position is lost.
        /// </summary>
        /// <returns></returns>
        public unsafe bool GetPlaneMode()
        {
            // Any nonzero byte reads as true, while the setters store only 0 or 1.
            var __ret = *(byte*)((nint)_NativeInstance + 68) != 0;
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Sets/Unsets mode to convert Surface of revolution to Bezier.
        /// </summary>
        /// <param name="mode"></param>
        public unsafe void SetRevolutionMode(bool mode)
        {
            *(bool*)((nint)_NativeInstance + 69) = mode;
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Returns mode to convert Surface of revolution to Bezier.
        /// </summary>
        /// <returns></returns>
        public unsafe bool GetRevolutionMode()
        {
            var __ret = *(byte*)((nint)_NativeInstance + 69) != 0;
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Sets/Unsets mode to convert Surface of Linear extrusion to Bezier.
        /// </summary>
        /// <param name="mode"></param>
        public unsafe void SetExtrusionMode(bool mode)
        {
            *(bool*)((nint)_NativeInstance + 70) = mode;
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Returns mode to convert Surface of Linear extrusion to Bezier.
        /// </summary>
        /// <returns></returns>
        public unsafe bool GetExtrusionMode()
        {
            var __ret = *(byte*)((nint)_NativeInstance + 70) != 0;
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Sets/Unsets mode to convert Surface to BSpline. In this case additional
        /// knots are inserted into the result BSpline.
        /// </summary>
        /// <param name="mode"></param>
        public unsafe void SetBSplineMode(bool mode)
        {
            *(bool*)((nint)_NativeInstance + 71) = mode;
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Returns mode to convert Surface to BSpline. In this case additional
        /// knots are inserted into the result BSpline.
        /// </summary>
        /// <returns></returns>
        public unsafe bool GetBSplineMode()
        {
            // These flags belong to this tool only. ShapeUpgrade_ShapeConvertToBezier keeps its
            // own flags of the same names at other offsets, so setting one does not set the other.
            var __ret = *(byte*)((nint)_NativeInstance + 71) != 0;
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Wraps the pointer as given, with no null or kind check, since the class is sealed.
        /// </summary>
        public static unsafe new ShapeUpgrade_ConvertSurfaceToBezierBasis CreateDowncasted(global::ShapeUpgrade_ConvertSurfaceToBezierBasis* instance)
        {
            return new ShapeUpgrade_ConvertSurfaceToBezierBasis(instance);
        }
    }
}
