/*
 * Controls the lifetime of the native passive classifier behind
 * BRepClass3d_SolidPassiveClassifier. Release runs once through ReleaseNative, called from Dispose
 * or the finalizer. An owned object is deleted in DeleteInstance and a borrowed one is just
 * dropped. Equals and GetHashCode use the pointer value.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public abstract class NativePassiveClassifierBase : IDisposable
    {
        protected unsafe global::BRepClass3d_SolidPassiveClassifier* _NativeInstance;
        protected bool _DeleteOnFinalize = true;

        protected virtual unsafe void DeleteInstance()
        {
            global::BRepClass3d_SolidPassiveClassifier* native = _NativeInstance;
            if (native != null)
            {
                // Two steps in this order: jyk takes the typed pointer, then aiop takes the same
                // address as raw memory.
                Module1.jyk(native);
                Module1.aiop((void*) native);
                // Cleared so that later calls to DeleteInstance or ReleaseNative find null.
                _NativeInstance = null;
            }
        }

        public unsafe NativePassiveClassifierBase(global::BRepClass3d_SolidPassiveClassifier* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Leaves the object without a native classifier until a derived class sets
        /// _NativeInstance.
        /// </summary>
        public NativePassiveClassifierBase(InitMode init)
        {
        }

        ~NativePassiveClassifierBase()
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
            // Null or a different type gives false without touching the pointer.
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((NativePassiveClassifierBase)obj)._NativeInstance;
            }
            return false;
        }

        public override unsafe int GetHashCode()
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
            // Prevents a second release attempt from the finalizer after an explicit Dispose.
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        public enum InitMode
        {
            Uninitialized = 0,
        }
    }
}
