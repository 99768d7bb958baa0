/*
 * Four-byte native value with two helpers. MoveAssign copies the int from source to target and
 * zeroes source, so only the target keeps the value; a null target leaves source untouched.
 * Destroy hands the slot to Module1.mzd.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;


namespace opencascade
{
    [StructLayout(LayoutKind.Sequential, Size = 4)]
    [NativeCppClass]
    internal unsafe struct NativeSlot
    {
        public static void MoveAssign(NativeSlot* target, NativeSlot* source)
        {
            if (null != target)
            {
                *((int*)target) = *((int*)source);
                *((int*)source) = 0;
            }
        }

        public static void Destroy(NativeSlot* slot)
        {
            Module1.mzd(slot);
        }
    }
}
