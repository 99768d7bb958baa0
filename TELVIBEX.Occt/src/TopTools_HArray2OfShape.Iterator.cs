/*
 * Gives TopTools_HArray2OfShape a nested Iterator on ShapeListBase2 with a NativeShapeArray
 * pointer, the same pairing as the one-dimensional shape iterators. The ownership flag defaults to
 * false.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

namespace TELVIBEX.Occt
{
    public sealed unsafe partial class TopTools_HArray2OfShape : Standard_Transient
    {
        public sealed class Iterator : ShapeListBase2
        {
            public Iterator(NativeShapeArray *nativeInstance) : base(nativeInstance, false)
            {
            }

            public Iterator(NativeShapeArray *nativeInstance, bool ownsNativeInstance) : base(nativeInstance, ownsNativeInstance)
            {
            }

            public NativeShapeArray *NativeInstance
            {
                get
                {
                    // Unchecked cast back to NativeShapeArray*; a null stored pointer comes back
                    // as null.
                    return (NativeShapeArray*)_NativeInstance;
                }
            }
        }
    }
}
