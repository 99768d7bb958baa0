/*
 * Bit flags for visible and hidden edge kinds; combine them with OR, e.g. VisibleSharp |
 * HiddenSharp is 17.
 */
using System;

#pragma warning disable 649
namespace TELVIBEX.Occt.Helper
{
    [Flags]
    public enum HlrEdgeTypes
    {
        None = 0,
        VisibleSharp = 1,
        VisibleSmooth = 2,
        VisibleSewn = 4,
        VisibleOutline = 8,
        HiddenSharp = 16,
        HiddenSmooth = 32,
        HiddenSewn = 64,
        HiddenOutline = 128
    }
}
