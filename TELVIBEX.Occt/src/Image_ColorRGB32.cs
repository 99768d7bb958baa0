/*
 * Wraps a pointer to a native Image_ColorRGB32 and reads bytes from it in red, green, blue order,
 * with Alpha reading the byte at offset 3. Whether release deletes the native object depends on
 * the ownership flag given at construction. Both Dispose and the finalizer call the same release,
 * which then nulls the pointer so nothing is freed twice.
 */
namespace TELVIBEX.Occt
{
    using System;

    public abstract unsafe class ColorRGB32Handle : IDisposable
    {
        protected global::Image_ColorRGB32* _NativeInstance;
        /// <summary>
        /// False for borrowed pointers: release leaves the native object alone.
        /// </summary>
        protected unsafe bool _DeleteOnFinalize;

        protected virtual unsafe void DeleteInstance()
        {
            if (this._NativeInstance != null)
            {
                // The per-type constant goes to Module1 along with the pointer, and the field is
                // cleared so a second call is a no-op.
                global::Module1.delete((void*)(_NativeInstance), 4u);
                _NativeInstance = null;
            }
        }

        public unsafe ColorRGB32Handle(global::Image_ColorRGB32* instance, bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Begins with no pointer but owning, so it counts as disposed until a pointer is stored.
        /// </summary>
        public unsafe ColorRGB32Handle(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        unsafe ~ColorRGB32Handle()
        {
            Dispose(false);
        }

        /// <summary>
        /// Does nothing if already released, so explicit disposal followed by finalization or a
        /// repeated Dispose has no further effect.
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
        /// Handles are equal when they point at the same native object; the bytes are not compared.
        /// Null or another type gives false.
        /// </summary>
        public override unsafe bool Equals(object obj)
        {
            if (this.GetType().IsInstanceOfType(obj))
            {
                global::System.GC.KeepAlive(this);
                return this._NativeInstance == ((ColorRGB32Handle)obj)._NativeInstance;
            }
            return false;
        }

        public override unsafe int GetHashCode()
        {
            // Casting the pointer keeps this in line with Equals; a released handle yields 0.
            return (int)_NativeInstance;
        }

        protected virtual void Dispose(bool disposing)
        {
            ReleaseNativeInstance();
        }

        public void Dispose()
        {
            Dispose(true);
            // SuppressFinalize comes after the release so the finalizer does not repeat it.
            global::System.GC.SuppressFinalize(this);
            global::System.GC.KeepAlive(this);
        }

        public enum InitMode
        {
            Uninitialized = 0,
        }
    }

    public sealed unsafe class Image_ColorRGB32 : ColorRGB32Handle
    {
        /// <summary>
        /// Borrowing constructor: ownership false, so this wrapper never deletes.
        /// </summary>
        public unsafe Image_ColorRGB32(global::Image_ColorRGB32* nativeInstance)
            : base(nativeInstance, false)
        {
        }

        public unsafe Image_ColorRGB32(global::Image_ColorRGB32* nativeInstance, bool deleteOnFinalize)
            : base(nativeInstance, deleteOnFinalize)
        {
        }

        public unsafe global::Image_ColorRGB32* NativeInstance
        {
            get
            {
                return _NativeInstance;
            }
        }

        /// <summary>
        /// Static and fixed at 3, so callable with no native object.
        /// </summary>
        public static int Length()
        {
            return 3;
        }

        public unsafe byte Red()
        {
            // Unlike the BGR types, red sits first: bytes {1, 2, 3, 4} give Red 1, Green 2, Blue
            // 3, Alpha 4. Each getter reads, then KeepAlive, so the finalizer cannot free memory
            // mid-read. Call only before release.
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
