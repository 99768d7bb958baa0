/*
 * Ties a managed object's lifetime to a native Graphic3d_FrameStatsData pointer. An ownership flag
 * decides whether release deletes the native data, and the pointer is cleared after release so
 * repeated Dispose calls or a later finalizer do nothing. Equality and hashing use the pointer
 * value.
 */
namespace TELVIBEX.Occt
{
    public abstract class NativeStatsBase : global::System.IDisposable
    {
        protected unsafe global::Graphic3d_FrameStatsData* _NativeInstance;
        protected bool _DeleteOnFinalize;

        /// <summary>
        /// Calls Module1.mhl and then Module1.aiop on the same pointer, in that order, then clears
        /// the field so a later release skips it.
        /// </summary>
        protected virtual unsafe void DeleteInstance()
        {
            global::Graphic3d_FrameStatsData* instance;
            global::Graphic3d_FrameStatsData* current = _NativeInstance;
            if (current != null)
            {
                instance = current;
                global::Module1.mhl(instance);
                global::Module1.aiop((void*)instance);
                _NativeInstance = null;
            }
        }

        public unsafe NativeStatsBase(global::Graphic3d_FrameStatsData* instance, [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;

            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Starts with no native object and ownership on, so a pointer that a derived class assigns
        /// later is deleted on release.
        /// </summary>
        public unsafe NativeStatsBase(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        ~NativeStatsBase()
        {
            Dispose(false);
        }

        /// <summary>
        /// Clears the pointer whether or not it was owned, so IsDisposed turns true after any
        /// release.
        /// </summary>
        private unsafe void ReleaseNativeInstance()
        {
            if (this != null && _NativeInstance != null)
            {
                if (_DeleteOnFinalize)
                {
                    DeleteInstance();
                }
                _NativeInstance = null;
            }
        }

        [return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)]
        public unsafe bool IsDisposed()
        {
            return ((this == null) || (_NativeInstance == null));
        }

        [return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)]
        public override unsafe bool Equals(object obj)
        {
            if (this.GetType().IsInstanceOfType(obj))
            {
                System.GC.KeepAlive(this);
                return _NativeInstance == ((NativeStatsBase)obj)._NativeInstance;
            }

            return false;
        }

        /// <summary>
        /// Hashes the pointer value, which keeps it consistent with Equals comparing pointers.
        /// </summary>
        public override unsafe int GetHashCode()
        {
            return (int)_NativeInstance;
        }

        protected virtual void Dispose([global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)] bool disposing)
        {
            ReleaseNativeInstance();
        }

        /// <summary>
        /// Releases first, then suppresses finalization, so the finalizer never repeats the
        /// release.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            global::System.GC.SuppressFinalize(this);
            System.GC.KeepAlive(this);
        }

        public enum InitMode : int
        {
            Uninitialized = 0,
        }
    }
}
