// Native (C++) classes of the OpenCascade kernel and of the wrapper's own native half, seen from
// managed code only through pointers: declared opaque the way the wrappers' own native blocks are
// (std.NativeBlock24), each large enough for the highest offset the wrappers read or write.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Declares no members, so any value of this type is a cast integer, and ToString prints even
    /// the default 0 as a number. Inside the TELVIBEX.Occt namespace an unqualified BRepFeat_Status
    /// binds to this enum rather than to the global enum of the same name in NativeTypes.cs, so
    /// code in this namespace has to write global::BRepFeat_Status to reach the other one.
    /// </summary>
    public enum BRepFeat_Status
    {
    }
    /// <summary>
    /// Int-backed enum with a single member. Inside the TELVIBEX.Occt namespace the simple name
    /// Internal refers to this type.
    /// </summary>
    public enum Internal
    {
        /// <summary>
        /// Value 0, which is also the default of a zero-filled field of this type. The name is
        /// spelled like the global Module1 class that NativeHosts.cs aliases under many host names,
        /// but as an enum member it can only be reached as Internal.Module1. Every alias there is
        /// written global::Module1, so none of them can bind to this member.
        /// </summary>
        Module1,
    }
    [StructLayout(LayoutKind.Sequential, Size = 32)]
    [NativeCppClass]
    public partial struct NativeAsciiSequence
    {
        [StructLayout(LayoutKind.Sequential, Size = 8)]
        [NativeCppClass]
        public partial struct Iterator
        {
        }
    }
    [StructLayout(LayoutKind.Sequential, Size = 32)]
    [NativeCppClass]
    public partial struct NativeExtStringSequence
    {
        [StructLayout(LayoutKind.Sequential, Size = 8)]
        [NativeCppClass]
        public partial struct Iterator
        {
        }
    }
    [StructLayout(LayoutKind.Sequential, Size = 24)]
    [NativeCppClass]
    public partial struct NativeFilterList
    {
    }
    [StructLayout(LayoutKind.Sequential, Size = 32)]
    [NativeCppClass]
    public partial struct NativeHExtSequence
    {
        [StructLayout(LayoutKind.Sequential, Size = 8)]
        [NativeCppClass]
        public partial struct Iterator
        {
        }
    }
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct NativeListIterator
    {
    }
    [StructLayout(LayoutKind.Sequential, Size = 72)]
    [NativeCppClass]
    public partial struct NativeMat4
    {
    }
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct NativePnt2dSequence
    {
        [StructLayout(LayoutKind.Sequential, Size = 8)]
        [NativeCppClass]
        public partial struct Iterator
        {
        }
    }
    [StructLayout(LayoutKind.Sequential, Size = 32)]
    [NativeCppClass]
    public partial struct NativePntSequence
    {
        [StructLayout(LayoutKind.Sequential, Size = 8)]
        [NativeCppClass]
        public partial struct Iterator
        {
        }
    }
    [StructLayout(LayoutKind.Sequential, Size = 32)]
    [NativeCppClass]
    public partial struct NativeSequence4
    {
        [StructLayout(LayoutKind.Sequential, Size = 8)]
        [NativeCppClass]
        public partial struct Iterator
        {
        }
    }
    [StructLayout(LayoutKind.Sequential, Size = 32)]
    [NativeCppClass]
    public partial struct NativeSequence5
    {
        [StructLayout(LayoutKind.Sequential, Size = 8)]
        [NativeCppClass]
        public partial struct Iterator
        {
        }
    }
    [StructLayout(LayoutKind.Sequential, Size = 32)]
    [NativeCppClass]
    public partial struct NativeVec2dSequence
    {
        [StructLayout(LayoutKind.Sequential, Size = 8)]
        [NativeCppClass]
        public partial struct Iterator
        {
        }
    }
    [StructLayout(LayoutKind.Sequential, Size = 24)]
    [NativeCppClass]
    public partial struct NativeVec3
    {
    }
    [StructLayout(LayoutKind.Sequential, Size = 32)]
    [NativeCppClass]
    public partial struct NativeVec4
    {
    }
    [StructLayout(LayoutKind.Sequential, Size = 32)]
    [NativeCppClass]
    public partial struct NativeVecSequence
    {
        [StructLayout(LayoutKind.Sequential, Size = 8)]
        [NativeCppClass]
        public partial struct Iterator
        {
        }
    }
}
