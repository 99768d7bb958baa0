using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using TELVIBEX.Occt;
using static global::Module1;

namespace TELVIBEX.Occt
{
    public unsafe partial class GProp_PEquation
    {
        /// <summary>
        /// Checks whether the sequence of points describe a plane
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsPlanar()
        {
            // Reads the classification stored in the native object. Each query is a separate
            // native call.
            bool __ret = ffihost_Occt_GProp_PEquation_IsPlanar(_NativeInstance);
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Checks whether the sequence of points describe a line
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsLinear()
        {
            // True when the points lie along a single line.
            bool __ret = ffihost_Occt_GProp_PEquation_IsLinear(_NativeInstance);
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Checks whether the sequence of points describe a point
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsPoint()
        {
            // True when all points coincide.
            bool __ret = ffihost_Occt_GProp_PEquation_IsPoint(_NativeInstance);
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Checks whether the sequence of points describe a 3d space
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsSpace()
        {
            // True when the points span all three dimensions rather than fitting a plane.
            bool __ret = ffihost_Occt_GProp_PEquation_IsSpace(_NativeInstance);
            GC.KeepAlive(this);
            return __ret;
        }
    }
}
