/*
 * Binds a native SelectMgr_ToleranceMap pointer to a .NET object through IDisposable and a
 * finalizer. Dispose and the finalizer both call ReleaseNative. When the wrapper owns the map,
 * ReleaseNative calls DeleteInstance, which makes two native calls in a fixed order. The pointer
 * is nulled in every case, which IsDisposed reports, and equality and hashing use the native
 * address.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt {
    /// <summary>
    /// Owns or wraps a native tolerance map.
    /// </summary>
    public abstract unsafe class NativeToleranceMapBase : IDisposable {
        protected global::SelectMgr_ToleranceMap* _NativeInstance;
        
        /// <summary>
        /// When false, release clears the pointer but leaves the native map allocated for its other
        /// owner.
        /// </summary>
        protected bool _DeleteOnFinalize;
        
        public NativeToleranceMapBase(global::SelectMgr_ToleranceMap* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }
        
        /// <summary>
        /// The flag starts true here, so a pointer later stored by a subclass is freed on release
        /// unless the subclass changes the flag.
        /// </summary>
        public NativeToleranceMapBase(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }
        
        protected virtual void DeleteInstance()
        {
            global::SelectMgr_ToleranceMap* instance = _NativeInstance;
            if (instance != null)
            {
                // Module1.ajfp gets the pointer before Module1.delete receives it with the
                // constant 40u; the field is nulled last, so no later call reaches the freed
                // object.
                Module1.ajfp(instance);
                Module1.delete((void*)instance, 40u);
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
                return _NativeInstance == ((NativeToleranceMapBase)obj)._NativeInstance;
            }
            return false;
        }
        
        public override int GetHashCode()
        {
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
        
        ~NativeToleranceMapBase()
        {
            Dispose(false);
        }

        public enum InitMode {
            Uninitialized = 0,
        }
    }
}
