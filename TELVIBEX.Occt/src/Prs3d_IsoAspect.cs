/*
 * Gives Prs3d_IsoAspect wrappers direct access to the isoline count by reading and writing the
 * native object's memory instead of calling native code.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;

namespace TELVIBEX.Occt
{
    public unsafe sealed partial class Prs3d_IsoAspect :  Prs3d_LineAspect
    {
        public unsafe Prs3d_IsoAspect(global::Prs3d_IsoAspect* nativeInstance) : base((global::Prs3d_LineAspect*)nativeInstance)
        {
        }

        public new global::Prs3d_IsoAspect* NativeInstance => (global::Prs3d_IsoAspect*)_NativeInstance;

        /// <summary>
        /// Set isoline number
        /// </summary>
        public void SetNumber(int theNumber)
        {
            (*(int*)((byte*)_NativeInstance + 12)) = theNumber;
            // Keeps the wrapper reachable until the raw write is done, so it is not collected
            // partway through.
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Returns isoline number
        /// </summary>
        public int Number()
        {
            // Reads the same offset that SetNumber writes, so SetNumber(5) followed by Number()
            // gives 5.
            int ret = *(int*)((byte*)_NativeInstance + 12);
            GC.KeepAlive(this);
            return ret;
        }

        public static Prs3d_IsoAspect CreateDowncasted(global::Prs3d_IsoAspect* instance)
        {
            return new Prs3d_IsoAspect(instance);
        }
    }
}
