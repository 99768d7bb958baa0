// Native (C++) classes of the OpenCascade kernel and of the wrapper's own native half, seen from
// managed code only through pointers: declared opaque the way the wrappers' own native blocks are
// (std.NativeBlock24), each large enough for the highest offset the wrappers read or write.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public partial class TopTools_IndexedDataMapOfShapeListOfShape
    {
        public partial class Iterator
        {
            [StructLayout(LayoutKind.Sequential, Size = 32)]
            [NativeCppClass]
            public partial struct __Internal
            {
            }
        }
        [StructLayout(LayoutKind.Sequential, Size = 32)]
        [NativeCppClass]
        public partial struct __Internal
        {
        }
    }
    public partial class TopTools_IndexedDataMapOfShapeAddress
    {
        public partial class Iterator
        {
            [StructLayout(LayoutKind.Sequential, Size = 32)]
            [NativeCppClass]
            public partial struct __Internal
            {
            }
        }
        [StructLayout(LayoutKind.Sequential, Size = 32)]
        [NativeCppClass]
        public partial struct __Internal
        {
        }
    }
    public partial class BRepBuilderAPI_FindPlane
    {
        [StructLayout(LayoutKind.Sequential, Size = 8)]
        [NativeCppClass]
        public partial struct BRepBuilderAPI_FindPlane_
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
    public partial class BRepBuilderAPI_MakeEdge2d
    {
        [StructLayout(LayoutKind.Sequential, Size = 8)]
        [NativeCppClass]
        public partial struct BRepBuilderAPI_MakeEdge2d_
        {
        }
    }
    public partial class BRepBuilderAPI_NurbsConvert
    {
        [StructLayout(LayoutKind.Sequential, Size = 8)]
        [NativeCppClass]
        public partial struct BRepBuilderAPI_NurbsConvert_
        {
        }
    }
    public partial class BRepBuilderAPI_Command
    {
        [StructLayout(LayoutKind.Sequential, Size = 8)]
        [NativeCppClass]
        public partial struct BRepBuilderAPI_Command_
        {
        }
    }
    public partial class BRepBuilderAPI_MakeWire
    {
        [StructLayout(LayoutKind.Sequential, Size = 8)]
        [NativeCppClass]
        public partial struct BRepBuilderAPI_MakeWire_
        {
        }
    }
    public partial class TopTools_IndexedDataMapOfShapeReal
    {
        public partial class Iterator
        {
            [StructLayout(LayoutKind.Sequential, Size = 32)]
            [NativeCppClass]
            public partial struct __Internal
            {
            }
        }
        [StructLayout(LayoutKind.Sequential, Size = 32)]
        [NativeCppClass]
        public partial struct __Internal
        {
        }
    }
    public partial class BRepBuilderAPI_ModifyShape
    {
        [StructLayout(LayoutKind.Sequential, Size = 8)]
        [NativeCppClass]
        public partial struct BRepBuilderAPI_ModifyShape_
        {
        }
    }
    public partial class BRepBuilderAPI_MakePolygon
    {
        [StructLayout(LayoutKind.Sequential, Size = 8)]
        [NativeCppClass]
        public partial struct BRepBuilderAPI_MakePolygon_
        {
        }
    }
    public partial class BRepBuilderAPI_FastSewing
    {
        [StructLayout(LayoutKind.Sequential, Size = 112)]
        [NativeCppClass]
        public partial struct BRepBuilderAPI_FastSewing_
        {
        }
    }
    public partial class BRepBuilderAPI_MakeVertex
    {
        [StructLayout(LayoutKind.Sequential, Size = 8)]
        [NativeCppClass]
        public partial struct BRepBuilderAPI_MakeVertex_
        {
        }
    }
    public partial class BRepBuilderAPI_MakeEdge
    {
        [StructLayout(LayoutKind.Sequential, Size = 8)]
        [NativeCppClass]
        public partial struct BRepBuilderAPI_MakeEdge_
        {
        }
    }
    public partial class BRepBuilderAPI_MakeShell
    {
        [StructLayout(LayoutKind.Sequential, Size = 8)]
        [NativeCppClass]
        public partial struct BRepBuilderAPI_MakeShell_
        {
        }
    }
    public partial class BRepBuilderAPI_Copy
    {
        [StructLayout(LayoutKind.Sequential, Size = 8)]
        [NativeCppClass]
        public partial struct BRepBuilderAPI_Copy_
        {
        }
    }
    public partial class BRepBuilderAPI_GTransform
    {
        [StructLayout(LayoutKind.Sequential, Size = 8)]
        [NativeCppClass]
        public partial struct BRepBuilderAPI_GTransform_
        {
        }
    }
    public partial class BRepBuilderAPI_MakeSolid
    {
        [StructLayout(LayoutKind.Sequential, Size = 8)]
        [NativeCppClass]
        public partial struct BRepBuilderAPI_MakeSolid_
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
    public partial class BRepBuilderAPI_VertexInspector
    {
        [StructLayout(LayoutKind.Sequential, Size = 8)]
        [NativeCppClass]
        public partial struct BRepBuilderAPI_VertexInspector_
        {
        }
    }
    public partial class BRepBuilderAPI_MakeFace
    {
        [StructLayout(LayoutKind.Sequential, Size = 8)]
        [NativeCppClass]
        public partial struct BRepBuilderAPI_MakeFace_
        {
        }
    }
}
