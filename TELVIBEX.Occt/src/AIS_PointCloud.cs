/*
 * Wraps a native point cloud pointer and defines the display and selection mode numbers used with
 * it.
 */
namespace TELVIBEX.Occt
{
    public sealed unsafe partial class AIS_PointCloud : AIS_InteractiveObject
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe AIS_PointCloud(global::AIS_PointCloud* nativeInstance) : base((global::AIS_InteractiveObject*)nativeInstance)
        {
        }

        public global::AIS_PointCloud* NativeInstance
        {
            get { return (global::AIS_PointCloud*)_NativeInstance; }
        }

        public static AIS_PointCloud CreateDowncasted(global::AIS_PointCloud* instance)
        {
            return new AIS_PointCloud(instance);
        }

        /// <summary>
        /// The values are explicit and not contiguous: DisplayMode has no member for 1, while
        /// SelectionMode uses 1 for SubsetOfPoints. Names shared by both enums carry equal numbers.
        /// </summary>
        public enum DisplayMode : int
        {
            Points = 0,
            BndBox = 2,
        }

        public enum SelectionMode : int
        {
            Points = 0,
            SubsetOfPoints = 1,
            BndBox = 2,
        }
    }
}
