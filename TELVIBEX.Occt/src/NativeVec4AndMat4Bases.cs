using System;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Base class for wrappers of a native 4-component byte vector.
    /// </summary>
    public abstract class NativeVec4Base : IDisposable
    {
        /// <summary>
        /// Address of the native four-byte vector. Null means the wrapper holds no instance, which
        /// is what IsDisposed reports.
        /// </summary>
        protected unsafe NativeVec4ub* _NativeInstance;
        /// <summary>
        /// True when this wrapper owns the native memory and must free it on release. When false it
        /// only detaches from memory owned elsewhere.
        /// </summary>
        protected bool _DeleteOnFinalize;

        #region Construction & Destruction

        /// <summary>
        /// Frees the native block and nulls the pointer, so a second call does nothing. The size
        /// passed is 4 because the vector is four one-byte components.
        /// </summary>
        protected virtual unsafe void DeleteInstance()
        {
            if (_NativeInstance != null)
            {
                NativeMethods.delete((void*)_NativeInstance, 4);
                _NativeInstance = null;
            }
        }

        #region Initialization Mode Enumeration

        /// <summary>
        /// The only mode leaves the wrapper without a native instance.
        /// </summary>
        public enum InitMode
        {
            Uninitialized = 0,
        }

        #endregion

        /// <summary>
        /// The constructor from a pointer to the native instance.
        /// </summary>
        /// <param name="instance">A pointer to the instance to be stored.</param>
        /// <param name="deleteOnFinalize">If true, the instance will be deleted on finalization.</param>
        public unsafe NativeVec4Base(NativeVec4ub* instance, bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Creates a wrapper without a native instance.
        /// </summary>
        /// <param name="init">The initialization mode.</param>
        public unsafe NativeVec4Base(InitMode init)
        {
            // No instance is attached yet. Ownership defaults to true, so an instance a subclass
            // assigns later is freed on release.
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        #endregion

        #region Memory management

        /// <summary>
        /// Runs only when Dispose was never called, because Dispose suppresses finalization. It
        /// passes false because it must not touch other managed objects.
        /// </summary>
        ~NativeVec4Base()
        {
            Dispose(false);
        }

        private unsafe void ReleaseNativeInstance()
        {
            // This early return makes release idempotent: Dispose followed by finalization, or two
            // Dispose calls, free the memory at most once.
            if (this == null || _NativeInstance == null)
            {
                return;
            }
            // A non-owning wrapper skips the delete and is only detached by the next line.
            if (_DeleteOnFinalize)
            { DeleteInstance(); }
            _NativeInstance = null;
        }

        public unsafe bool IsDisposed()
        {
            return (this == null || _NativeInstance == null);
        }

        #endregion

        #region Equals methods

        /// <summary>
        /// Base equality compares native addresses, not contents. IsInstanceOfType returns false
        /// for null, so null is never equal. obj may be of a type derived from this wrapper's type.
        /// </summary>
        public override unsafe bool Equals(object obj)
        {
            if (this.GetType().IsInstanceOfType(obj))
            {
                // Keeps this wrapper reachable until its pointer has been read, so the finalizer
                // cannot run in the middle of the comparison.
                GC.KeepAlive(this);
                return (nint)_NativeInstance == (nint)((NativeVec4Base)obj)._NativeInstance;
            }
            return false;
        }

        public override unsafe int GetHashCode()
        {
            // The hash is the native address cast to int. Two wrappers that the base Equals treats
            // as equal share an address and so share a hash.
            return (int)_NativeInstance;
        }

        #endregion

        #region IDisposable Members

        protected virtual void Dispose(bool disposing)
        {
            ReleaseNativeInstance();
        }

        public void Dispose()
        {
            // Releases first. SuppressFinalize then stops the finalizer from releasing a second
            // time.
            Dispose(true);
            GC.SuppressFinalize(this);
            // Keeps the object reachable until SuppressFinalize has completed.
            GC.KeepAlive(this);
        }

        #endregion

    }

    /// <summary>
    /// Base class for wrappers of a native single-precision 4x4 matrix.
    /// </summary>
    public abstract class NativeMat4Base : IDisposable
    {
        /// <summary>
        /// Address of the native single-precision 4x4 matrix. The ownership rules match
        /// NativeVec4Base.
        /// </summary>
        protected unsafe Vector4fPair* _NativeInstance;
        protected bool _DeleteOnFinalize;

        #region Construction & Destruction

        protected virtual unsafe void DeleteInstance()
        {
            if (_NativeInstance != null)
            {
                // 64 bytes is 16 floats of 4 bytes each.
                NativeMethods.delete((void*)_NativeInstance, 64);
                _NativeInstance = null;
            }
        }

        #region Initialization Mode Enumeration

        public enum InitMode
        {
            Uninitialized = 0,
        }

        #endregion

        /// <summary>
        /// The constructor from a pointer to the native instance.
        /// </summary>
        /// <param name="instance">A pointer to the instance to be stored.</param>
        /// <param name="deleteOnFinalize">If true, the instance will be deleted on finalization.</param>
        public unsafe NativeMat4Base(Vector4fPair* instance, bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Creates a wrapper without a native instance.
        /// </summary>
        /// <param name="init">The initialization mode.</param>
        public unsafe NativeMat4Base(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        #endregion

        #region Memory management

        ~NativeMat4Base()
        {
            Dispose(false);
        }

        /// <summary>
        /// Release is idempotent because the pointer is nulled and checked on entry.
        /// </summary>
        private unsafe void ReleaseNativeInstance()
        {
            if (this == null || _NativeInstance == null)
            {
                return;
            }
            if (_DeleteOnFinalize)
            { DeleteInstance(); }
            _NativeInstance = null;
        }

        public unsafe bool IsDisposed()
        {
            return (this == null || _NativeInstance == null);
        }

        #endregion

        #region Equals methods

        /// <summary>
        /// Compares native addresses only. Value comparison is done by the sealed override in the
        /// derived wrapper.
        /// </summary>
        public override unsafe bool Equals(object obj)
        {
            if (this.GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return (nint)_NativeInstance == (nint)((NativeMat4Base)obj)._NativeInstance;
            }
            return false;
        }

        public override unsafe int GetHashCode()
        {
            return (int)_NativeInstance;
        }

        #endregion

        #region IDisposable Members

        protected virtual void Dispose(bool disposing)
        {
            ReleaseNativeInstance();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        #endregion

    }

    /// <summary>
    /// Base class for wrappers of a native double-precision 4x4 matrix.
    /// </summary>
    public abstract class NativeMat4dBase : IDisposable
    {
        /// <summary>
        /// Address of the native double-precision 4x4 matrix. The ownership rules match
        /// NativeVec4Base.
        /// </summary>
        protected unsafe NativeMat4* _NativeInstance;
        protected bool _DeleteOnFinalize;

        #region Construction & Destruction

        protected virtual unsafe void DeleteInstance()
        {
            if (_NativeInstance != null)
            {
                // 128 bytes is 16 doubles of 8 bytes each.
                NativeMethods.delete((void*)_NativeInstance, 128);
                _NativeInstance = null;
            }
        }

        #region Initialization Mode Enumeration

        public enum InitMode
        {
            Uninitialized = 0,
        }

        #endregion

        /// <summary>
        /// The constructor from a pointer to the native instance.
        /// </summary>
        /// <param name="instance">A pointer to the instance to be stored.</param>
        /// <param name="deleteOnFinalize">If true, the instance will be deleted on finalization.</param>
        public unsafe NativeMat4dBase(NativeMat4* instance, bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Creates a wrapper without a native instance.
        /// </summary>
        /// <param name="init">The initialization mode.</param>
        public unsafe NativeMat4dBase(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        #endregion

        #region Memory management

        ~NativeMat4dBase()
        {
            Dispose(false);
        }

        /// <summary>
        /// Release is idempotent because the pointer is nulled and checked on entry.
        /// </summary>
        private unsafe void ReleaseNativeInstance()
        {
            if (this == null || _NativeInstance == null)
            {
                return;
            }
            if (_DeleteOnFinalize)
            { DeleteInstance(); }
            _NativeInstance = null;
        }

        public unsafe bool IsDisposed()
        {
            return (this == null || _NativeInstance == null);
        }

        #endregion

        #region Equals methods

        public override unsafe bool Equals(object obj)
        {
            if (this.GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return (nint)_NativeInstance == (nint)((NativeMat4dBase)obj)._NativeInstance;
            }
            return false;
        }

        public override unsafe int GetHashCode()
        {
            return (int)_NativeInstance;
        }

        #endregion

        #region IDisposable Members

        protected virtual void Dispose(bool disposing)
        {
            ReleaseNativeInstance();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        #endregion

    }

    /// <summary>
    /// Base class for wrappers of a native attribute array.
    /// </summary>
    public abstract partial class NativeHandleBase3 : IDisposable
    {
        /// <summary>
        /// Address of the native attribute array. The ownership rules match NativeVec4Base.
        /// </summary>
        protected unsafe NativeAttributeArray* _NativeInstance;
        protected bool _DeleteOnFinalize;

        #region Construction & Destruction

        #region Initialization Mode Enumeration

        public enum InitMode
        {
            Uninitialized = 0,
        }

        #endregion

        /// <summary>
        /// The constructor from a pointer to the native instance.
        /// </summary>
        /// <param name="instance">A pointer to the instance to be stored.</param>
        /// <param name="deleteOnFinalize">If true, the instance will be deleted on finalization.</param>
        public unsafe NativeHandleBase3(NativeAttributeArray* instance, bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Creates a wrapper without a native instance.
        /// </summary>
        /// <param name="init">The initialization mode.</param>
        public unsafe NativeHandleBase3(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        #endregion

        #region Memory management

        ~NativeHandleBase3()
        {
            Dispose(false);
        }

        /// <summary>
        /// Release is idempotent. The delete runs only when this wrapper owns the instance.
        /// </summary>
        private unsafe void ReleaseNativeInstance()
        {
            if (this == null || _NativeInstance == null)
            {
                return;
            }
            if (_DeleteOnFinalize)
            { DeleteInstance(); }
            _NativeInstance = null;
        }

        public unsafe bool IsDisposed()
        {
            return (this == null || _NativeInstance == null);
        }

        #endregion

        #region Equals methods

        /// <summary>
        /// Compares native addresses, not contents. null never matches.
        /// </summary>
        public override unsafe bool Equals(object obj)
        {
            if (this.GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return (nint)_NativeInstance == (nint)((NativeHandleBase3)obj)._NativeInstance;
            }
            return false;
        }

        public override unsafe int GetHashCode()
        {
            return (int)_NativeInstance;
        }

        #endregion

        #region IDisposable Members

        protected virtual void Dispose(bool disposing)
        {
            ReleaseNativeInstance();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        #endregion

    }

}
