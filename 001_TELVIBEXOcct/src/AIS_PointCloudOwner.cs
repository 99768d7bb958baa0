namespace TELVIBEX.Occt
{
    public sealed unsafe partial class AIS_PointCloudOwner : SelectMgr_EntityOwner
    {
        public global::AIS_PointCloudOwner* NativeInstance
        {
            get { return (global::AIS_PointCloudOwner*)_NativeInstance; }
        }

        /// <summary>
        /// Wraps the pointer as given, with no null or type check.
        /// </summary>
        public static AIS_PointCloudOwner CreateDowncasted(global::AIS_PointCloudOwner* instance)
        {
            return new AIS_PointCloudOwner(instance);
        }
    }
}
