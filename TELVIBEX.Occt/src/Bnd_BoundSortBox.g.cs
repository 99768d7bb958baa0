using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public sealed partial class Bnd_BoundSortBox : NativeBoundSortBoxBase
    {
        /// <summary>
        /// Tries to cast a pointer of an unmanaged object to its managed representation.
        /// </summary>
        internal unsafe Bnd_BoundSortBox (global::Bnd_BoundSortBox* nativeInstance) : base (nativeInstance, false)
        {
        }

        /// <summary>
        /// Performs construction of the managed wrapper around an unmanaged object instance.
        /// </summary>
        internal unsafe Bnd_BoundSortBox (global::Bnd_BoundSortBox* nativeInstance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize) : base (nativeInstance, deleteOnFinalize)
        {
        }

        /// <summary>
        /// Gives a pointer to an underlaying unmanaged object.
        /// </summary>
        internal unsafe global::Bnd_BoundSortBox* NativeInstance
        {
            get
            {
                return _NativeInstance;
            }
        }

        /// <summary>
        /// Initializes the comparison sequences by the limit box
        /// CompleteBox that includes all the boxes by application of method
        /// Add and by nb of components in the data structure.
        /// Allocates the arrays <p>assignments</p> to the dimension of the
        /// with the sizes nbcomponents/2
        /// </summary>
        public unsafe void Initialize (Bnd_Box CompleteBox, int nbComponents)
        {
            global::Module1.Initialize_2 (this.NativeInstance, CompleteBox.NativeInstance, nbComponents);
            GC.KeepAlive (this);
        }

        /// <summary>
        /// Adds bounding box <p>theBox</p> to tree with index <p>boxIndex</p>
        /// to the arrays <p>assignments</p> the value of
        /// boxIndex at comparison
        /// <p>scalecomps</p>
        /// and in the arrays
        /// <p>scalecomps</p>
        /// the value of the minimum and the maximum
        /// of <p>theBox</p>
        /// for the number of comparison.
        /// </summary>
        public unsafe void Add (Bnd_Box theBox, int boxIndex)
        {
            global::Module1.Add_2 (this.NativeInstance, theBox.NativeInstance, boxIndex);
            GC.KeepAlive (this);
        }

        /// <summary>
        /// Prints the content box and its number in the structure.
        /// </summary>
        public unsafe void Dump ()
        {
            global::Module1.Dump (this.NativeInstance);
            GC.KeepAlive (this);
        }

        /// <summary>
        /// Destroy the content of the KDTree
        /// </summary>
        public unsafe void Destroy ()
        {
            global::Module1.Destroy_1 (this.NativeInstance);
            GC.KeepAlive (this);
        }
    }
}
