/*
 * Gives a four-byte native value a move operation and a release call.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace opencascade
{
    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 4)]
    internal struct OwnedInt32
    {
        [SpecialName]
        public unsafe static void MoveFrom(OwnedInt32* target, OwnedInt32* source)
        {
            // A null target skips the move and leaves source alone; otherwise, source 7 and target
            // 3 end as target 7 and source 0.
            if (target != null)
            {
                *(int*)target = *(int*)source;
                *(int*)source = 0;
            }
        }

        [SpecialName]
        public unsafe static void Release(OwnedInt32* target)
        {
            Module1.qie(target);
        }
    }
}
