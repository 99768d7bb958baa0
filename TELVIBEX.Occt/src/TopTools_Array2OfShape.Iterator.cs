/*
 * Nests an iterator handle in TopTools_Array2OfShape that keeps a NativeShapeArray pointer in
 * ShapeListBase2, the same base and pointer type the TopTools_Array1OfShape iterator uses.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Implements no shape-list interface, unlike TopTools_Array1OfShape, so it cannot stand in for
    /// ITopoDSShapeList.
    /// </summary>
    public sealed unsafe partial class TopTools_Array2OfShape : NativeArray2Base3
    {
        public sealed class Iterator : ShapeListBase2
        {
            /// <summary>
            /// Passes false for ownsNativeInstance, so only the second overload lets the caller
            /// choose.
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
                    // Unchecked cast of the base's stored pointer.
                    return (NativeShapeArray*)_NativeInstance;
                }
            }
        }
    }
}
