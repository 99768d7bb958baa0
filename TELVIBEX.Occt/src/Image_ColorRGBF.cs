/*
 * Wraps a pointer to a native Image_ColorRGBF and reads three float channels, red at byte 0, green
 * at byte 4 and blue at byte 8. The handle holds the pointer and an ownership flag. Dispose and
 * the finalizer both call one release that deletes only owned objects and always nulls the
 * pointer, after which IsDisposed is true.
 */
namespace TELVIBEX.Occt
{
    using System;

    public abstract unsafe class ColorRGBFHandle : IDisposable
    {
        protected global::Image_ColorRGBF* _NativeInstance;
        /// <summary>
        /// False means the pointer is borrowed and release must not free it.
        /// </summary>
        protected unsafe bool _DeleteOnFinalize;

        protected virtual unsafe void DeleteInstance()
        {
            if (this._NativeInstance != null)
            {
                // The delete is given a per-type constant; the pointer is cleared at once so the
                // delete cannot repeat.
                global::Module1.delete((void*)(_NativeInstance), 12u);
                _NativeInstance = null;
            }
        }

        public unsafe ColorRGBFHandle(global::Image_ColorRGBF* instance, bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Starts with a null pointer and ownership on, so IsDisposed is true until a pointer is
        /// set.
        /// </summary>
        public unsafe ColorRGBFHandle(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        unsafe ~ColorRGBFHandle()
        {
            Dispose(false);
        }

        /// <summary>
        /// IsDisposed guards the whole release, so repeat calls after the first do nothing.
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
        /// Compares where the wrappers point, not what the floats hold. A null or other-typed obj
        /// fails the type test and returns false.
        /// </summary>
        public override unsafe bool Equals(object obj)
        {
            if (this.GetType().IsInstanceOfType(obj))
            {
                global::System.GC.KeepAlive(this);
                return this._NativeInstance == ((ColorRGBFHandle)obj)._NativeInstance;
            }
            return false;
        }

        public override unsafe int GetHashCode()
        {
            // Tied to the address, so it stays consistent with Equals.
            return (int)_NativeInstance;
        }

        protected virtual void Dispose(bool disposing)
        {
            ReleaseNativeInstance();
        }

        public void Dispose()
        {
            // Dispose(bool) ignores its flag, so both paths end in the same release.
            Dispose(true);
            global::System.GC.SuppressFinalize(this);
            global::System.GC.KeepAlive(this);
        }

        public enum InitMode
        {
            Uninitialized = 0,
        }
    }

    public sealed unsafe class Image_ColorRGBF : ColorRGBFHandle
    {
        /// <summary>
        /// Ownership false: this wrapper borrows and never frees.
        /// </summary>
        public unsafe Image_ColorRGBF(global::Image_ColorRGBF* nativeInstance)
            : base(nativeInstance, false)
        {
        }

        public unsafe Image_ColorRGBF(global::Image_ColorRGBF* nativeInstance, bool deleteOnFinalize)
            : base(nativeInstance, deleteOnFinalize)
        {
        }

        public unsafe global::Image_ColorRGBF* NativeInstance
        {
            get
            {
                return _NativeInstance;
            }
        }

        public static int Length()
        {
            // Static, fixed at three channels.
            return 3;
        }

        public unsafe float Red()
        {
            // Channels are read by byte offset then as floats: storing 0.2, 0.4, 0.6 makes Red
            // 0.2, Green 0.4 and Blue 0.6. The KeepAlive after each read keeps the memory from
            // being freed mid-read. Valid only while the pointer is set.
            float _result = *(float*)((byte*)_NativeInstance + 0);
            global::System.GC.KeepAlive(this);
            return _result;
        }

        public unsafe float Green()
        {
            float _result = *(float*)((byte*)_NativeInstance + 4);
            global::System.GC.KeepAlive(this);
            return _result;
        }

        public unsafe float Blue()
        {
            float _result = *(float*)((byte*)_NativeInstance + 8);
            global::System.GC.KeepAlive(this);
            return _result;
        }
    }
}
