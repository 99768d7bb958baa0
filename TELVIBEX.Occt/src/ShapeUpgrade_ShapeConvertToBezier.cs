using System;
using System.Runtime.CompilerServices;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// A tool for converting the shape to Bezier format. 
    /// Inherits ShapeDivide
    /// </summary>
    public sealed partial class ShapeUpgrade_ShapeConvertToBezier : ShapeUpgrade_ShapeDivide
    {
        public unsafe ShapeUpgrade_ShapeConvertToBezier(global::ShapeUpgrade_ShapeConvertToBezier* nativeInstance) : base((global::ShapeUpgrade_ShapeDivide*)nativeInstance)
        {
        }

        /// <summary>
        /// Ten flags occupy consecutive single bytes at offsets 80 through 89 of the native object,
        /// in the order of the setters below. Each offset must match the native class layout, or a
        /// neighbouring flag is changed instead.
        /// </summary>
        public unsafe global::ShapeUpgrade_ShapeConvertToBezier* NativeInstance
        {
            get => (global::ShapeUpgrade_ShapeConvertToBezier*)_NativeInstance;
        }

        /// <summary>
        /// Sets mode for conversion pcurves to bezier or bspline
        /// </summary>
        /// <param name="mode"></param>
        public unsafe void Set2dConversion(bool mode)
        {
            *(bool*)((nint)_NativeInstance + 80) = mode;
            // Only one byte is written. No native code runs when a flag changes.
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Get the status of mode for conversion pcurves to bezier or bspline
        /// </summary>
        /// <returns></returns>
        public unsafe bool Get2dConversion()
        {
            // Any nonzero byte reads as true, while the setters store only 0 or 1.
            var __ret = *(byte*)((nint)_NativeInstance + 80) != 0;
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Sets mode for conversion curves3D to bezier or bspline
        /// </summary>
        /// <param name="mode"></param>
        public unsafe void Set3dConversion(bool mode)
        {
            *(bool*)((nint)_NativeInstance + 81) = mode;
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Get the status of mode for conversion curves3D to bezier or bspline
        /// </summary>
        /// <returns></returns>
        public unsafe bool Get3dConversion()
        {
            var __ret = *(byte*)((nint)_NativeInstance + 81) != 0;
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Sets mode for conversion surfaces to bezier or bspline
        /// </summary>
        /// <param name="mode"></param>
        public unsafe void SetSurfaceConversion(bool mode)
        {
            *(bool*)((nint)_NativeInstance + 82) = mode;
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Get the status of mode for conversion surfaces to bezier or bspline
        /// </summary>
        /// <returns></returns>
        public unsafe bool GetSurfaceConversion()
        {
            var __ret = *(byte*)((nint)_NativeInstance + 82) != 0;
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Sets mode for 3d convert of the surfaces, containing linear curves
        /// </summary>
        /// <param name="mode"></param>
        public unsafe void Set3dLineConversion(bool mode)
        {
            *(bool*)((nint)_NativeInstance + 83) = mode;
            // 3d line, circle and conic flags sit at offsets 83, 84 and 85.
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Get the status of mode for 3d convert of the surfaces, containing linear curves
        /// </summary>
        /// <returns></returns>
        public unsafe bool Get3dLineConversion()
        {
            var __ret = *(byte*)((nint)_NativeInstance + 83) != 0;
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Sets mode for 3d convert of the surfaces, containing circles
        /// </summary>
        /// <param name="mode"></param>
        public unsafe void Set3dCircleConversion(bool mode)
        {
            *(bool*)((nint)_NativeInstance + 84) = mode;
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Get the status of mode for 3d convert of the surfaces, containing circles
        /// </summary>
        /// <returns></returns>
        public unsafe bool Get3dCircleConversion()
        {
            var __ret = *(byte*)((nint)_NativeInstance + 84) != 0;
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Sets mode for 3d convert of the surfaces, containing conics
        /// </summary>
        /// <param name="mode"></param>
        public unsafe void Set3dConicConversion(bool mode)
        {
            *(bool*)((nint)_NativeInstance + 85) = mode;
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Get the status of mode for 3d convert of the surfaces, containing conics
        /// </summary>
        /// <returns></returns>
        public unsafe bool Get3dConicConversion()
        {
            var __ret = *(byte*)((nint)_NativeInstance + 85) != 0;
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Sets mode for 3d convert of resulting surface from Bezier plane,
        /// to fill shape by plane instead of surface.
        /// Orientation information is lost.
        /// </summary>
        /// <param name="mode"></param>
        public unsafe void SetPlaneMode(bool mode)
        {
            *(bool*)((nint)_NativeInstance + 86) = mode;
            // Plane, revolution, extrusion and BSpline flags sit at offsets 86 to 89. They are
            // separate from the flags of the same names in
            // ShapeUpgrade_ConvertSurfaceToBezierBasis, which live in a different native object.
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Get the status of mode for 3d convert of resulting surface from Bezier plane,
        /// to fill shape by plane instead of surface.
        /// Orientation information is lost.
        /// </summary>
        /// <returns></returns>
        public unsafe bool GetPlaneMode()
        {
            var __ret = *(byte*)((nint)_NativeInstance + 86) != 0;
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Sets mode for 3d convert of resulting surface from Bezier from surface,
        /// to fill shape by BezierRevolution instead
        /// </summary>
        /// <param name="mode"></param>
        public unsafe void SetRevolutionMode(bool mode)
        {
            *(bool*)((nint)_NativeInstance + 87) = mode;
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Get the status of mode for 3d convert of resulting surface from Bezier from surface,
        /// to fill shape by BezierRevolution instead
        /// </summary>
        /// <returns></returns>
        public unsafe bool GetRevolutionMode()
        {
            var __ret = *(byte*)((nint)_NativeInstance + 87) != 0;
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Sets mode for 3d convert of resulting surface from Bezier extrusion,
        /// to fill shape by SurfExtrusion instead
        /// </summary>
        /// <param name="mode"></param>
        public unsafe void SetExtrusionMode(bool mode)
        {
            *(bool*)((nint)_NativeInstance + 88) = mode;
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Get the status of mode for 3d convert of resulting surface from Bezier extrusion,
        /// to fill shape by SurfExtrusion instead
        /// </summary>
        /// <returns></returns>
        public unsafe bool GetExtrusionMode()
        {
            var __ret = *(byte*)((nint)_NativeInstance + 88) != 0;
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Sets mode for 3d convert of surface or curve from Geom to Bezier basis,
        /// to convert Geom surfaces or curves to their BSpline repsentations.
        /// </summary>
        /// <param name="mode"></param>
        public unsafe void SetBSplineMode(bool mode)
        {
            *(bool*)((nint)_NativeInstance + 89) = mode;
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Get the status of mode for 3d convert of surface or curve from Geom to Bezier basis,
        /// converting Geom surfaces or curves to their BSpline repsentations.
        /// </summary>
        /// <returns></returns>
        public unsafe bool GetBSplineMode()
        {
            // Reads offset 89, the last of the ten flags.
            var __ret = *(byte*)((nint)_NativeInstance + 89) != 0;
            GC.KeepAlive(this);
            return __ret;
        }
    }
}
