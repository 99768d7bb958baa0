using System.Runtime.CompilerServices;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Upgrades small rational Bezier curves that have small weight poles.
    /// </summary>
    public sealed partial class ShapeUpgrade_FixSmallBezierCurves : ShapeUpgrade_FixSmallCurves
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe ShapeUpgrade_FixSmallBezierCurves(global::ShapeUpgrade_FixSmallBezierCurves* nativeInstance) : base((global::ShapeUpgrade_FixSmallCurves*)nativeInstance)
        {
        }

        public unsafe global::ShapeUpgrade_FixSmallBezierCurves* NativeInstance
        {
            get => (global::ShapeUpgrade_FixSmallBezierCurves*)_NativeInstance;
        }

        /// <summary>
        /// Wraps the pointer as given, with no null or kind check, since the class is sealed.
        /// </summary>
        public static unsafe new ShapeUpgrade_FixSmallBezierCurves CreateDowncasted(global::ShapeUpgrade_FixSmallBezierCurves* instance)
        {
            return new ShapeUpgrade_FixSmallBezierCurves(instance);
        }
    }
}
