// Native (C++) classes of the OpenCascade kernel and of the wrapper's own native half, seen from
// managed code only through pointers: declared opaque the way the wrappers' own native blocks are
// (std.NativeBlock24), each large enough for the highest offset the wrappers read or write.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public partial class BRepBuilderAPI_Command
    {
        [StructLayout(LayoutKind.Sequential, Size = 8)]
        [NativeCppClass]
        public partial struct BRepBuilderAPI_Command_
        {
        }
    }
    public partial class BRepBuilderAPI_Collect
    {
        [StructLayout(LayoutKind.Sequential, Size = 8)]
        [NativeCppClass]
        public partial struct BRepBuilderAPI_Collect_
        {
        }
    }
    public partial class BRepBuilderAPI_MakeShape
    {
        [StructLayout(LayoutKind.Sequential, Size = 8)]
        [NativeCppClass]
        public partial struct BRepBuilderAPI_MakeShape_
        {
        }
    }
}
