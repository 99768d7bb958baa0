/*
 * Manages the lifetime of a native Standard_ReadBuffer pointer for wrappers such as
 * Standard_ReadBuffer. A constructor records the pointer and whether the wrapper owns it. Dispose,
 * Dispose(bool) and the finalizer all go through DisposeInstance. For owned pointers,
 * DisposeInstance calls DeleteInstance, which passes the pointer and the size 4136 to
 * Module1.delete. The pointer is then cleared, so every later call does nothing. Equals and
 * GetHashCode are based on the pointer address.
 */
using System;

namespace TELVIBEX.Occt
{
    public abstract unsafe class NativeReadBufferHandle : IDisposable
    {
        protected global::Standard_ReadBuffer* _NativeInstance;
        protected bool _DeleteOnFinalize;

        /// <summary>
        /// Derived classes can override this to change how the native object is released; the null
        /// check makes a second call a no-op.
        /// </summary>
        protected virtual void DeleteInstance()
        {
            unsafe
            {
                var __instance = _NativeInstance;
                if (__instance != null)
                {
                    Module1.delete(__instance, 4136u);
                    _NativeInstance = null;
                }
            }
        }

        /// <summary>
        /// Initialize native instance
        /// </summary>
        public NativeReadBufferHandle(global::Standard_ReadBuffer* instance, bool deleteOnFinalize)
        {
            // Derived wrappers pass false here for objects they only borrow by reference and true
            // for pointers they take over.
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
            
        }
        
        /// <summary>
        /// For derived classes initialize native instance (for cases when it is required to not call constructor)
        /// </summary>
        /// <param name="init">Ignored</param>
        public NativeReadBufferHandle(InitMode init)
        {
            // Starts with no pointer, so IsDisposed returns true until a derived class assigns
            // one.
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        /// <summary>
        /// Destructor
        /// </summary>
        ~NativeReadBufferHandle()
        {
            DisposeInstance();
        }

        /// <summary>
        /// The ownership flag decides only whether DeleteInstance runs; the pointer is cleared in
        /// both cases.
        /// </summary>
        unsafe private void DisposeInstance()
        {
            if (this != null && _NativeInstance != null)
            {
                if (_DeleteOnFinalize)
                {
                    DeleteInstance();
                }
                _NativeInstance = null;
            }
        }

        public bool IsDisposed()
        {
            unsafe
            {
                return (this == null || _NativeInstance == null);
            }
        }

        /// <summary>
        /// A disposed wrapper has a null pointer, so it equals another disposed wrapper of a
        /// compatible type.
        /// </summary>
        public override bool Equals(object obj)
        {
            unsafe
            {
                if (GetType().IsInstanceOfType(obj))
                {
                    GC.KeepAlive(this);
                    return (IntPtr)_NativeInstance == (IntPtr)(((NativeReadBufferHandle)obj)._NativeInstance);
                }
                return false;
            }
        }
        
        /// <summary>
        /// Returns the address converted to int, which agrees with Equals.
        /// </summary>
        public override int GetHashCode()
        {
            unsafe
            {
                return (int)_NativeInstance;
            }
        }

        /// <summary>
        /// The disposing argument is not consulted: explicit disposal and finalization release the
        /// object the same way.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            DisposeInstance();
        }
        
        /// <summary>
        /// After Dispose(true) the pointer is null, so finalization is suppressed.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        public enum InitMode : int
        {
            Uninitialized = 0
        }
    }
}
