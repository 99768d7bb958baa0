/*
 * Wraps a native TopAbs pointer and releases it at most once, on explicit disposal or
 * finalization. Both paths go through Dispose(bool) to ReleaseNativeInstance. For an owned pointer
 * that method calls the virtual DeleteInstance, and in every case it then sets the field to null.
 * IsDisposed, Equals and GetHashCode read the same field, so a disposed wrapper reports true,
 * hashes to 0, and equals any other disposed wrapper of its type. The whole class is marked
 * unsafe, so pointer members need no per-member modifier.
 */
using System;

namespace TELVIBEX.Occt
{
    public unsafe abstract class NativeTopAbsBase : IDisposable
    {
        protected global::TopAbs* _NativeInstance;
        protected bool _DeleteOnFinalize;

        protected virtual unsafe void DeleteInstance()
        {
            global::TopAbs* instance = _NativeInstance;
            if (instance != null)
            {
                // Copies the field to a local, passes it to Module1.aiop, and clears the field so
                // the pointer cannot be released twice.
                Module1.aiop(instance);
                _NativeInstance = null;
            }
        }

        public NativeTopAbsBase(global::TopAbs* instance, [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)] bool deleteOnFinalize)
        {
            // These defaults are overwritten at once by the two arguments, so the stored values
            // are exactly instance and deleteOnFinalize.
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        ~NativeTopAbsBase()
        {
            Dispose(false);
        }

        private unsafe void ReleaseNativeInstance()
        {
            byte b;
            // b is 0 only when a native pointer is still held; only that case releases anything.
            if (this != null && _NativeInstance != null)
            {
                b = 0;
            }
            else
            {
                b = 1;
            }
            if (b == 0)
            {
                // A wrapper created with deleteOnFinalize false leaves the native object alone and
                // just drops its pointer.
                if (_DeleteOnFinalize)
                {
                    DeleteInstance();
                }
                _NativeInstance = null;
            }
        }

        [return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)]
        public unsafe bool IsDisposed()
        {
            byte b;
            // Same test as the release path: b becomes 1, and the method returns true, once the
            // pointer is null.
            if (this != null && _NativeInstance != null)
            {
                b = 0;
            }
            else
            {
                b = 1;
            }
            return b != 0;
        }

        [return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)]
        public override unsafe bool Equals(object obj)
        {
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((NativeTopAbsBase)obj)._NativeInstance;
            }
            return false;
        }

        public override unsafe int GetHashCode()
        {
            return (int)(nint)_NativeInstance;
        }

        protected virtual void Dispose([global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)] bool disposing)
        {
            // Both branches call ReleaseNativeInstance, so the disposing flag does not change the
            // outcome.
            if (disposing)
            {
                ReleaseNativeInstance();
                return;
            }
            ReleaseNativeInstance();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        public enum InitMode
        {
            Uninitialized = 0
        }

        /// <summary>
        /// Gives an empty wrapper: IsDisposed is true until a derived class stores a pointer, which
        /// will be owned by default.
        /// </summary>
        public NativeTopAbsBase(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }
    }
}
