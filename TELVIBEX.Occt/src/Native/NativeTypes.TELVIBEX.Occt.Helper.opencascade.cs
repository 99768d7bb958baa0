// Native (C++) classes of the OpenCascade kernel and of the wrapper's own native half, seen from
// managed code only through pointers: declared opaque the way the wrappers' own native blocks are
// (std.NativeBlock24), each large enough for the highest offset the wrappers read or write.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt.Helper.opencascade
{
    [StructLayout(LayoutKind.Sequential, Size = 24)]
    [NativeCppClass]
    public partial struct dp
    {
    }
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct ea
    {
    }
}
