/*
 * Owns or borrows one native Extrema_ExtElSS pointer and gives it up at most once: Dispose and the
 * finalizer both call Dispose(bool), which goes to ReleaseInstance; an owned instance is deleted
 * there, a borrowed one is only forgotten, and in either case the null field afterwards makes
 * IsDisposed true.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public abstract unsafe class NativeElSsObject : IDisposable
    {
        protected global::Extrema_ExtElSS* _NativeInstance;
        protected bool _DeleteOnFinalize;

        public NativeElSsObject(global::Extrema_ExtElSS* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Used when no native object exists yet: the field stays null, so until a pointer is set
        /// every release is a no-op.
        /// </summary>
        public NativeElSsObject(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        ~NativeElSsObject()
        {
            Dispose(false);
        }

        public enum InitMode
        {
            Uninitialized = 0,
        }

        protected virtual void DeleteInstance()
        {
            global::Extrema_ExtElSS* instance = _NativeInstance;
            if (instance != null)
            {
                // Deletion is one native call taking the pointer and 1u; clearing the field stops
                // a repeat call.
                Module1.qwh(instance, 1u);
                _NativeInstance = null;
            }
        }

        private void ReleaseInstance()
        {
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
                return _NativeInstance == ((NativeElSsObject)obj)._NativeInstance;
            }
            return false;
        }

        public override int GetHashCode()
        {
            // Hash is the pointer value cast to int, matching Equals, which compares pointers.
            return (int)_NativeInstance;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            ReleaseInstance();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
    }
}
