/*
 * Base for managed wrappers around a native NativeSequenceBase9 pointer, holding the pointer and a
 * delete-on-finalize flag. Dispose and the finalizer both route to Destroy, which calls
 * DeleteInstance only when the flag is set and then nulls the pointer, so IsDisposed turns true
 * and further disposal is a no-op. Equals compares native pointers and GetHashCode truncates one.
 */
namespace TELVIBEX.Occt
{
    public abstract partial class SequenceHandleBase : global::System.IDisposable
    {
        public enum InitMode
        {
            Uninitialized
        }

        protected unsafe NativeSequenceBase9* _NativeInstance;
        protected bool _DeleteOnFinalize;

        public unsafe SequenceHandleBase(NativeSequenceBase9* instance, bool deleteOnFinalize)
        {
            // These defaults are replaced right below. The InitMode constructor keeps them,
            // leaving no native object but the flag on.
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        public unsafe SequenceHandleBase(InitMode init)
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
            // False for null or an unrelated type; otherwise equal exactly when both wrappers hold
            // the same native pointer.
            if (this.GetType().IsInstanceOfType(obj))
            {
                global::System.GC.KeepAlive(this);
                return ((SequenceHandleBase) obj)._NativeInstance == _NativeInstance;
            }

            return false;
        }

        public override unsafe int GetHashCode()
        {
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

        /// <summary>
        /// SuppressFinalize runs after Dispose(true), so the finalizer does not call Destroy a
        /// second time.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            global::System.GC.SuppressFinalize(this);
            global::System.GC.KeepAlive(this);
        }

        ~SequenceHandleBase()
        {
            Dispose(false);
        }
    }
}
