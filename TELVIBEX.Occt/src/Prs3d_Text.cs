/*
 * Wraps a native Prs3d_Text pointer with release that depends on ownership. TextBase holds the
 * pointer and a flag. DelInstance, reached from Dispose and from the finalizer, deletes the native
 * object only if the flag is set and then nulls the pointer. Prs3d_Text owns a pointer passed
 * directly but only borrows one taken from a ref.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace TELVIBEX.Occt
{
    public unsafe abstract class TextBase : IDisposable
    {
        protected global::Prs3d_Text* _NativeInstance;

        /// <summary>
        /// Set at construction and not changed later in this class, it decides whether release
        /// deletes the native object or just forgets it.
        /// </summary>
        protected bool _DeleteOnFinalize;

        protected virtual void DeleteInstance()
        {
            global::Prs3d_Text* instance = _NativeInstance;
            if (instance != null)
            {
                NativeMethods.Delete((void*)instance);
                // After this, IsDisposed reports true and further release calls do nothing.
                _NativeInstance = null;
            }
        }

        public TextBase(global::Prs3d_Text* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }
        ~TextBase()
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
            return this == null || _NativeInstance == null;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override bool Equals(object obj)
        {
            // IsInstanceOfType accepts obj of this runtime type or a subtype, and then the native
            // addresses are compared.
            if (this.GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((TextBase)obj)._NativeInstance;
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
                DelInstance();
                return ;
            }
            DelInstance();
        }

        public void Dispose()
        {
            // Explicit disposal; calling it twice is harmless because the pointer is already null.
            Dispose(true);
            GC.SuppressFinalize(this);
            // Keeps this object alive until SuppressFinalize returns.
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Use this when subclass is going to override instance pointer in constructor.
        /// </summary>
        public TextBase(InitMode init)
        {
            _NativeInstance = null;
            // A subclass that stores a pointer after this constructor hands ownership of it to the
            // wrapper.
            _DeleteOnFinalize = true;
        }

        public enum InitMode
        {
            Uninitialized = 0,
        }
    }

    public unsafe sealed class Prs3d_Text :  TextBase
    {
        public Prs3d_Text(ref global::Prs3d_Text nativeInstance) : base((global::Prs3d_Text*)Unsafe.AsPointer(ref nativeInstance), false)
        {
        }

        /// <summary>
        /// Takes ownership, so disposal deletes the native object.
        /// </summary>
        public Prs3d_Text(global::Prs3d_Text* nativeInstance) : base(nativeInstance, true)
        {
        }

        public new global::Prs3d_Text* NativeInstance => _NativeInstance;
    }
}
