/*
 * Wraps a native Geom2dConvert pointer in a disposable managed object that has no operations of
 * its own. NativeObjectBase19 holds the pointer and an ownership flag. Dispose() and the finalizer
 * both go through Dispose(bool) to ReleaseNative. ReleaseNative calls DeleteInstance only when the
 * flag is set, then clears the pointer, so IsDisposed becomes true in either case. The sealed
 * Geom2dConvert subclass only chooses the flag and exposes the raw pointer.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public abstract class NativeObjectBase19 : IDisposable
    {
        protected unsafe global::Geom2dConvert* _NativeInstance;

        /// <summary>
        /// When this flag is false, release forgets the pointer without ever calling
        /// DeleteInstance.
        /// </summary>
        protected bool _DeleteOnFinalize;

        public enum InitMode
        {
            Uninitialized = 0
        }

        protected virtual unsafe void DeleteInstance()
        {
            global::Geom2dConvert* ptr = _NativeInstance;
            if (ptr != null)
            {
                // The pointer is handed to Module1.aiop and the field is cleared right after, so a
                // second call finds null and does nothing.
                Module1.aiop((void*)ptr);
                _NativeInstance = null;
            }
        }

        public unsafe NativeObjectBase19(global::Geom2dConvert* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Leaves the wrapper empty: IsDisposed is true at once and disposal has nothing to
        /// release.
        /// </summary>
        public unsafe NativeObjectBase19(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        ~NativeObjectBase19()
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
            if (GetType().IsInstanceOfType(obj))
            {
                global::Geom2dConvert* ownInstance = _NativeInstance;
                global::Geom2dConvert* nativeInstance = ((NativeObjectBase19)obj)._NativeInstance;
                GC.KeepAlive(this);
                return ownInstance == nativeInstance;
            }
            return false;
        }

        public override unsafe int GetHashCode()
        {
            // In a 64-bit process the cast keeps only the low 32 bits of the address. Equal
            // pointers still give equal hashes, which matches Equals.
            return (int)(nint)_NativeInstance;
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
    }

    public sealed class Geom2dConvert : NativeObjectBase19
    {
        /// <summary>
        /// This form does not own the pointer: passing false means disposal clears the field but
        /// never calls DeleteInstance.
        /// </summary>
        public unsafe Geom2dConvert(global::Geom2dConvert* nativeInstance)
            : base(nativeInstance, false)
        {
        }

        public unsafe Geom2dConvert(global::Geom2dConvert* nativeInstance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
            : base(nativeInstance, deleteOnFinalize)
        {
        }

        public unsafe global::Geom2dConvert* NativeInstance => _NativeInstance;
    }
}
