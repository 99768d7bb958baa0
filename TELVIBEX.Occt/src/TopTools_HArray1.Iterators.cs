/*
 * Declares the nested Iterators of the two TopTools handle arrays, built like their plain-array
 * counterparts. The list-of-shape one sits on NativeObjectBase24 with a NativeObjectHandle
 * pointer, and the shape one on ShapeListBase2 with a NativeShapeArray pointer. Each passes false
 * as the ownership flag unless the caller supplies one, and reads its pointer back through an
 * unchecked cast.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

namespace TELVIBEX.Occt
{
    public sealed unsafe partial class TopTools_HArray1OfListOfShape : Standard_Transient
    {
        public sealed class Iterator : NativeObjectBase24
        {
            /// <summary>
            /// Ownership flag defaults to false.
            /// </summary>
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

    public sealed unsafe partial class TopTools_HArray1OfShape : Standard_Transient, ITopoDSShapeList
    {
        public sealed class Iterator : ShapeListBase2
        {
            /// <summary>
            /// Ownership flag defaults to false.
            /// </summary>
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
                    // Unchecked cast back to NativeShapeArray*, the only type either constructor
                    // accepts.
                    return (NativeShapeArray*)_NativeInstance;
                }
            }
        }
    }
}
