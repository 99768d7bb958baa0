/*
 * Holds the native classifier pointer used by BRepClass3d_SClassifier and its subclass, and
 * controls its lifetime. An owned instance is deleted through DeleteInstance when Dispose or the
 * finalizer reaches ReleaseNative; a borrowed one is only forgotten. Equality and hashing follow
 * the native address.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public abstract class NativeClassifierBase : IDisposable
    {
        protected unsafe global::BRepClass3d_SClassifier* _NativeInstance;
        protected bool _DeleteOnFinalize = true;

        protected virtual unsafe void DeleteInstance()
        {
            global::BRepClass3d_SClassifier* native = _NativeInstance;
            if (native != null)
            {
                // Passes 1u along with the pointer, and the pointer is then cleared so a repeated
                // call does nothing.
                Module1.jyh(native, 1u);
                _NativeInstance = null;
            }
        }

        public unsafe NativeClassifierBase(global::BRepClass3d_SClassifier* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// No native object is attached; the pointer stays null.
        /// </summary>
        public NativeClassifierBase(InitMode init)
        {
        }

        ~NativeClassifierBase()
        {
            Dispose(false);
        }

        private unsafe void ReleaseNative()
        {
            if (_NativeInstance != null)
            {
                if (_DeleteOnFinalize)
                {
                    DeleteInstance();
                }
                // DeleteInstance is virtual, so clearing the pointer here again covers an override
                // that leaves it set.
                _NativeInstance = null;
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsDisposed()
        {
            return _NativeInstance == null;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override unsafe bool Equals(object obj)
        {
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                // Equal only when both wrappers point at the same native classifier.
                return _NativeInstance == ((NativeClassifierBase)obj)._NativeInstance;
            }
            return false;
        }

        public override unsafe int GetHashCode()
        {
            // A disposed wrapper hashes to 0.
            return (int)_NativeInstance;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            ReleaseNative();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        public enum InitMode
        {
            Uninitialized = 0,
        }
    }
}
