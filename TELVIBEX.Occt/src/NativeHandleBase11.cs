using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using TELVIBEX.Occt;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Base class owning a native TopoDS_Builder instance
    /// </summary>
    public abstract class NativeHandleBase11 : IDisposable
    {
        protected NativeHandleBase11() : this(InitMode.Uninitialized) { }

        /// <summary>
        /// Native pointer to the TopoDS_Builder instance
        /// </summary>
        private protected unsafe global::TopoDS_Builder* _NativeInstance;
        
        /// <summary>
        /// Whether to delete the native instance when finalizing
        /// </summary>
        protected bool _DeleteOnFinalize;
        
        /// <summary>
        /// Delete the native instance
        /// </summary>
        protected virtual unsafe void DeleteInstance()
        {
            // Clearing the pointer after deletion turns a repeated call into a no-op instead of a
            // second delete.
            if (_NativeInstance != null) {
                Module1.aiop((void*)_NativeInstance);
                _NativeInstance = null;
            }
        }
        
        /// <summary>
        /// Initializes a new instance of the wrapper
        /// </summary>
        /// <param name="instance">Native instance pointer</param>
        /// <param name="deleteOnFinalize">Whether to delete the native instance when finalizing</param>
        internal unsafe NativeHandleBase11(global::TopoDS_Builder* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            // With deleteOnFinalize false the wrapper only borrows the pointer, and releasing it
            // clears the pointer without deleting it.
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }
        
        /// <summary>
        /// Initializes a new instance of the wrapper
        /// </summary>
        /// <param name="init">Initialization mode</param>
        public unsafe NativeHandleBase11(InitMode init)
        {
            // Leaves the wrapper empty, so IsDisposed is true until a subclass stores a pointer.
            // That pointer is then owned and deleted on release.
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }
        
        /// <summary>
        /// Releases the native resources
        /// </summary>
        private unsafe void ReleaseNativeInstance()
        {
            // Skips wrappers that are already released, so Dispose can be called more than once.
            if (!IsDisposed())
            {
                if (_DeleteOnFinalize) {
                    DeleteInstance();
                }
                _NativeInstance = null;
            }
        }
        
        /// <summary>
        /// Checks if the object is disposed
        /// </summary>
        /// <returns>True if disposed, false otherwise</returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsDisposed()
        {
            return this == null || _NativeInstance == null;
        }
        
        /// <summary>
        /// Checks equality with another object
        /// </summary>
        /// <param name="obj">Object to compare with</param>
        /// <returns>True if equal, false otherwise</returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public override unsafe bool Equals(object obj)
        {
            // Accepts obj of this runtime type or a subclass of it. Equality is identity of the
            // native pointer, not of the wrappers.
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((NativeHandleBase11)obj)._NativeInstance;
            }
            return false;
        }
        
        /// <summary>
        /// Gets the hash code of the object
        /// </summary>
        /// <returns>Hash code</returns>
        public override unsafe int GetHashCode()
        {
            // On 64-bit the unchecked cast keeps only the low 32 bits of the pointer. Equal
            // pointers still give equal hashes.
            return unchecked((int)_NativeInstance);
        }
        
        /// <summary>
        /// Disposes the object
        /// </summary>
        /// <param name="disposing">Whether to dispose managed resources</param>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            ReleaseNativeInstance();
        }
        
        /// <summary>
        /// Disposes the object and suppresses finalization
        /// </summary>
        public void Dispose()
        {
            // Releases the native instance before suppressing finalization. KeepAlive keeps this
            // reachable until both steps are done.
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
        ~NativeHandleBase11()
        {
            Dispose(false);
        }
        
        /// <summary>
        /// Initialization modes for the wrapper
        /// </summary>
        public enum InitMode : int
        {
            Uninitialized = 0,
        }
    }
}
