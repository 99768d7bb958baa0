/*
 * Wraps a native Prs3d_Arrow pointer with lifetime handling and nothing else. ArrowBase keeps the
 * pointer and an ownership flag. Dispose and the finalizer both call DelInstance, which calls
 * DeleteInstance only for owned pointers and then nulls the field. Prs3d_Arrow chooses ownership
 * by constructor: a raw pointer is owned, while one taken from a ref is borrowed.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace TELVIBEX.Occt
{
    public unsafe abstract class ArrowBase : IDisposable
    {
        protected global::Prs3d_Arrow* _NativeInstance;

        protected bool _DeleteOnFinalize;

        protected virtual void DeleteInstance()
        {
            global::Prs3d_Arrow* instance = _NativeInstance;
            if (instance != null)
            {
                NativeMethods.Delete((void*)instance);
                // Nulling the field here keeps DelInstance and IsDisposed consistent and prevents
                // a second native delete.
                _NativeInstance = null;
            }
        }

        public ArrowBase(global::Prs3d_Arrow* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }
        ~ArrowBase()
        {
            OnFinal();
        }
        private void OnFinal()
        {
            DelInstance();
        }
        private unsafe void DelInstance()
        {
            if ((this != null) && (_NativeInstance != null))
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
            // This is also true right after the InitMode constructor, before a subclass stores a
            // pointer.
            return this == null || _NativeInstance == null;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override bool Equals(object obj)
        {
            if (this.GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                // Compares native addresses, so two wrappers over one native object are equal.
                return _NativeInstance == ((ArrowBase)obj)._NativeInstance;
            }
            return false;
        }

        public override int GetHashCode()
        {
            return (int)_NativeInstance;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                // Both values of disposing lead to the same release.
                DelInstance();
                return ;
            }
            DelInstance();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Use this when subclass is going to override instance pointer in constructor.
        /// </summary>
        public ArrowBase(InitMode init)
        {
            _NativeInstance = null;
            // Ownership defaults to true, so a pointer that a subclass stores later is deleted on
            // release.
            _DeleteOnFinalize = true;
        }

        public enum InitMode
        {
            Uninitialized = 0,
        }
    }

    public unsafe sealed class Prs3d_Arrow : ArrowBase
    {
        public Prs3d_Arrow(ref global::Prs3d_Arrow nativeInstance) : base((global::Prs3d_Arrow*)Unsafe.AsPointer(ref nativeInstance), false)
        {
        }

        /// <summary>
        /// Owns the pointer: releasing this wrapper calls NativeMethods.Delete on it.
        /// </summary>
        public Prs3d_Arrow(global::Prs3d_Arrow* nativeInstance) : base(nativeInstance, true)
        {
        }

        public new global::Prs3d_Arrow* NativeInstance => _NativeInstance;
    }
}
