// Native (C++) classes of the OpenCascade kernel and of the wrapper's own native half, seen from
// managed code only through pointers: declared opaque the way the wrappers' own native blocks are
// (std.NativeBlock24), each large enough for the highest offset the wrappers read or write.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt.Helper
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct AIS_ViewCubeEx
    {
    }
    [StructLayout(LayoutKind.Sequential, Size = 312)]
    [NativeCppClass]
    public partial struct BRepTools_ShapeSet
    {
    }
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct BinTools_OStream
    {
    }
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct BinTools_ShapeSet
    {
    }
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct BinTools_ShapeSetBase
    {
    }
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct Font_FTFont
    {
    }
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct Font_FTFontParams
    {
    }
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct Font_FTLibrary
    {
    }
    [StructLayout(LayoutKind.Sequential, Size = 72)]
    [NativeCppClass]
    public partial struct OSD_Timer
    {
    }
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct adg
    {
    }
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct ado
    {
    }
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct aeq
    {
    }
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct bl
    {
        [StructLayout(LayoutKind.Sequential, Size = 8)]
        [NativeCppClass]
        public partial struct ManagedMemoryOutputStreamBuffer
        {
        }
    }
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct br
    {
        [StructLayout(LayoutKind.Sequential, Size = 8)]
        [NativeCppClass]
        public partial struct ExclusiveSrwLockGuard
        {
        }
    }
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct bx
    {
        [StructLayout(LayoutKind.Sequential, Size = 8)]
        [NativeCppClass]
        public partial struct ImmediateUpdateScope
        {
        }
        [StructLayout(LayoutKind.Sequential, Size = 8)]
        [NativeCppClass]
        public partial struct LabelStructure
        {
        }
        [StructLayout(LayoutKind.Sequential, Size = 8)]
        [NativeCppClass]
        public partial struct bz
        {
            [StructLayout(LayoutKind.Sequential, Size = 8)]
            [NativeCppClass]
            public partial struct __l2
            {
                [StructLayout(LayoutKind.Sequential, Size = 8)]
                [NativeCppClass]
                public partial struct acd
                {
                }
            }
        }
    }
}
