/*
 * Wraps a pointer to a native Image_ColorBGR and reads its three byte channels straight from that
 * memory. The base handle keeps the pointer and an ownership flag. Dispose and the finalizer both
 * go through ReleaseNativeInstance, which deletes the native object only when it is owned and then
 * nulls the pointer, so any later release does nothing.
 */
namespace TELVIBEX.Occt
{
    using System;

    public abstract unsafe class ColorBGRHandle : IDisposable
    {
        protected global::Image_ColorBGR* _NativeInstance;
        /// <summary>
        /// When false, release only drops the pointer and leaves the native object alive for
        /// whoever owns it.
        /// </summary>
        protected unsafe bool _DeleteOnFinalize;

        protected virtual unsafe void DeleteInstance()
        {
            if (this._NativeInstance != null)
            {
                // The constant passed with the pointer is fixed for each wrapped type; nulling
                // straight after the delete stops a repeated call from deleting twice.
                global::Module1.delete((void*)(_NativeInstance), 3u);
                _NativeInstance = null;
            }
        }

        public unsafe ColorBGRHandle(global::Image_ColorBGR* instance, bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Leaves the pointer null with ownership on, so IsDisposed reports true until a pointer is
        /// assigned.
        /// </summary>
        public unsafe ColorBGRHandle(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        unsafe ~ColorBGRHandle()
        {
            Dispose(false);
        }

        private unsafe void ReleaseNativeInstance()
        {
            if (!IsDisposed())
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
            return this == null || this._NativeInstance == null;
        }

        /// <summary>
        /// Compares native addresses, not channel values. A null or unrelated obj fails
        /// IsInstanceOfType and yields false.
        /// </summary>
        public override unsafe bool Equals(object obj)
        {
            if (this.GetType().IsInstanceOfType(obj))
            {
                global::System.GC.KeepAlive(this);
                return this._NativeInstance == ((ColorBGRHandle)obj)._NativeInstance;
            }
            return false;
        }

        /// <summary>
        /// Built from the pointer, so it agrees with Equals; a released handle hashes to 0.
        /// </summary>
        public override unsafe int GetHashCode()
        {
            return (int)_NativeInstance;
        }

        protected virtual void Dispose(bool disposing)
        {
            ReleaseNativeInstance();
        }

        public void Dispose()
        {
            Dispose(true);
            // Keeps the finalizer from running a second release.
            global::System.GC.SuppressFinalize(this);
            global::System.GC.KeepAlive(this);
        }

        public enum InitMode
        {
            Uninitialized = 0,
        }
    }

    public sealed unsafe class Image_ColorBGR : ColorBGRHandle
    {
        /// <summary>
        /// Borrowing form: ownership is false, so disposing never deletes the native object.
        /// </summary>
        public unsafe Image_ColorBGR(global::Image_ColorBGR* nativeInstance)
            : base(nativeInstance, false)
        {
        }

        public unsafe Image_ColorBGR(global::Image_ColorBGR* nativeInstance, bool deleteOnFinalize)
            : base(nativeInstance, deleteOnFinalize)
        {
        }

        public unsafe global::Image_ColorBGR* NativeInstance
        {
            get
            {
                return _NativeInstance;
            }
        }

        public static int Length()
        {
            return 3;
        }

        public unsafe byte Red()
        {
            // The layout is blue, green, red, so bytes {10, 20, 30} give Blue 10, Green 20, Red
            // 30. KeepAlive comes after the read so the finalizer cannot free the memory during
            // it. Must not be called after release, when the pointer is null.
            byte _result = *((byte*)_NativeInstance + 2);
            global::System.GC.KeepAlive(this);
            return _result;
        }

        public unsafe byte Green()
        {
            byte _result = *((byte*)_NativeInstance + 1);
            global::System.GC.KeepAlive(this);
            return _result;
        }

        public unsafe byte Blue()
        {
            byte _result = *((byte*)_NativeInstance + 0);
            global::System.GC.KeepAlive(this);
            return _result;
        }
    }
}
