/*
 * Adds typed access and an angle setter that writes directly into native Prs3d_ToolDisk memory.
 */
using System;

namespace TELVIBEX.Occt
{
    public unsafe sealed class Prs3d_ToolDisk :  Prs3d_ToolQuadric
    {
        public new global::Prs3d_ToolDisk* NativeInstance => (global::Prs3d_ToolDisk*)_NativeInstance;

        /// <summary>
        /// Set start and end angle on XY circle
        /// </summary>
        public void SetAngleRange(double theStartAngle, double theEndAngle)
        {
            // The two doubles at offsets 32 and 40 are written without any native call.
            global::Prs3d_ToolDisk* __native = (global::Prs3d_ToolDisk*)_NativeInstance;
            (*(double*)((byte*)__native + 32)) = theStartAngle;
            (*(double*)((byte*)__native + 40)) = theEndAngle;

            GC.KeepAlive(this);
        }
    }
}
