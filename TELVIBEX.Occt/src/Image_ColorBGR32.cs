/*
 * Wraps a pointer to a native Image_ColorBGR32 and reads four bytes from it: blue, green and red
 * at offsets 0 to 2, and through Alpha the byte at offset 3. Ownership is fixed at construction. A
 * release through Dispose or the finalizer deletes the native object only if it is owned, and in
 * every case clears the pointer.
 */
namespace TELVIBEX.Occt
{
    using System;

    public abstract unsafe class ColorBGR32Handle : IDisposable
    {
        protected global::Image_ColorBGR32* _NativeInstance;
        /// <summary>
        /// Set from the two-argument constructor; the one-argument constructor of the sealed class
        /// passes false.
        /// </summary>
        protected unsafe bool _DeleteOnFinalize;

        protected virtual unsafe void DeleteInstance()
        {
            if (this._NativeInstance != null)
            {
                // Clearing the field right after the delete keeps a repeated call from freeing the
                // same memory.
                global::Module1.delete((void*)(_NativeInstance), 4u);
                _NativeInstance = null;
            }
        }

        public unsafe ColorBGR32Handle(global::Image_ColorBGR32* instance, bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// With no pointer and ownership on, the handle counts as disposed until a subclass stores
        /// a pointer.
        /// </summary>
        public unsafe ColorBGR32Handle(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        unsafe ~ColorBGR32Handle()
        {
            Dispose(false);
        }

        /// <summary>
        /// Has no effect once the pointer is null, so a Dispose followed by finalization, or a
        /// second Dispose, does nothing more.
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
        /// Equality means the same native address; the channel bytes are never compared. A null
        /// argument returns false.
        /// </summary>
        public override unsafe bool Equals(object obj)
        {
            if (this.GetType().IsInstanceOfType(obj))
            {
                global::System.GC.KeepAlive(this);
                return this._NativeInstance == ((ColorBGR32Handle)obj)._NativeInstance;
            }
            return false;
        }

        public override unsafe int GetHashCode()
        {
            // Casts the pointer, so equal handles hash alike.
            return (int)_NativeInstance;
        }

        protected virtual void Dispose(bool disposing)
        {
            ReleaseNativeInstance();
        }

        public void Dispose()
        {
            // Dispose(bool) ignores its flag, so the explicit path and the finalizer path release
            // in the same way.
            Dispose(true);
            global::System.GC.SuppressFinalize(this);
            global::System.GC.KeepAlive(this);
        }

        public enum InitMode
        {
            Uninitialized = 0,
        }
    }

    public sealed unsafe class Image_ColorBGR32 : ColorBGR32Handle
    {
        public unsafe Image_ColorBGR32(global::Image_ColorBGR32* nativeInstance)
            : base(nativeInstance, false)
        {
        }

        public unsafe Image_ColorBGR32(global::Image_ColorBGR32* nativeInstance, bool deleteOnFinalize)
            : base(nativeInstance, deleteOnFinalize)
        {
        }

        public unsafe global::Image_ColorBGR32* NativeInstance
        {
            get
            {
                return _NativeInstance;
            }
        }

        /// <summary>
        /// Static and fixed at 3, so it needs no native object.
        /// </summary>
        public static int Length()
        {
            return 3;
        }

        public unsafe byte Red()
        {
            // Red is the byte at offset 2: bytes {5, 6, 7, 8} give Red 7, Green 6, Blue 5, Alpha
            // 8. Each getter keeps this wrapper reachable until its read is done, and needs a
            // pointer that has not been released.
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
