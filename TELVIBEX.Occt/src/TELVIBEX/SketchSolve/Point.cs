/*
 * Point whose X and Y index a parameter list; ToNative copies those parameters' Pointer values
 * into a native point, and a bad index throws.
 */
using System.Collections.Generic;

namespace TELVIBEX.SketchSolve
{
    public struct Point
    {
        public int X;
        public int Y;

        public unsafe point* ToNative(point* nativePoint, List<Parameter> parameters)
        {
            nativePoint->x = null;
            nativePoint->y = null;
            nativePoint->x = parameters[X].Pointer;
            nativePoint->y = parameters[Y].Pointer;
            return nativePoint;
        }
    }
}
