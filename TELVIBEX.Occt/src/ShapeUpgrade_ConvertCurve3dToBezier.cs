using System;
using System.Runtime.CompilerServices;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Works like
    /// SplitCurve3d, but instead of simple splitting each
    /// segment is converted to Bezier curve if it differs more than on Precision
    /// from its approximation by Bezier.
    /// 
    /// There are also flags for conversion into
    /// Geom_BSplineCurve which can represent the original
    /// curve exactly.
    /// </summary>
    public sealed partial class ShapeUpgrade_ConvertCurve3dToBezier : ShapeUpgrade_SplitCurve3d
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe ShapeUpgrade_ConvertCurve3dToBezier(global::ShapeUpgrade_ConvertCurve3dToBezier* nativeInstance) : base((global::ShapeUpgrade_SplitCurve3d*)nativeInstance)
        {
        }

        /// <summary>
        /// The line, circle and conic flags are single bytes at offsets 36, 37 and 38 of the native
        /// object. These offsets must match the native class layout, or a different field is read
        /// or written.
        /// </summary>
        public unsafe global::ShapeUpgrade_ConvertCurve3dToBezier* NativeInstance
        {
            get => (global::ShapeUpgrade_ConvertCurve3dToBezier*)_NativeInstance;
        }

        /// <summary>
        /// Sets/Unsets conversion into Bezier of the B-spline curve which
        /// is linear.
        /// </summary>
        /// <param name="mode"></param>
        public unsafe void SetLineMode(bool mode)
        {
            *(bool*)((nint)_NativeInstance + 36) = mode;
            // Only the byte is changed. No native code runs, so nothing else in the native object
            // is updated.
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Returns conversion status into bezier of the B-spline curve which
        /// is linear.
        /// </summary>
        /// <returns></returns>
        public unsafe bool GetLineMode()
        {
            // Any nonzero byte reads as true, while the setters store only 0 or 1.
            var __ret = *(byte*)((nint)_NativeInstance + 36) != 0;
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Sets/Unsets conversion into Bezier of the B-spline curve which
        /// is circular.
        /// </summary>
        /// <param name="mode"></param>
        public unsafe void SetCircleMode(bool mode)
        {
            *(bool*)((nint)_NativeInstance + 37) = mode;
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Returns conversion status into bezier of the B-spline curve which
        /// is circular.
        /// </summary>
        /// <returns></returns>
        public unsafe bool GetCircleMode()
        {
            var __ret = *(byte*)((nint)_NativeInstance + 37) != 0;
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Sets/Unsets conversion into Bezier of the B-spline curve which
        /// is conical.
        /// </summary>
        /// <param name="mode"></param>
        public unsafe void SetConicMode(bool mode)
        {
            *(bool*)((nint)_NativeInstance + 38) = mode;
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Returns conversion status into bezier of the B-spline curve which
        /// is conical.
        /// </summary>
        /// <returns></returns>
        public unsafe bool GetConicMode()
        {
            var __ret = *(byte*)((nint)_NativeInstance + 38) != 0;
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Wraps the pointer as given, with no null or kind check, since the class is sealed.
        /// </summary>
        public static unsafe new ShapeUpgrade_ConvertCurve3dToBezier CreateDowncasted(global::ShapeUpgrade_ConvertCurve3dToBezier* instance)
        {
            return new ShapeUpgrade_ConvertCurve3dToBezier(instance);
        }
    }
}
