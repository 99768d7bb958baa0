/*
 * Base for managed wrappers around a native BSplSLib pointer, holding the pointer and a flag that
 * decides whether disposal frees it. Dispose and the finalizer both run Destroy. Destroy calls
 * DeleteInstance, which releases the object through Module1.aiop, only when the flag is set, then
 * nulls the pointer. Wrappers compare equal and hash alike by native pointer.
 */
namespace TELVIBEX.Occt
{
    public abstract class SplineHandleBase : global::System.IDisposable
    {
        public enum InitMode
        {
            Uninitialized
        }

        protected unsafe global::BSplSLib* _NativeInstance;
        protected bool _DeleteOnFinalize;

        /// <summary>
        /// Nulls the field after Module1.aiop, so later Destroy calls or IsDisposed checks see the
        /// handle as already released.
        /// </summary>
        protected virtual unsafe void DeleteInstance()
        {
            var __native = _NativeInstance;
            if (__native is not null)
            {
                Module1.aiop(__native);
                _NativeInstance = null;
            }
        }

        public unsafe SplineHandleBase(global::BSplSLib* instance, bool deleteOnFinalize)
        {
            // Overwritten by the next two assignments; the InitMode constructor keeps these
            // defaults, null pointer and delete flag on.
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        public unsafe SplineHandleBase(InitMode init)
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
            if (this.GetType().IsInstanceOfType(obj))
            {
                global::System.GC.KeepAlive(this);
                return ((SplineHandleBase) obj)._NativeInstance == _NativeInstance;
            }

            return false;
        }

        public override unsafe int GetHashCode()
        {
            // Cuts the pointer to int without overflow checks, so only the low 32 bits survive on
            // 64-bit builds.
            return unchecked((int) _NativeInstance);
        }

        ~SplineHandleBase()
        {
            Dispose(false);
        }

        /// <summary>
        /// Both branches call Destroy, so the disposing flag changes nothing here. Overrides can
        /// still branch on it.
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
