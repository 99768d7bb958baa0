/*
 * Base for managed wrappers around a native NativeSequenceBase9.Iterator pointer, with a flag that
 * decides whether disposal frees it. Dispose and the finalizer both go through Destroy. Destroy
 * calls DeleteInstance, which frees through Module1.delete, only when the flag is set, and always
 * nulls the pointer afterwards. Equality and hashing use the pointer value.
 */
namespace TELVIBEX.Occt
{
    public abstract class IteratorHandleBase : global::System.IDisposable
    {
        public enum InitMode
        {
            Uninitialized
        }

        protected unsafe NativeSequenceBase9.Iterator* _NativeInstance;
        protected bool _DeleteOnFinalize;

        /// <summary>
        /// Clears the field after freeing, so Destroy's null check and IsDisposed then treat the
        /// handle as released and a repeat call frees nothing.
        /// </summary>
        protected virtual unsafe void DeleteInstance()
        {
            var __native = _NativeInstance;
            if (__native is not null)
            {
                Module1.delete(__native, 8);
                _NativeInstance = null;
            }
        }

        public unsafe IteratorHandleBase(NativeSequenceBase9.Iterator* instance, bool deleteOnFinalize)
        {
            // The first two assignments are overwritten by the next two. Only the InitMode
            // constructor keeps null with the delete flag on.
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        public unsafe IteratorHandleBase(InitMode init)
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
            // Passes only for non-null obj of this runtime type or a subtype. A wrapper of a
            // different type over the same pointer is not equal.
            if (this.GetType().IsInstanceOfType(obj))
            {
                global::System.GC.KeepAlive(this);
                return ((IteratorHandleBase) obj)._NativeInstance == _NativeInstance;
            }

            return false;
        }

        public override unsafe int GetHashCode()
        {
            return unchecked((int) _NativeInstance);
        }

        ~IteratorHandleBase()
        {
            Dispose(false);
        }

        /// <summary>
        /// Both branches run Destroy, so explicit disposal and finalization release the pointer the
        /// same way. Only Dispose() also suppresses the finalizer.
        /// </summary>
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
    }
}
