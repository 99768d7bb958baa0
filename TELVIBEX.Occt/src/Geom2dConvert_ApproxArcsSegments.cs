/*
 * Gives a native Geom2dConvert_ApproxArcsSegments pointer a disposable managed wrapper and a
 * three-value Status enum, with no native calls apart from destruction. NativeArcsSegmentsBase
 * stores the pointer and the delete flag chosen at construction. Dispose() and the finalizer both
 * reach ReleaseNative through Dispose(bool), and DeleteInstance passes the pointer to Module1.tzs
 * only when the flag is true. The sealed subclass picks the flag and publishes the pointer through
 * NativeInstance.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public abstract class NativeArcsSegmentsBase : IDisposable
    {
        protected unsafe global::Geom2dConvert_ApproxArcsSegments* _NativeInstance;

        protected bool _DeleteOnFinalize;

        public enum InitMode
        {
            Uninitialized = 0
        }

        protected virtual unsafe void DeleteInstance()
        {
            global::Geom2dConvert_ApproxArcsSegments* ptr = _NativeInstance;
            if (ptr != null)
            {
                // Destruction here is a single call, Module1.tzs with the extra argument 1u, and
                // the field is nulled directly after it.
                Module1.tzs(ptr, 1u);
                _NativeInstance = null;
            }
        }

        public unsafe NativeArcsSegmentsBase(global::Geom2dConvert_ApproxArcsSegments* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        public unsafe NativeArcsSegmentsBase(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        ~NativeArcsSegmentsBase()
        {
            Dispose(false);
        }

        /// <summary>
        /// Both dispose paths run this, because Dispose(bool) does not look at its argument. The
        /// pointer is cleared even for wrappers that do not own it, so later calls see IsDisposed
        /// as true.
        /// </summary>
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
            // A null obj, or an object that is neither this runtime type nor derived from it,
            // returns false. Two disposed wrappers both hold null and so compare equal.
            if (GetType().IsInstanceOfType(obj))
            {
                global::Geom2dConvert_ApproxArcsSegments* ownInstance = _NativeInstance;
                global::Geom2dConvert_ApproxArcsSegments* nativeInstance = ((NativeArcsSegmentsBase)obj)._NativeInstance;
                GC.KeepAlive(this);
                return ownInstance == nativeInstance;
            }
            return false;
        }

        public override unsafe int GetHashCode()
        {
            return (int)(nint)_NativeInstance;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            ReleaseNative();
        }

        public void Dispose()
        {
            Dispose(true);
            // After an explicit dispose the finalizer is suppressed. The following KeepAlive keeps
            // this object reachable until that call returns.
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
    }

    public sealed class Geom2dConvert_ApproxArcsSegments : NativeArcsSegmentsBase
    {
        /// <summary>
        /// The members take the default values 0, 1 and 2 in declaration order.
        /// </summary>
        public enum Status
        {
            StatusOK,
            StatusNotDone,
            StatusError
        }

        public unsafe Geom2dConvert_ApproxArcsSegments(global::Geom2dConvert_ApproxArcsSegments* nativeInstance)
            : base(nativeInstance, false)
        {
        }

        public unsafe Geom2dConvert_ApproxArcsSegments(global::Geom2dConvert_ApproxArcsSegments* nativeInstance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
            : base(nativeInstance, deleteOnFinalize)
        {
        }

        public unsafe global::Geom2dConvert_ApproxArcsSegments* NativeInstance => _NativeInstance;
    }
}
