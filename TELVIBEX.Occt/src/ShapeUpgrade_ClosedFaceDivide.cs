using System;
using System.Runtime.CompilerServices;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Performs splitting closed faces using ShapeUpgrade_SplitSurfaceContinuity
    /// </summary>
    public sealed partial class ShapeUpgrade_ClosedFaceDivide : ShapeUpgrade_FaceDivide
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe ShapeUpgrade_ClosedFaceDivide(global::ShapeUpgrade_ClosedFaceDivide* nativeInstance) : base((global::ShapeUpgrade_FaceDivide*)nativeInstance)
        {
        }

        public unsafe global::ShapeUpgrade_ClosedFaceDivide* NativeInstance
        {
            get => (global::ShapeUpgrade_ClosedFaceDivide*)_NativeInstance;
        }

        /// <summary>
        /// Set number of additional U or V splitting points inside face
        /// </summary>
        /// <param name="num"></param>
        public unsafe void SetNbSplitPoints(int num)
        {
            // num is forwarded unchanged, with no range check here.
            OCCTInterop.ShapeUpgrade_ClosedFaceDivide_SetNbSplitPoints((global::ShapeUpgrade_ClosedFaceDivide*)_NativeInstance, num);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Returns number of additional spltting points.
        /// </summary>
        /// <returns></returns>
        public unsafe int GetNbSplitPoints()
        {
            var __ret = OCCTInterop.ShapeUpgrade_ClosedFaceDivide_GetNbSplitPoints((global::ShapeUpgrade_ClosedFaceDivide*)_NativeInstance);
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Wraps the pointer as given, with no null or kind check, since the class is sealed.
        /// </summary>
        public static unsafe new ShapeUpgrade_ClosedFaceDivide CreateDowncasted(global::ShapeUpgrade_ClosedFaceDivide* instance)
        {
            return new ShapeUpgrade_ClosedFaceDivide(instance);
        }
    }
}
