/*
 * Nested Iterator of Extrema_Array2OfPOnSurfParams wraps a NativeOnSurfParamsArray pointer and can
 * be bound to a list through Init or Initialize. Both methods hand the iterator's pointer and the
 * list's pointer to the same native routine, so they have the same effect.
 */
using System;

namespace TELVIBEX.Occt
{
    public unsafe sealed partial class Extrema_Array2OfPOnSurfParams : NativeArray2Base
    {
        public sealed unsafe class Iterator : NativeObjectBase17
        {
            public Iterator(NativeOnSurfParamsArray* nativeInstance) : base(nativeInstance, false)
            {
            }

            public Iterator(NativeOnSurfParamsArray* nativeInstance, bool destroyNativeInstance) : base(nativeInstance, destroyNativeInstance)
            {
            }
            public new NativeOnSurfParamsArray* NativeInstance => (NativeOnSurfParamsArray*)_NativeInstance;

            public void Init(Extrema_Array2OfPOnSurfParams theList)
            {
                // The list's NativeInstance is cast to NativeOnSurfParamsList*, and a null theList
                // throws NullReferenceException before the native call.
                Module1.spt((NativeOnSurfParamsArray*)_NativeInstance, (NativeOnSurfParamsList*)theList.NativeInstance);
                // KeepAlive holds this wrapper reachable until the native call has returned.
                GC.KeepAlive(this);
            }

            public void Initialize(Extrema_Array2OfPOnSurfParams theList)
            {
                NativeOnSurfParamsList* ptr0 = (NativeOnSurfParamsList*)theList.NativeInstance;
                Module1.spt((NativeOnSurfParamsArray*)_NativeInstance, ptr0);
                GC.KeepAlive(this);
            }
        }
    }
}
