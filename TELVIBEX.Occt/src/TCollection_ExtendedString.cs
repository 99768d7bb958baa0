/*
 * Declares an 8-byte native string layout with copy and release entry points that forward to
 * Module1.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Explicit, Size = 8)]
[NativeCppClass]
public struct TCollection_ExtendedString
{
    // The length word follows the 4-byte string pointer of this 8-byte layout.
    [FieldOffset(4)]
    public int mylength;

    /// <summary>
    /// Does nothing when destination is null. Source goes to Module1.auys unchecked, so callers
    /// must pass a valid source.
    /// </summary>
    [SpecialName]
    public static unsafe void CopyFrom(TCollection_ExtendedString* destination, TCollection_ExtendedString* source)
    {
        if ((nint)destination != 0)
        {
            Module1.auys(destination, source);
        }
    }

    /// <summary>
    /// Forwards self to Module1.ajer without a null check.
    /// </summary>
    [SpecialName]
    public static unsafe void ReleaseStorage(TCollection_ExtendedString* self)
    {
        Module1.ajer(self);
    }
}
