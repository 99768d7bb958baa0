/*
 * Wraps a pointer to a native Image_ColorBGRF and reads three float channels from it, with blue at
 * byte 0, green at byte 4 and red at byte 8. The handle records whether it owns the native object.
 * Dispose and the finalizer share one release path that deletes only owned objects and nulls the
 * pointer, so later releases do nothing.
 */
namespace TELVIBEX.Occt
{
    using System;

    public abstract unsafe class ColorBGRFHandle : IDisposable
    {
        protected global::Image_ColorBGRF* _NativeInstance;
        /// <summary>
        /// When false the native memory belongs elsewhere and release just forgets it.
        /// </summary>
        protected unsafe bool _DeleteOnFinalize;

        protected virtual unsafe void DeleteInstance()
        {
            if (this._NativeInstance != null)
            {
                // The constant given with the pointer differs from the byte-channel types.
                // Clearing the field afterwards prevents a double delete.
                global::Module1.delete((void*)(_NativeInstance), 12u);
                _NativeInstance = null;
            }
        }

        public unsafe ColorBGRFHandle(global::Image_ColorBGRF* instance, bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Null pointer with ownership set: the handle reads as disposed until a pointer is stored.
        /// </summary>
        public unsafe ColorBGRFHandle(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        unsafe ~ColorBGRFHandle()
        {
            Dispose(false);
        }

        /// <summary>
        /// Guarded by IsDisposed, so only the first release after a pointer is set does anything.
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
        /// Compares addresses only; float values that happen to match do not make two handles
        /// equal. Null gives false.
        /// </summary>
        public override unsafe bool Equals(object obj)
        {
            if (this.GetType().IsInstanceOfType(obj))
            {
                global::System.GC.KeepAlive(this);
                return this._NativeInstance == ((ColorBGRFHandle)obj)._NativeInstance;
            }
            return false;
        }

        public override unsafe int GetHashCode()
        {
            // The pointer cast keeps hashes in step with Equals.
            return (int)_NativeInstance;
        }

        protected virtual void Dispose(bool disposing)
        {
            ReleaseNativeInstance();
        }

        public void Dispose()
        {
            // Dispose(true) and Dispose(false) behave alike here, since the flag is never read.
            Dispose(true);
            global::System.GC.SuppressFinalize(this);
            global::System.GC.KeepAlive(this);
        }

        public enum InitMode
        {
            Uninitialized = 0,
        }
    }

    public sealed unsafe class Image_ColorBGRF : ColorBGRFHandle
    {
        /// <summary>
        /// Borrowed pointer: disposing this wrapper never frees the native colour.
        /// </summary>
        public unsafe Image_ColorBGRF(global::Image_ColorBGRF* nativeInstance)
            : base(nativeInstance, false)
        {
        }

        public unsafe Image_ColorBGRF(global::Image_ColorBGRF* nativeInstance, bool deleteOnFinalize)
            : base(nativeInstance, deleteOnFinalize)
        {
        }

        public unsafe global::Image_ColorBGRF* NativeInstance
        {
            get
            {
                return _NativeInstance;
            }
        }

        /// <summary>
        /// Three channels, and static, so no native object is needed.
        /// </summary>
        public static int Length()
        {
            return 3;
        }

        public unsafe float Red()
        {
            // The offset is counted in bytes and then read as a float: with Blue 0.1, Green 0.2
            // and Red 0.3 stored in order, the read at byte 8 returns 0.3. Valid only while the
            // pointer is set; KeepAlive keeps the wrapper alive past the read.
            float _result = *(float*)((byte*)_NativeInstance + 8);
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
            float _result = *(float*)((byte*)_NativeInstance + 0);
            global::System.GC.KeepAlive(this);
            return _result;
        }
    }
}
