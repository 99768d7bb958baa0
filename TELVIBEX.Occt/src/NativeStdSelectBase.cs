/*
 * Binds a native StdSelect pointer to a .NET object through IDisposable and a finalizer. Both
 * routes call ReleaseNative. ReleaseNative calls DeleteInstance only when _DeleteOnFinalize is
 * true, and then it clears the pointer. A null pointer marks the wrapper as disposed, and equality
 * and hashing are based on the native address.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt {
    /// <summary>
    /// Owns or wraps a native StdSelect instance.
    /// </summary>
    public abstract unsafe class NativeStdSelectBase : IDisposable {
        protected global::StdSelect* _NativeInstance;
        
        protected bool _DeleteOnFinalize;
        
        public NativeStdSelectBase(global::StdSelect* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }
        
        public NativeStdSelectBase(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }
        
        protected virtual void DeleteInstance()
        {
            global::StdSelect* instance = _NativeInstance;
            if (instance != null)
            {
                // Module1.aiop receives the pointer, and the field is then nulled so that the
                // native release happens at most once.
                Module1.aiop((void*)instance);
                _NativeInstance = null;
            }
        }
        
        private void ReleaseNative()
        {
            if (_NativeInstance != null)
            {
                if (_DeleteOnFinalize)
                {
                    DeleteInstance();
                }
                _NativeInstance = null;
            }
        }
        
        [return: MarshalAsAttribute(UnmanagedType.U1)]
        public bool IsDisposed()
        {
            return _NativeInstance == null;
        }
        
        [return: MarshalAsAttribute(UnmanagedType.U1)]
        public override bool Equals(object obj)
        {
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((NativeStdSelectBase)obj)._NativeInstance;
            }
            return false;
        }
        
        public override int GetHashCode()
        {
            return (int)_NativeInstance;
        }
        
        /// <summary>
        /// The disposing flag is ignored: explicit and finalizer release do the same work, touching
        /// only the native pointer and no managed objects.
        /// </summary>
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
        
        ~NativeStdSelectBase()
        {
            Dispose(false);
        }
        
        public enum InitMode {
            Uninitialized = 0,
        }
    }
}
