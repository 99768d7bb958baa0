/*
 * Exposes the inherited _NativeInstance, cast to the gce_MakeParab pointer type, for callers that
 * need the native object.
 */
using System.Runtime.InteropServices.Marshalling;
#pragma warning disable

namespace TELVIBEX.Occt
{
    public sealed unsafe class gce_MakeParab: global::TELVIBEX.Occt.gce_Root
    {
        public unsafe global::gce_MakeParab* NativeInstance
        {
            get
            {
                return (global::gce_MakeParab*)_NativeInstance;
            }
        }
    }
}
