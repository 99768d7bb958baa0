/*
 * Gives BRepAdaptor_HArray1OfCurve a nested Iterator built like BRepAdaptor_Array1OfCurve's. It
 * has the same NativeHandleBase12 base, the same NativeCurveArray pointer type and the same false
 * default for the ownership flag.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

namespace TELVIBEX.Occt
{
    public sealed unsafe partial class BRepAdaptor_HArray1OfCurve : Standard_Transient, IBRepAdaptorCurveList
    {
        public sealed class Iterator : NativeHandleBase12
        {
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
                    // Unchecked cast of the base's stored pointer back to NativeCurveArray*; it
                    // matches because both constructors accept only that type.
                    return (NativeCurveArray*)_NativeInstance;
                }
            }
        }
    }
}
