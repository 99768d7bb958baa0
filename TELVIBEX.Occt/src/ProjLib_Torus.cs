/*
 * Adds a torus Init to a ProjLib_Projector wrapper. It passes the gp_Torus's native pointer to
 * Module1.apcx, along with the stored pointer cast to the torus type.
 */
using System;
using System.Runtime.CompilerServices;
using opencascade;

namespace TELVIBEX.Occt
{
    public sealed unsafe class ProjLib_Torus : ProjLib_Projector
    {
        public global::ProjLib_Torus* NativeInstance => (global::ProjLib_Torus*) _NativeInstance;
                public void Init(gp_Torus To)
                {
                    Module1.apcx((global::ProjLib_Torus*) _NativeInstance, To.NativeInstance);
                    GC.KeepAlive(this);
                }

    }
}
