/*
 * Exposes the inherited _NativeInstance, cast to the gce_MakeParab2d pointer type, for callers
 * that need the native object.
 */
using System.Runtime.InteropServices.Marshalling;
#pragma warning disable

namespace TELVIBEX.Occt
{
    public sealed unsafe class gce_MakeParab2d: global::TELVIBEX.Occt.gce_Root
    {
        public unsafe global::gce_MakeParab2d* NativeInstance
        {
            get
            {
                return (global::gce_MakeParab2d*)_NativeInstance;
            }
        }
    }
}
