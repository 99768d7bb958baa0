/*
 * Holds a raw pointer to a native BRep_Tool object plus a flag that decides whether releasing the
 * wrapper also hands that pointer to Module1.aiop. Both the public Dispose and the finalizer go
 * through Dispose(bool) into CheckDisposed. CheckDisposed calls DeleteInstance only when the flag
 * is set, then nulls the pointer either way, so any later call sees IsDisposed as true and does
 * nothing. Equals and GetHashCode compare the pointer value, so two wrappers around one native
 * object are equal.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public abstract unsafe class BRepToolBase : IDisposable
    {
        private protected global::BRep_Tool* _NativeInstance;
        protected bool _DeleteOnFinalize;

        protected virtual void DeleteInstance()
        {
            var native = (global::BRep_Tool*)_NativeInstance;
            if (native != null)
            {
                Module1.aiop((void*)native);
                _NativeInstance = null;
            }
        }

        internal BRepToolBase(global::BRep_Tool* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            // The default of true is replaced by the argument on the next line; a wrapper built
            // with false only forgets its pointer on disposal.
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        ~BRepToolBase()
        {
            Dispose(false);
        }

        void CheckDisposed()
        {
            if (!this.IsDisposed())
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
            return this == null || _NativeInstance == null;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override bool Equals(object obj)
        {
            if (this.GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((BRepToolBase)obj)._NativeInstance;
            }
            else
            {
                return false;
            }
        }

        public override int GetHashCode()
        {
            return unchecked((int)(long)_NativeInstance);
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            CheckDisposed();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        public BRepToolBase(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        public enum InitMode
        {
            Uninitialized = 0
        }
    }
}
