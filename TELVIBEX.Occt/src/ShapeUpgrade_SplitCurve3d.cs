/*
 * Wraps a native 3D curve splitting tool and turns a native pointer into the wrapper that fits its
 * native type. CreateDowncasted runs the native kind check against each known subtype in turn and
 * falls back to this base wrapper.
 */
using System.Runtime.CompilerServices;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Provides methods for splitting curve 3ds by criterion (depends on subclass, or without any)
    /// </summary>
    public partial class ShapeUpgrade_SplitCurve3d : ShapeUpgrade_SplitCurve
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe ShapeUpgrade_SplitCurve3d(global::ShapeUpgrade_SplitCurve3d* nativeInstance) : base((global::ShapeUpgrade_SplitCurve*)nativeInstance)
        {
        }

        public unsafe global::ShapeUpgrade_SplitCurve3d* NativeInstance
        {
            get => (global::ShapeUpgrade_SplitCurve3d*)_NativeInstance;
        }

        public static unsafe new ShapeUpgrade_SplitCurve3d CreateDowncasted(global::ShapeUpgrade_SplitCurve3d* instance)
        {
            // A null pointer returns null rather than a wrapper around nothing.
            if (instance == null)
            {
                return null;
            }

            // The checks run in order and the first match returns. A pointer that passes both
            // checks therefore gets the Bezier conversion wrapper.
            if (OCCTInterop.Standard_Transient_IsKind((global::Standard_Transient*)instance, OCCTInterop.ShapeUpgrade_ConvertCurve3dToBezier_get_type_descriptor()))
            {
                return new ShapeUpgrade_ConvertCurve3dToBezier((global::ShapeUpgrade_ConvertCurve3dToBezier*)instance);
            }
            if (OCCTInterop.Standard_Transient_IsKind((global::Standard_Transient*)instance, OCCTInterop.ShapeUpgrade_SplitCurve3dContinuity_get_type_descriptor()))
            {
                return new ShapeUpgrade_SplitCurve3dContinuity((global::ShapeUpgrade_SplitCurve3dContinuity*)instance);
            }
            return new ShapeUpgrade_SplitCurve3d(instance);
        }
    }
}
