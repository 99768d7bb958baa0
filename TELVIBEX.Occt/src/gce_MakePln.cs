/*
 * Exposes the inherited _NativeInstance, cast to the gce_MakePln pointer type, for callers that
 * need the native object.
 */
using System.Runtime.InteropServices.Marshalling;
#pragma warning disable

namespace TELVIBEX.Occt
{
    public sealed unsafe class gce_MakePln: global::TELVIBEX.Occt.gce_Root
    {
        public unsafe global::gce_MakePln* NativeInstance
        {
            get
            {
                return (global::gce_MakePln*)_NativeInstance;
            }
        }
    }
}
