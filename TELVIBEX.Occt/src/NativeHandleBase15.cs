namespace TELVIBEX.Occt
{
    using System;
    using System.Runtime.InteropServices;
    using System.Runtime.CompilerServices;
    using OCC = TELVIBEX.Occt;
    
    /// <summary>
    /// Bind a C++ type to C#
    /// </summary>
    public abstract unsafe partial class NativeHandleBase15 : IDisposable
    {
        /// <summary>
        /// The native C++ instance
        /// </summary>
        protected NativeDataMap* _NativeInstance;

        /// <summary>
        /// Frees the native block and clears the pointer, so a repeat call finds null and does nothing.
        /// </summary>
        protected virtual unsafe void DeleteInstance()
        {
            var __ptr = _NativeInstance;
            if (__ptr != null)
            {
                global::Module1.delete(__ptr);
                _NativeInstance = null;
            }
        }
        
        /// <summary>
        /// Should the native instance be deleted on finalization (e.g. destructor will be called)
        /// </summary>
        protected bool _DeleteOnFinalize;
        
        /// <summary>
        /// Initializes a new instance of the <see cref="NativeHandleBase15"/> class for an internal use.
        /// </summary>
        /// <param name='instance'>
        /// Native instance.
        /// </param>
        /// <param name='deleteOnFinalize'>
        /// Native instance should be deleted on finalization/disposing
        /// </param>
        public NativeHandleBase15(NativeDataMap* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize) {
            // The instance may be null; such a wrapper reports IsDisposed as true from the start.
            this._NativeInstance = instance;
            // Decides whether disposal frees the native instance or only drops the pointer.
            this._DeleteOnFinalize = deleteOnFinalize;
        }
        
        /// <summary>
        /// Initializes a new instance of the <see cref="NativeHandleBase15"/> class. DO NOT USE!!!
        /// </summary>
        /// <param name='init'>
        /// Always use NativeHandleBase15.InitMode.Uninitialized.
        /// </param>
        public NativeHandleBase15(OCC.NativeHandleBase15.InitMode init) {
            // Leaves _NativeInstance null, so the wrapper counts as disposed until a derived class
            // stores a pointer.
            this._DeleteOnFinalize = true;
        }
        
        private void FinalizeObject() {
            this.FinalizeObject_();
        }
        
        private void FinalizeObject_() {
            // Does nothing once the pointer is null, so calling Dispose twice releases the native
            // instance at most once.
            if (((this != null) 
                        && (this._NativeInstance != null))) {
                if (this._DeleteOnFinalize) {
                    // Only owning wrappers delete; borrowed instances are left to their owner.
                    this.DeleteInstance();
                }
                // Cleared on both paths, so any later call sees a disposed wrapper.
                this._NativeInstance = null;
            }
        }
        
        /// <summary>
        /// Determines whether this instance is disposed (e.g. the C++ instance has been destructed)
        /// </summary>
        /// <returns>
        /// <c>true</c> if this instance is disposed; otherwise, <c>false</c>.
        /// </returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsDisposed() {
            // A wrapper counts as disposed exactly when its pointer is null, whether it was
            // disposed or built with InitMode.
            return ((this == null) 
                        || (this._NativeInstance == null));
        }
        
        /// <summary>
        /// Determines whether the specified object is equal to the current object.
        /// </summary>
        /// <param name="obj">The object to compare with the current object.</param>
        /// <returns>true if the specified object is equal to the current object; otherwise, false.</returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public override bool Equals(object obj) {
            // obj must be this wrapper's type or derived from it; null and other types give false.
            if (this.GetType().IsInstanceOfType(obj)) {
                GC.KeepAlive(this);
                // Equality is by native address, so an owning and a borrowing wrapper over the
                // same instance are equal.
                return (this._NativeInstance == ((NativeHandleBase15)(obj))._NativeInstance);
            }
            else {
                return false;
            }
        }
        
        /// <summary>
        /// Serves as a hash function for a particular type.
        /// </summary>
        /// <returns>A hash code for this instance that is suitable for use in hashing algorithms and data structures such as a hash table.</returns>
        public override int GetHashCode() {
            // Casting the pointer to int keeps only its low 32 bits; equal pointers still give
            // equal hashes, as Equals requires.
            return ((int)(this._NativeInstance));
        }
        
        /// <summary>
        /// Releases all resource used by the <see cref="NativeHandleBase15"/> object
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing) {
            // disposing is ignored: explicit disposal and finalization take the same path.
            this.FinalizeObject_();
        }
        
        /// <summary>
        /// Releases all resource used by the <see cref="NativeHandleBase15"/> object.
        /// </summary>
        /// <remarks>Call <see cref="Dispose"/> when you are finished using the <see cref="NativeHandleBase15"/>. The
        /// <see cref="Dispose"/> method leaves the <see cref="NativeHandleBase15"/> in an unusable state. After
        /// calling <see cref="Dispose"/>, you must release all references to the
        /// <see cref="NativeHandleBase15"/> so the garbage collector can reclaim the memory that the
        /// <see cref="NativeHandleBase15"/> was occupying.</remarks>
        public void Dispose() {
            this.Dispose(true);
            // Runs after the release so the finalizer does not repeat it.
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
        ~NativeHandleBase15() {
            this.FinalizeObject();
        }
        
        public enum InitMode : int {
            Uninitialized = 0,
        }
    }
}
