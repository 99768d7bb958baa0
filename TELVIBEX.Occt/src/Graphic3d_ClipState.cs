/*
 * Three int-backed clip states numbered 0 to 2, with Out as the zero default.
 */
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public enum Graphic3d_ClipState : int
    {
        Out = 0,
        In = 1,
        On = 2,
    }
}
