/*
 * Base for managed wrappers around a native BSplSLib_EvaluatorFunction pointer, holding the
 * pointer and an ownership flag. Dispose and the finalizer both run Destroy, which calls
 * DeleteInstance only when the flag is set and then clears the pointer, so a second disposal does
 * nothing. Equality and hashing use the pointer value, so two wrappers over the same native object
 * compare equal.
 */
namespace TELVIBEX.Occt
{
    public abstract partial class EvaluatorHandleBase : global::System.IDisposable
    {
        public enum InitMode
        {
            Uninitialized
        }

        protected unsafe global::BSplSLib_EvaluatorFunction* _NativeInstance;
        protected bool _DeleteOnFinalize;

        public unsafe EvaluatorHandleBase(global::BSplSLib_EvaluatorFunction* instance, bool deleteOnFinalize)
        {
            // These defaults are overwritten just below. The InitMode constructor keeps them,
            // giving a null pointer with the delete flag on.
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        public unsafe EvaluatorHandleBase(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        private unsafe void Destroy()
        {
            if (!(this is null || _NativeInstance is null))
            {
                if (_DeleteOnFinalize)
                {
                    DeleteInstance();
                }

                _NativeInstance = null;
            }
        }

        public unsafe bool IsDisposed()
        {
            return this is null || _NativeInstance is null;
        }

        public override unsafe bool Equals(object obj)
        {
            // IsInstanceOfType is false for null and true only for this runtime type or a subtype.
            // Only then are the two native pointers compared.
            if (this.GetType().IsInstanceOfType(obj))
            {
                global::System.GC.KeepAlive(this);
                return ((EvaluatorHandleBase) obj)._NativeInstance == _NativeInstance;
            }

            return false;
        }

        public override unsafe int GetHashCode()
        {
            // The pointer is cast to int unchecked, so on a 64-bit process only its low 32 bits
            // remain. Equal pointers always hash alike, but different pointers may collide.
            return unchecked((int) _NativeInstance);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                Destroy();
            }
            else
            {
                Destroy();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            global::System.GC.SuppressFinalize(this);
            global::System.GC.KeepAlive(this);
        }

        ~EvaluatorHandleBase()
        {
            Dispose(false);
        }
    }
}
