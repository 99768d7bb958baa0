using System.Runtime.CompilerServices;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Works like SplitCurve2d, but instead of simple splitting each segment is
    /// converted to Bezier curve if it differs more than on Precision from its
    /// approximation by Bezier.
    /// </summary>
    public sealed partial class ShapeUpgrade_ConvertCurve2dToBezier : ShapeUpgrade_SplitCurve2d
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe ShapeUpgrade_ConvertCurve2dToBezier(global::ShapeUpgrade_ConvertCurve2dToBezier* nativeInstance) : base((global::ShapeUpgrade_SplitCurve2d*)nativeInstance)
        {
        }

        public unsafe global::ShapeUpgrade_ConvertCurve2dToBezier* NativeInstance
        {
            get => (global::ShapeUpgrade_ConvertCurve2dToBezier*)_NativeInstance;
        }

        /// <summary>
        /// Wraps the pointer as given, with no null or kind check. The class is sealed, so the
        /// result is always this type.
        /// </summary>
        public static unsafe new ShapeUpgrade_ConvertCurve2dToBezier CreateDowncasted(global::ShapeUpgrade_ConvertCurve2dToBezier* instance)
        {
            return new ShapeUpgrade_ConvertCurve2dToBezier(instance);
        }
    }
}
