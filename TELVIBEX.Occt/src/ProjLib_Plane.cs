namespace TELVIBEX.Occt
{
    /// <summary>
    /// Projection of a 3d curve on a plane
    /// </summary>  
    public sealed unsafe partial class ProjLib_Plane : ProjLib_Projector
    {
        /// <summary>
        /// The same native pointer as the base projector, viewed as a plane projector.
        /// </summary>
        public global::ProjLib_Plane* NativeInstance
        {
            get { return (global::ProjLib_Plane*)_NativeInstance; }
        }
    }
}
