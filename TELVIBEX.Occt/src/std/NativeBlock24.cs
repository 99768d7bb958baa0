/*
 * Declares fixed-size native layouts that are used by value: a 24-byte block whose copy is
 * delegated to Module1.CopyAnchor, and a 4-byte handle that is moved by copying its int and
 * zeroing the source, with destruction forwarded to Module1.mby.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace std
{
    [UnsafeValueType]
    [StructLayout(LayoutKind.Sequential, Size = 24)]
    [NativeCppClass]
    internal struct NativeBlock24
    {
        [SpecialName]
        public static unsafe void CopyFrom(global::std.NativeBlock24* target, global::std.NativeBlock24* source)
        {
            // A null target makes the copy a no-op; source is not checked here.
            if (target != null)
            {
                Module1.CopyAnchor(target, source);
            }
        }
    }
}

namespace opencascade
{
    [StructLayout(LayoutKind.Sequential, Size = 4)]
    [NativeCppClass]
    internal struct NativeIntHandle
    {
        [SpecialName]
        public static unsafe void MoveFrom(global::opencascade.NativeIntHandle* target, global::opencascade.NativeIntHandle* source)
        {
            // With a non-null target, a source holding 7 ends with target 7 and source 0, so the
            // value is held in one place only; a null target leaves source unchanged.
            if (target != null)
            {
                *(int*)target = *(int*)source;
                *(int*)source = 0;
            }
        }

        [SpecialName]
        public static unsafe void Destroy(global::opencascade.NativeIntHandle* handle)
        {
            Module1.mby(handle);
        }
    }
}
