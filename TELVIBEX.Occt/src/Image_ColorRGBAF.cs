/*
 * Wraps a pointer to a native Image_ColorRGBAF and reads four float channels at byte offsets 0, 4,
 * 8 and 12, in red, green, blue, alpha order. Ownership is set when the wrapper is built. A
 * release from Dispose or from the finalizer deletes the native object only if it is owned, then
 * nulls the pointer so repeat releases are no-ops.
 */
namespace TELVIBEX.Occt
{
    using System;

    public abstract unsafe class ColorRGBAFHandle : IDisposable
    {
        protected global::Image_ColorRGBAF* _NativeInstance;
        /// <summary>
        /// When false, the native object outlives this wrapper; release only drops the pointer.
        /// </summary>
        protected unsafe bool _DeleteOnFinalize;

        protected virtual unsafe void DeleteInstance()
        {
            if (this._NativeInstance != null)
            {
                // The constant passed is specific to this type; nulling the field stops a second
                // delete.
                global::Module1.delete((void*)(_NativeInstance), 16u);
                _NativeInstance = null;
            }
        }

        public unsafe ColorRGBAFHandle(global::Image_ColorRGBAF* instance, bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// No pointer but owning: the handle reads as disposed until a pointer is stored.
        /// </summary>
        public unsafe ColorRGBAFHandle(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        unsafe ~ColorRGBAFHandle()
        {
            Dispose(false);
        }

        /// <summary>
        /// Only the first release after a pointer is set can delete; later calls find it null and
        /// return.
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
        /// Same native address means equal; float values are not compared, so two separate colours
        /// holding 1.0 everywhere differ. Null gives false.
        /// </summary>
        public override unsafe bool Equals(object obj)
        {
            if (this.GetType().IsInstanceOfType(obj))
            {
                global::System.GC.KeepAlive(this);
                return this._NativeInstance == ((ColorRGBAFHandle)obj)._NativeInstance;
            }
            return false;
        }

        public override unsafe int GetHashCode()
        {
            // Derived from the address to match Equals; a released handle gives 0.
            return (int)_NativeInstance;
        }

        protected virtual void Dispose(bool disposing)
        {
            ReleaseNativeInstance();
        }

        public void Dispose()
        {
            // Release first, then SuppressFinalize, so the finalizer cannot release again.
            Dispose(true);
            global::System.GC.SuppressFinalize(this);
            global::System.GC.KeepAlive(this);
        }

        public enum InitMode
        {
            Uninitialized = 0,
        }
    }

    public sealed unsafe class Image_ColorRGBAF : ColorRGBAFHandle
    {
        /// <summary>
        /// Borrowing form; disposing leaves the native colour alive.
        /// </summary>
        public unsafe Image_ColorRGBAF(global::Image_ColorRGBAF* nativeInstance)
            : base(nativeInstance, false)
        {
        }

        public unsafe Image_ColorRGBAF(global::Image_ColorRGBAF* nativeInstance, bool deleteOnFinalize)
            : base(nativeInstance, deleteOnFinalize)
        {
        }

        public unsafe global::Image_ColorRGBAF* NativeInstance
        {
            get
            {
                return _NativeInstance;
            }
        }

        public static int Length()
        {
            // Static count of four channels.
            return 4;
        }

        public unsafe float Red()
        {
            // The pointer is advanced in bytes, then read as a float. With Red 1.0, Green 0.5,
            // Blue 0.25 and Alpha 0.75 stored in order, the reads at bytes 0, 4, 8 and 12 return
            // them in turn. KeepAlive follows each read, and a released handle must not be read.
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

        public unsafe float Alpha()
        {
            float _result = *(float*)((byte*)_NativeInstance + 12);
            global::System.GC.KeepAlive(this);
            return _result;
        }
    }
}
