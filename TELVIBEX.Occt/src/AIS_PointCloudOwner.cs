/*
 * Wraps a native point cloud owner pointer as a selection entity owner, exposing only the typed
 * pointer and a factory.
 */
namespace TELVIBEX.Occt
{
    public sealed unsafe partial class AIS_PointCloudOwner : SelectMgr_EntityOwner
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe AIS_PointCloudOwner(global::AIS_PointCloudOwner* nativeInstance) : base((global::SelectMgr_EntityOwner*)nativeInstance)
        {
        }

        public global::AIS_PointCloudOwner* NativeInstance
        {
            get { return (global::AIS_PointCloudOwner*)_NativeInstance; }
        }

        /// <summary>
        /// Builds a fresh wrapper around the given pointer on each call.
        /// </summary>
        public static AIS_PointCloudOwner CreateDowncasted(global::AIS_PointCloudOwner* instance)
        {
            return new AIS_PointCloudOwner(instance);
        }
    }
}
