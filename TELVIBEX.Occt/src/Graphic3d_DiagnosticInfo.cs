/*
 * Int-backed diagnostic bit flags from 1 to 32, plus preset unions of them; zero names no member.
 */
using System;

namespace TELVIBEX.Occt
{
    public enum Graphic3d_DiagnosticInfo : int
    {
        Device = 1,
        FrameBuffer = 2,
        Limits = 4,
        Memory = 8,
        NativePlatform = 16,
        Extensions = 32,
        /// <summary>
        /// Short is 7, the OR of bits 1, 2 and 4; Basic is 31, adding 8 and 16; Complete is 63,
        /// adding 32.
        /// </summary>
        Short = 7,
        Basic = 31,
        Complete = 63,
    }
}
