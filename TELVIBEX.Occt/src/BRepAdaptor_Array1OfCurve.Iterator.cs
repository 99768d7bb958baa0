/*
 * Gives BRepAdaptor_Array1OfCurve a nested Iterator that wraps a NativeCurveArray pointer. The
 * constructors pass the pointer and an ownership flag to NativeHandleBase12, and NativeInstance
 * casts the stored value back to NativeCurveArray*.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

namespace TELVIBEX.Occt
{
    public sealed unsafe partial class BRepAdaptor_Array1OfCurve : Array1OfCurveBase, IBRepAdaptorCurveList
    {
        public sealed class Iterator : NativeHandleBase12
        {
            /// <summary>
            /// Passes false as the ownership flag, so by default the wrapper is not marked as
            /// owning the pointer.
            /// </summary>
            public Iterator(NativeCurveArray *nativeInstance) : base(nativeInstance, false)
            {
            }

            public Iterator(NativeCurveArray *nativeInstance, bool ownsNativeInstance) : base(nativeInstance, ownsNativeInstance)
            {
            }

            public NativeCurveArray *NativeInstance
            {
                get
                {
                    return (NativeCurveArray*)_NativeInstance;
                }
            }
        }
    }
}
