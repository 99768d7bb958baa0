using System;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Projection of a 3d curve on a cylinder surface
    /// </summary>  
    public sealed unsafe partial class ProjLib_Cylinder : ProjLib_Projector
    {
        public global::ProjLib_Cylinder* NativeInstance
        {
            get { return (global::ProjLib_Cylinder*)_NativeInstance; }
        }

        /// <summary>
        /// Initialization of a projection of 3D curve on a cylinder.
        /// </summary>  
        public void Init(gp_Cylinder Cyl)
        {
            // Cyl.NativeInstance is read before the call, so a null Cyl throws on the managed
            // side.
            Methods.ProjLib_Cylinder_Init((global::ProjLib_Cylinder*)_NativeInstance, Cyl.NativeInstance);
            GC.KeepAlive(this);
        }
    }
}
