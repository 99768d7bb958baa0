/*
 * Holds a native curve-list iterator pointer and a delete-on-finalize flag, with the same release
 * path as the other base wrappers. Dispose or the finalizer calls Dispose(bool), which calls
 * CheckDisposed, which calls DeleteInstance only when the flag is set and then nulls the pointer.
 * Deletion goes through Module1.delete with the pointer and the value 8. Because the pointer is
 * null afterwards, a second Dispose finds IsDisposed true and does nothing.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public abstract unsafe class CurveListIteratorBase : IDisposable
    {
        protected global::BRep_ListIteratorOfListOfCurveRepresentation* _NativeInstance;
        protected bool _DeleteOnFinalize;

        protected virtual void DeleteInstance()
        {
            var native = _NativeInstance;
            if (native != null)
            {
                Module1.delete((void*)native, 8u);
                _NativeInstance = null;
            }
        }

        public CurveListIteratorBase(global::BRep_ListIteratorOfListOfCurveRepresentation* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        ~CurveListIteratorBase()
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
            // IsInstanceOfType is checked against this object's runtime type, so a null or
            // differently typed argument yields false before any cast.
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((CurveListIteratorBase)obj)._NativeInstance;
            }
            else
            {
                return false;
            }
        }

        public override int GetHashCode()
        {
            // The pointer is truncated to 32 bits; wrappers equal by pointer always get equal
            // hashes, and a disposed wrapper hashes to 0.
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

        public CurveListIteratorBase(InitMode init)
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
