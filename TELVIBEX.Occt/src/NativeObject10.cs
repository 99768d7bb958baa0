/*
 * Manages the lifetime of one native Extrema_ExtCC2d pointer: the constructor records it with an
 * ownership flag, and Dispose or the finalizer later passes through ReleaseInstance, which deletes
 * the instance only if owned and then nulls the field.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public abstract unsafe class NativeObject10 : IDisposable
    {
        protected global::Extrema_ExtCC2d* _NativeInstance;
        protected bool _DeleteOnFinalize;

        public NativeObject10(global::Extrema_ExtCC2d* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        public NativeObject10(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        ~NativeObject10()
        {
            Dispose(false);
        }

        public enum InitMode
        {
            Uninitialized = 0,
        }

        protected virtual void DeleteInstance()
        {
            global::Extrema_ExtCC2d* instance = _NativeInstance;
            if (instance != null)
            {
                // One native call with the pointer and 1u removes the instance; the field is then
                // set to null.
                Module1.qwk(instance, 1u);
                _NativeInstance = null;
            }
        }

        private void ReleaseInstance()
        {
            // Nothing happens when the field is already null, so release runs at most once per
            // stored pointer.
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
            // IsInstanceOfType accepts this type and its subtypes; anything else, null included,
            // is unequal.
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((NativeObject10)obj)._NativeInstance;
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
            // The native side is already released, so the finalizer need not run.
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
    }
}
