using System;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Projection of a 3d curve on a cone
    /// </summary>  
    public sealed unsafe partial class ProjLib_Cone : ProjLib_Projector
    {
        public global::ProjLib_Cone* NativeInstance
        {
            get { return (global::ProjLib_Cone*)_NativeInstance; }
        }

        /// <summary>
        /// Initialization of a projection of 3D curve on a cone.
        /// </summary>  
        public void Init(gp_Cone Co)
        {
            // Co.NativeInstance is read before the call, so a null Co throws on the managed side.
            Methods.ProjLib_Cone_Init((global::ProjLib_Cone*)_NativeInstance, Co.NativeInstance);
            GC.KeepAlive(this);
        }
    }
}
