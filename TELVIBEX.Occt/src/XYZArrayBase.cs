/*
 * Manages the lifetime of a pointer to a native XYZ array header for its derived wrappers. The
 * constructor stores the pointer and an ownership flag. Dispose and the finalizer both call
 * ReleaseInstance, which runs DeleteInstance only for owned pointers and then nulls the field, so
 * later releases do nothing. Equality compares addresses, and the hash is the address cut to an
 * int, so it becomes 0 after release.
 */
#pragma warning disable CS0109
using System;

namespace TELVIBEX.Occt
{
    public abstract partial class XYZArrayBase : IDisposable
    {
        protected unsafe NativeArrayBaseXYZ* _NativeInstance;
        /// <summary>
        /// False for borrowed memory; release then clears the pointer without deleting it.
        /// </summary>
        protected bool _DeleteOnFinalize;
        public unsafe XYZArrayBase(NativeArrayBaseXYZ* instance, bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }
        private unsafe void ReleaseInstance()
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
        public unsafe bool IsDisposed()
        {
            return _NativeInstance == null;
        }
        public override unsafe bool Equals(object obj)
        {
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((XYZArrayBase)obj)._NativeInstance;
            }
            return false;
        }
        public override unsafe int GetHashCode()
        {
            return (int)_NativeInstance;
        }
        protected virtual void Dispose(bool disposing)
        {
            ReleaseInstance();
        }
        public void Dispose()
        {
            Dispose(true);
            // After an explicit release, the finalizer would find nothing to do, so it is skipped.
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
        ~XYZArrayBase()
        {
            Dispose(false);
        }
        /// <summary>
        /// Starts with no native object, so IsDisposed is true until a pointer is stored.
        /// </summary>
        public unsafe XYZArrayBase(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }
        public enum InitMode
        {
            Uninitialized = 0,
        }
    }
}
