/*
 * Wraps a pointer to a native Image_ColorRGF and reads two float channels, red at byte 0 and green
 * at byte 4. The handle may own or borrow the native object. One release path, used by both
 * Dispose and the finalizer, deletes only owned objects and then nulls the pointer so nothing is
 * released twice.
 */
namespace TELVIBEX.Occt
{
    using System;

    public abstract unsafe class ColorRGFHandle : IDisposable
    {
        protected global::Image_ColorRGF* _NativeInstance;
        /// <summary>
        /// False for borrowed pointers: release forgets them without deleting.
        /// </summary>
        protected unsafe bool _DeleteOnFinalize;

        protected virtual unsafe void DeleteInstance()
        {
            if (this._NativeInstance != null)
            {
                // The constant passed is particular to this type; clearing the field stops a
                // second delete.
                global::Module1.delete((void*)(_NativeInstance), 8u);
                _NativeInstance = null;
            }
        }

        public unsafe ColorRGFHandle(global::Image_ColorRGF* instance, bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// No pointer but owning, so IsDisposed is true until one is assigned.
        /// </summary>
        public unsafe ColorRGFHandle(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        unsafe ~ColorRGFHandle()
        {
            Dispose(false);
        }

        /// <summary>
        /// Skipped once the pointer is null, so a second Dispose or a later finalization does
        /// nothing.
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
        /// Identity of the native pointer decides equality, never the float values. Null returns
        /// false.
        /// </summary>
        public override unsafe bool Equals(object obj)
        {
            if (this.GetType().IsInstanceOfType(obj))
            {
                global::System.GC.KeepAlive(this);
                return this._NativeInstance == ((ColorRGFHandle)obj)._NativeInstance;
            }
            return false;
        }

        public override unsafe int GetHashCode()
        {
            // Follows the pointer to agree with Equals; a released handle gives 0.
            return (int)_NativeInstance;
        }

        protected virtual void Dispose(bool disposing)
        {
            ReleaseNativeInstance();
        }

        public void Dispose()
        {
            // Releases, then suppresses finalization so no second release runs.
            Dispose(true);
            global::System.GC.SuppressFinalize(this);
            global::System.GC.KeepAlive(this);
        }

        public enum InitMode
        {
            Uninitialized = 0,
        }
    }

    public sealed unsafe class Image_ColorRGF : ColorRGFHandle
    {
        /// <summary>
        /// Borrowing constructor: the native object is never freed by this wrapper.
        /// </summary>
        public unsafe Image_ColorRGF(global::Image_ColorRGF* nativeInstance)
            : base(nativeInstance, false)
        {
        }

        public unsafe Image_ColorRGF(global::Image_ColorRGF* nativeInstance, bool deleteOnFinalize)
            : base(nativeInstance, deleteOnFinalize)
        {
        }

        public unsafe global::Image_ColorRGF* NativeInstance
        {
            get
            {
                return _NativeInstance;
            }
        }

        public static int Length()
        {
            // Static: two channels, no instance needed.
            return 2;
        }

        public unsafe float Red()
        {
            // Bytes 0 to 3 hold red and bytes 4 to 7 hold green, so a stored pair 0.5, 0.9 gives
            // Red 0.5 and Green 0.9. KeepAlive after each read keeps the wrapper alive until the
            // read ends. Call only before release.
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
    }
}
