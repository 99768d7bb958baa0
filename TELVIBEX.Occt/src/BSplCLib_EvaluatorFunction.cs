namespace TELVIBEX.Occt
{
    using System; 
 
    /// <summary>
    /// Wraps a native spline evaluator function; the pointer storage and release logic come from
    /// the base class.
    /// </summary>
    public class BSplCLib_EvaluatorFunction : NativeEvaluatorBase
    {

        /// <summary>
        /// Initializes a new instance of BSplCLib_EvaluatorFunction with an existing native instance.
        /// </summary>
        public unsafe BSplCLib_EvaluatorFunction(global::BSplCLib_EvaluatorFunction* nativeInstance)
            : base(nativeInstance, false)
        {
        }

        /// <summary>
        /// Initializes a new instance of BSplCLib_EvaluatorFunction with an existing native instance.
        /// </summary>
        public unsafe BSplCLib_EvaluatorFunction(global::BSplCLib_EvaluatorFunction* nativeInstance, System.Boolean deleteOnFinalize)
            : base(nativeInstance, deleteOnFinalize)
        {
        }

        /// <summary>
        /// Gets the native instance of BSplCLib_EvaluatorFunction.
        /// </summary>
        public unsafe global::BSplCLib_EvaluatorFunction* NativeInstance
        {
            get
            {
                // Reinterprets the pointer held by the base class as this type, with no check of
                // what it points to.
                return (global::BSplCLib_EvaluatorFunction*)this._NativeInstance;
            }
        }

    }
}
