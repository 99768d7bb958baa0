/*
 * Wraps a raw pointer to a native shape divide object and ties its release to Dispose or the
 * finalizer. The pointer doubles as the disposed flag: release sets it to null, and IsDisposed,
 * Equals and GetHashCode all read it. Whether DeleteInstance runs on release depends on the
 * ownership flag passed to the constructor.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Base wrapper holding a pointer to a native shape divide tool.
    /// </summary>
    public abstract unsafe partial class NativeObjectBase22 : IDisposable
    {
        public enum InitMode
        {
            Uninitialized = 0
        }

        protected global::ShapeUpgrade_ShapeDivide* _NativeInstance;

        protected bool _DeleteOnFinalize;

        public NativeObjectBase22(global::ShapeUpgrade_ShapeDivide* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        public NativeObjectBase22(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        /// <summary>
        /// Runs its body at most once per pointer, because after the first call the field is null.
        /// A second Dispose or a later finalizer run then does nothing.
        /// </summary>
        private void ReleaseNativeInstance()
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
        public bool IsDisposed()
        {
            return _NativeInstance == null;
        }

        public override bool Equals(object obj)
        {
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((NativeObjectBase22)obj)._NativeInstance;
            }
            return false;
        }

        public override int GetHashCode()
        {
            // Keeps only the low 32 bits of the pointer. Wrappers that are equal share one
            // pointer, so their hashes match.
            return (int)(nint)_NativeInstance;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            ReleaseNativeInstance();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        ~NativeObjectBase22()
        {
            Dispose(false);
        }
    }
}
