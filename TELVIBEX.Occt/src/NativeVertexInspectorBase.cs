/*
 * Base for the managed BRepExtrema_VertexInspector wrapper. It stores the native pointer with a
 * flag saying whether the wrapper owns it. Dispose and the finalizer both reach
 * ReleaseNativeInstance, which frees an owned object via DeleteInstance and then nulls the pointer
 * in every case, so IsDisposed turns true and a second release does nothing. Equals and
 * GetHashCode work on the native address.
 */
using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;

namespace TELVIBEX.Occt
{
    public unsafe abstract class NativeVertexInspectorBase : IDisposable
    {
        public enum InitMode
        {
            Uninitialized
        }

        protected global::BRepExtrema_VertexInspector* _NativeInstance;

        /// <summary>
        /// True only when the wrapper must free the native object itself; the ref constructors of
        /// subclasses pass false.
        /// </summary>
        protected Boolean _DeleteOnFinalize;

        protected virtual void DeleteInstance()
        {
            global::BRepExtrema_VertexInspector* instance;
            global::BRepExtrema_VertexInspector* current;
            current = _NativeInstance;
            if (current != null)
            {
                instance = current;
                // Module1.qxz runs on the object, then Module1.delete receives the same address
                // with the fixed second argument 64U; the field is nulled afterwards.
                Module1.qxz(instance);
                Module1.delete((void*)instance, 64U);
                _NativeInstance = null;
            }

            return;
        }

        public NativeVertexInspectorBase(global::BRepExtrema_VertexInspector* instance, Boolean deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
            return;
        }

        public NativeVertexInspectorBase(InitMode init)
        {
            // Leaves the pointer null, so IsDisposed is true and release does nothing until a
            // subclass assigns _NativeInstance.
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            return;
        }

        ~NativeVertexInspectorBase()
        {
            Dispose(false);
        }

        private void DestroyInstance()
        {
            ReleaseNativeInstance();
            return;
        }

        private void ReleaseNativeInstance()
        {
            Int32 isReleased;
            isReleased = ((((Object)this) != null) && (_NativeInstance != null)) ? (0) : (1);
            if (isReleased == 0)
            {
                if (_DeleteOnFinalize)
                {
                    this.DeleteInstance();
                }

                // Cleared for borrowed pointers too, so the wrapper never touches that memory
                // again.
                _NativeInstance = null;
            }

            return;
        }

        public Boolean IsDisposed()
        {
            Int32 isReleased;
            isReleased = ((((Object)this) != null) && (_NativeInstance != null)) ? (0) : (1);
            return isReleased != 0;
        }

        public override Boolean Equals(Object obj)
        {
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive((Object)this);
                return _NativeInstance == ((NativeVertexInspectorBase)obj)._NativeInstance;
            }

            return false;
        }

        public override Int32 GetHashCode()
        {
            // Keeps only the low 32 bits of the address on a 64-bit process; this stays consistent
            // with Equals.
            return (Int32)_NativeInstance;
        }

        protected virtual void Dispose(Boolean disposing)
        {
            if (disposing)
            {
                // Both branches do the same thing, so an owned native object is freed the same way
                // whether Dispose or the finalizer triggers release.
                ReleaseNativeInstance();
            }
            else
            {
                ReleaseNativeInstance();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
    }
}
