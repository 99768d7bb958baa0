/*
 * Ties a managed object's lifetime to a native Graphic3d_LightSet.Iterator pointer. An ownership
 * flag set at construction decides whether Dispose or the finalizer deletes the native object.
 * After either release the pointer is null, so later releases do nothing. Equality and hashing
 * follow the pointer, so two wrappers of one native iterator compare equal.
 */
namespace TELVIBEX.Occt
{
    public abstract class NativeObjectBase5 : global::System.IDisposable
    {
        protected unsafe global::Graphic3d_LightSet.Iterator* _NativeInstance;
        protected bool _DeleteOnFinalize;

        /// <summary>
        /// Frees through Module1.delete and then clears the field; derived classes may override
        /// this to release differently.
        /// </summary>
        protected virtual unsafe void DeleteInstance()
        {
            global::Graphic3d_LightSet.Iterator* nativeInstance = _NativeInstance;
            if (nativeInstance != null)
            {
                global::Module1.delete((void*)nativeInstance, 12u);
                _NativeInstance = null;
            }
        }

        public unsafe NativeObjectBase5(global::Graphic3d_LightSet.Iterator* instance, [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;

            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        ~NativeObjectBase5()
        {
            Dispose(false);
        }

        /// <summary>
        /// The pointer is cleared even for a non-owning wrapper, so IsDisposed reports true after
        /// any release.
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

        /// <summary>
        /// obj must be an instance of this object's runtime type or a subclass of it, so a
        /// base-typed wrapper can equal a derived one but not the reverse.
        /// </summary>
        [return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)]
        public override unsafe bool Equals(object obj)
        {
            if (this.GetType().IsInstanceOfType(obj))
            {
                System.GC.KeepAlive(this);
                return _NativeInstance == ((NativeObjectBase5)obj)._NativeInstance;
            }

            return false;
        }

        public override unsafe int GetHashCode()
        {
            return (int)_NativeInstance;
        }

        protected virtual void Dispose([global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)] bool disposing)
        {
            ReleaseNativeInstance();
        }

        /// <summary>
        /// SuppressFinalize after the release keeps the finalizer from running again on a wrapper
        /// that is already released.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            global::System.GC.SuppressFinalize(this);
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Leaves the pointer null with ownership on, so a pointer that a derived class assigns
        /// later is deleted on release.
        /// </summary>
        public unsafe NativeObjectBase5(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        public enum InitMode : int
        {
            Uninitialized = 0,
        }
    }
}
