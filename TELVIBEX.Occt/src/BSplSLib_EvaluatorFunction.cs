/*
 * Wraps a native BSplSLib_EvaluatorFunction pointer through EvaluatorHandleBase. The one-argument
 * constructor passes false, so disposal never frees the native object.
 */
namespace TELVIBEX.Occt
{
    public class BSplSLib_EvaluatorFunction : EvaluatorHandleBase
    {
        public unsafe BSplSLib_EvaluatorFunction(global::BSplSLib_EvaluatorFunction*
            nativeInstance)
            : base(nativeInstance, false)
        {
        }

        public unsafe BSplSLib_EvaluatorFunction(global::BSplSLib_EvaluatorFunction*
            nativeInstance, bool ownNativeInstance)
            : base(nativeInstance, ownNativeInstance)
        {
        }

        public unsafe global::BSplSLib_EvaluatorFunction* NativeInstance
        {
            get { return _NativeInstance; }
        }
    }
}
