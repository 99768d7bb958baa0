/*
 * Wraps a pointer to a native Image_ColorBGRA and reads four byte channels from it in blue, green,
 * red, alpha order. A handle either borrows or owns the native object. Releasing, whether explicit
 * or from the finalizer, frees the object only when it is owned, and always leaves the pointer
 * null so that IsDisposed turns true.
 */
namespace TELVIBEX.Occt
{
    using System;

    public abstract unsafe class ColorBGRAHandle : IDisposable
    {
        protected global::Image_ColorBGRA* _NativeInstance;
        /// <summary>
        /// False for borrowed pointers; release then forgets the pointer without deleting.
        /// </summary>
        protected unsafe bool _DeleteOnFinalize;

        protected virtual unsafe void DeleteInstance()
        {
            if (this._NativeInstance != null)
            {
                // Each handle type passes its own constant with the pointer; the field is nulled
                // at once so the delete cannot run twice.
                global::Module1.delete((void*)(_NativeInstance), 4u);
                _NativeInstance = null;
            }
        }

        public unsafe ColorBGRAHandle(global::Image_ColorBGRA* instance, bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Starts empty but owning, so IsDisposed is true until a pointer is set.
        /// </summary>
        public unsafe ColorBGRAHandle(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        unsafe ~ColorBGRAHandle()
        {
            Dispose(false);
        }

        /// <summary>
        /// Once the pointer is null this returns at once, so repeated Dispose calls are idempotent.
        /// </summary>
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
        /// Two wrappers over the same native address are equal even when built separately; the
        /// colour values play no part. A null or other-typed obj gives false.
        /// </summary>
        public override unsafe bool Equals(object obj)
        {
            if (this.GetType().IsInstanceOfType(obj))
            {
                global::System.GC.KeepAlive(this);
                return this._NativeInstance == ((ColorBGRAHandle)obj)._NativeInstance;
            }
            return false;
        }

        public override unsafe int GetHashCode()
        {
            // Derived from the address so it matches Equals; after release it is 0.
            return (int)_NativeInstance;
        }

        protected virtual void Dispose(bool disposing)
        {
            ReleaseNativeInstance();
        }

        public void Dispose()
        {
            // Releases before SuppressFinalize, so the finalizer never sees a live pointer.
            Dispose(true);
            global::System.GC.SuppressFinalize(this);
            global::System.GC.KeepAlive(this);
        }

        public enum InitMode
        {
            Uninitialized = 0,
        }
    }

    public sealed unsafe class Image_ColorBGRA : ColorBGRAHandle
    {
        /// <summary>
        /// Creates a borrowing wrapper that never frees the native object.
        /// </summary>
        public unsafe Image_ColorBGRA(global::Image_ColorBGRA* nativeInstance)
            : base(nativeInstance, false)
        {
        }

        public unsafe Image_ColorBGRA(global::Image_ColorBGRA* nativeInstance, bool deleteOnFinalize)
            : base(nativeInstance, deleteOnFinalize)
        {
        }

        public unsafe global::Image_ColorBGRA* NativeInstance
        {
            get
            {
                return _NativeInstance;
            }
        }

        /// <summary>
        /// Static constant, usable without any instance.
        /// </summary>
        public static int Length()
        {
            return 4;
        }

        public unsafe byte Red()
        {
            // Bytes {40, 50, 60, 70} read as Blue 40, Green 50, Red 60, Alpha 70. The KeepAlive
            // after each read stops the finalizer from freeing the memory mid-read. Call only
            // while the handle is not disposed.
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

        public unsafe byte Alpha()
        {
            byte _result = *((byte*)_NativeInstance + 3);
            global::System.GC.KeepAlive(this);
            return _result;
        }
    }
}
