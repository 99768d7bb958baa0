/*
 * Holds one native Extrema_ExtElCS pointer and releases it at most once, from Dispose or from the
 * finalizer; both reach ReleaseInstance, which deletes only owned instances and then sets the
 * field to null, the state IsDisposed reports.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public abstract unsafe class NativeElCsObject : IDisposable
    {
        protected global::Extrema_ExtElCS* _NativeInstance;
        /// <summary>
        /// Ownership flag: only when true does release pass the pointer to DeleteInstance.
        /// </summary>
        protected bool _DeleteOnFinalize;

        public NativeElCsObject(global::Extrema_ExtElCS* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        public NativeElCsObject(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        ~NativeElCsObject()
        {
            Dispose(false);
        }

        public enum InitMode
        {
            Uninitialized = 0,
        }

        protected virtual void DeleteInstance()
        {
            global::Extrema_ExtElCS* instance = _NativeInstance;
            if (instance != null)
            {
                // The native instance is handed to a single native call with the argument 1u, and
                // the field is cleared right after.
                Module1.qwj(instance, 1u);
                _NativeInstance = null;
            }
        }

        private void ReleaseInstance()
        {
            // A second Dispose, or the finalizer after Dispose, finds the field null and does
            // nothing.
            if (!IsDisposed())
            {
                if (_DeleteOnFinalize)
                {
                    DeleteInstance();
                }
                _NativeInstance = null;
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsDisposed()
        {
            return _NativeInstance == null;
        }

        public override bool Equals(object obj)
        {
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((NativeElCsObject)obj)._NativeInstance;
            }
            return false;
        }

        public override int GetHashCode()
        {
            return (int)_NativeInstance;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            ReleaseInstance();
        }

        public void Dispose()
        {
            Dispose(true);
            // Dispose has already released the pointer, so the finalizer is skipped.
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
    }
}
