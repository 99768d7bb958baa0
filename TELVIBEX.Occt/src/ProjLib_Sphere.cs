/*
 * Adds sphere-specific calls to a ProjLib_Projector wrapper. Init passes the gp_Sphere's native
 * pointer to Module1.apda, and SetInBounds passes U to Module1.apcz. Both calls use the stored
 * base pointer cast to the sphere type.
 */
using System;
using System.Runtime.CompilerServices;
using opencascade;

namespace TELVIBEX.Occt
{
    public sealed unsafe class ProjLib_Sphere : ProjLib_Projector
    {
        public global::ProjLib_Sphere* NativeInstance => (global::ProjLib_Sphere*) _NativeInstance;
        public void Init(gp_Sphere Sp)
        {
            Module1.apda((global::ProjLib_Sphere*) _NativeInstance, Sp.NativeInstance);
            GC.KeepAlive(this);
        }

        public void SetInBounds(double U)
        {
            Module1.apcz((global::ProjLib_Sphere*) _NativeInstance, U);
            GC.KeepAlive(this);
        }
    }
}
