/*
 * Wraps a pointer to a native Image_ColorRGBA and reads four byte channels in red, green, blue,
 * alpha order. The handle stores the pointer together with a flag saying whether it owns it.
 * Dispose and the finalizer both use one release routine that deletes the native object only when
 * owned, and then nulls the pointer so a second release does nothing.
 */
namespace TELVIBEX.Occt
{
    using System;

    public abstract unsafe class ColorRGBAHandle : IDisposable
    {
        protected global::Image_ColorRGBA* _NativeInstance;
        /// <summary>
        /// Decides whether release frees the native object or only forgets the pointer.
        /// </summary>
        protected unsafe bool _DeleteOnFinalize;

        protected virtual unsafe void DeleteInstance()
        {
            if (this._NativeInstance != null)
            {
                // After the delete, the field is nulled so the native object is never freed twice
                // through this handle.
                global::Module1.delete((void*)(_NativeInstance), 4u);
                _NativeInstance = null;
            }
        }

        public unsafe ColorRGBAHandle(global::Image_ColorRGBA* instance, bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Null pointer with ownership true; IsDisposed stays true until a pointer is assigned.
        /// </summary>
        public unsafe ColorRGBAHandle(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        unsafe ~ColorRGBAHandle()
        {
            Dispose(false);
        }

        /// <summary>
        /// Checked through IsDisposed, so a release after the pointer is cleared has no effect.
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
        /// Address identity only: distinct native colours with equal bytes are not equal. A null or
        /// other-typed obj returns false.
        /// </summary>
        public override unsafe bool Equals(object obj)
        {
            if (this.GetType().IsInstanceOfType(obj))
            {
                global::System.GC.KeepAlive(this);
                return this._NativeInstance == ((ColorRGBAHandle)obj)._NativeInstance;
            }
            return false;
        }

        public override unsafe int GetHashCode()
        {
            // Follows the address, so equal handles give equal hashes; 0 after release.
            return (int)_NativeInstance;
        }

        protected virtual void Dispose(bool disposing)
        {
            ReleaseNativeInstance();
        }

        public void Dispose()
        {
            // The disposing flag is unused, so this releases exactly as the finalizer would.
            Dispose(true);
            global::System.GC.SuppressFinalize(this);
            global::System.GC.KeepAlive(this);
        }

        public enum InitMode
        {
            Uninitialized = 0,
        }
    }

    public sealed unsafe class Image_ColorRGBA : ColorRGBAHandle
    {
        /// <summary>
        /// Borrows the pointer: disposing never deletes the native object.
        /// </summary>
        public unsafe Image_ColorRGBA(global::Image_ColorRGBA* nativeInstance)
            : base(nativeInstance, false)
        {
        }

        public unsafe Image_ColorRGBA(global::Image_ColorRGBA* nativeInstance, bool deleteOnFinalize)
            : base(nativeInstance, deleteOnFinalize)
        {
        }

        public unsafe global::Image_ColorRGBA* NativeInstance
        {
            get
            {
                return _NativeInstance;
            }
        }

        /// <summary>
        /// Four channels; static, so no instance is needed.
        /// </summary>
        public static int Length()
        {
            return 4;
        }

        public unsafe byte Red()
        {
            // Offsets run 0 to 3 in channel order: bytes {200, 100, 50, 255} give Red 200, Green
            // 100, Blue 50, Alpha 255. KeepAlive after the read keeps finalization from freeing
            // the memory first. Call only while the handle is not disposed.
            byte _result = *((byte*)_NativeInstance + 0);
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
            byte _result = *((byte*)_NativeInstance + 2);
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
