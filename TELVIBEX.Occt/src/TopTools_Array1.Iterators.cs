/*
 * Declares the nested Iterators of the two TopTools one-dimensional arrays. The list-of-shape
 * iterator wraps a NativeObjectHandle pointer through NativeObjectBase24, and the shape iterator
 * wraps a NativeShapeArray pointer through ShapeListBase2. Both default the ownership flag to
 * false and cast the stored pointer back, unchecked, when NativeInstance is read.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

namespace TELVIBEX.Occt
{
    public sealed unsafe partial class TopTools_Array1OfListOfShape : ListArrayBase
    {
        /// <summary>
        /// The same NativeObjectBase24 and NativeObjectHandle pairing is reused by
        /// TopTools_HArray1OfListOfShape.Iterator.
        /// </summary>
        public sealed class Iterator : NativeObjectBase24
        {
            public Iterator(NativeObjectHandle *nativeInstance) : base(nativeInstance, false)
            {
            }

            public Iterator(NativeObjectHandle *nativeInstance, bool ownsNativeInstance) : base(nativeInstance, ownsNativeInstance)
            {
            }

            public NativeObjectHandle *NativeInstance
            {
                get
                {
                    return (NativeObjectHandle*)_NativeInstance;
                }
            }
        }
    }

    public sealed unsafe partial class TopTools_Array1OfShape : HandleBase, ITopoDSShapeList
    {
        /// <summary>
        /// The same ShapeListBase2 and NativeShapeArray pairing is reused by the HArray1OfShape and
        /// HArray2OfShape iterators.
        /// </summary>
        public sealed class Iterator : ShapeListBase2
        {
            public Iterator(NativeShapeArray *nativeInstance) : base(nativeInstance, false)
            {
            }

            /// <summary>
            /// Forwards the caller's ownership flag unchanged to ShapeListBase2.
            /// </summary>
            public Iterator(NativeShapeArray *nativeInstance, bool ownsNativeInstance) : base(nativeInstance, ownsNativeInstance)
            {
            }

            public NativeShapeArray *NativeInstance
            {
                get
                {
                    return (NativeShapeArray*)_NativeInstance;
                }
            }
        }
    }
}
