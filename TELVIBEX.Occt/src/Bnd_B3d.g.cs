using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public sealed class Bnd_B3d : NativeBox3dBase
    {
        /// <summary>
        /// Tries to cast a pointer of an unmanaged object to its managed representation.
        /// </summary>
        public unsafe Bnd_B3d (global::Bnd_B3d* nativeInstance) : base (nativeInstance, false)
        {
        }

        /// <summary>
        /// Performs construction of the managed wrapper around an unmanaged object instance.
        /// </summary>
        public unsafe Bnd_B3d (global::Bnd_B3d* nativeInstance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize) : base (nativeInstance, deleteOnFinalize)
        {
        }

        /// <summary>
        /// Gives a pointer to an underlaying unmanaged object.
        /// </summary>
        public unsafe global::Bnd_B3d* NativeInstance
        {
            get
            {
                return _NativeInstance;
            }
        }

        /// <summary>
        /// Checks if the box is void
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsVoid ()
        {
            var __result0 = ((double*)this.NativeInstance)[3] < -1e-05;
            GC.KeepAlive (this);
            return __result0;
        }

        /// <summary>
        /// Reset this bounding box to the void bounding box.
        /// </summary>
        public unsafe void Clear ()
        {
            global::Module1.Set_1 (this.NativeInstance);
            GC.KeepAlive (this);
        }

        /// <summary>
        /// Updates the box by including theBox.
        /// </summary>
        public unsafe void Add (Bnd_B3d theBox)
        {
            global::Module1.MakeUnion_5 (this.NativeInstance, theBox.NativeInstance);
            GC.KeepAlive (this);
        }

        /// <summary>
        /// computes the maximum distance between all pairs of points in the box.
        /// Properly it is not the distance but the square of the distance which is
        /// returned.
        /// </summary>
        public unsafe double SquareExtent ()
        {
            var __result0 = global::Module1.SquareExtent_1 (this.NativeInstance);
            GC.KeepAlive (this);
            return __result0;
        }

        /// <summary>
        /// Enlarges the box with a tolerance value.
        /// This means that the box is enlarged in each of the six faces with <p>theDiff</p>.
        /// </summary>
        public unsafe void Enlarge (double theDiff)
        {
            global::Module1.Enlarge_2 (this.NativeInstance, theDiff);
            GC.KeepAlive (this);
        }

        /// <summary>
        /// The box <p>theOtherBox</p> limits the current box if
        /// the dimensions of theOtherBox are smaller than dimensions of
        /// the current box. In this case (ReallyLimit) the current box is
        /// modified and the function returns True.
        /// Otherwise the two boxes are intersected.
        /// if the boxes do not intersect, <p>this</p> is set to the void box and the
        /// function returns False.
        /// Otherwise <p>this</p> is set to the common part and the function returns True.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool Limit (Bnd_B3d theOtherBox)
        {
            var __native0 = this.NativeInstance;
            var __native1 = theOtherBox.NativeInstance;
            var __result0 = global::Module1.Limit_2 (__native0, __native1);
            GC.KeepAlive (this);
            return __result0;
        }

        /// <summary>
        /// Returns <p>True</p> if .
        /// <p>theOtherBox</p>
        /// has no common part with this
        /// 3d space bounding area.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsOut (Bnd_B3d theOtherBox)
        {
            var __native0 = this.NativeInstance;
            var __native1 = theOtherBox.NativeInstance;
            var __result0 = global::Module1.IsOut_3 (__native0, __native1);
            GC.KeepAlive (this);
            return __result0;
        }

        /// <summary>
        /// Useful when building topology. It returns True
        /// if the box theBox is inside the box
        /// it in 3d space.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsIn (Bnd_B3d theBox)
        {
            var __native0 = this.NativeInstance;
            var __native1 = theBox.NativeInstance;
            var __result0 = global::Module1.IsIn_3 (__native0, __native1);
            GC.KeepAlive (this);
            return __result0;
        }
    }
}
