namespace TELVIBEX.Occt
{
    using System;
    using System.Runtime.InteropServices;
    using System.Runtime.CompilerServices;
    using OCC = TELVIBEX.Occt;
    
    /// <summary>
    /// Bind a C++ type to C#
    /// </summary>
    public abstract unsafe partial class NativeCollectionBase6 : IDisposable
    {
        /// <summary>
        /// The native C++ instance
        /// </summary>
        protected NativeCollection* _NativeInstance;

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
        /// Initializes a new instance of the <see cref="NativeCollectionBase6"/> class for an internal use.
        /// </summary>
        /// <param name='instance'>
        /// Native instance.
        /// </param>
        /// <param name='deleteOnFinalize'>
        /// Native instance should be deleted on finalization/disposing
        /// </param>
        public NativeCollectionBase6(NativeCollection* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize) {
            // The instance may be null; IsDisposed then returns true immediately.
            this._NativeInstance = instance;
            // Controls whether disposal deletes the native collection or merely detaches from it.
            this._DeleteOnFinalize = deleteOnFinalize;
        }
        
        /// <summary>
        /// Initializes a new instance of the <see cref="NativeCollectionBase6"/> class. DO NOT USE!!!
        /// </summary>
        /// <param name='init'>
        /// Always use NativeCollectionBase6.InitMode.Uninitialized.
        /// </param>
        public NativeCollectionBase6(OCC.NativeCollectionBase6.InitMode init) {
            // No pointer is stored, so the wrapper reads as disposed until a derived class
            // supplies one.
            this._DeleteOnFinalize = true;
        }
        
        private void FinalizeObject() {
            this.FinalizeObject_();
        }
        
        private void FinalizeObject_() {
            // A null pointer ends the call, so disposing more than once is harmless.
            if (((this != null) 
                        && (this._NativeInstance != null))) {
                if (this._DeleteOnFinalize) {
                    // Deletes only when this wrapper owns the native collection.
                    this.DeleteInstance();
                }
                // Cleared in every case, so a borrowed collection is no longer reachable after
                // disposal.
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
            // Reports disposed whenever the pointer is null, whatever made it null.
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
            // obj must be this type or derived from it; null and unrelated types give false.
            if (this.GetType().IsInstanceOfType(obj)) {
                GC.KeepAlive(this);
                // Equal means both wrappers point at one native collection, whoever owns it.
                return (this._NativeInstance == ((NativeCollectionBase6)(obj))._NativeInstance);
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
            // Uses the low 32 bits of the address; wrappers over one instance always share a hash.
            return ((int)(this._NativeInstance));
        }
        
        /// <summary>
        /// Releases all resource used by the <see cref="NativeCollectionBase6"/> object
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing) {
            // The disposing argument has no effect on what gets released.
            this.FinalizeObject_();
        }
        
        /// <summary>
        /// Releases all resource used by the <see cref="NativeCollectionBase6"/> object.
        /// </summary>
        /// <remarks>Call <see cref="Dispose"/> when you are finished using the <see cref="NativeCollectionBase6"/>. The
        /// <see cref="Dispose"/> method leaves the <see cref="NativeCollectionBase6"/> in an unusable state. After
        /// calling <see cref="Dispose"/>, you must release all references to the
        /// <see cref="NativeCollectionBase6"/> so the garbage collector can reclaim the memory that the
        /// <see cref="NativeCollectionBase6"/> was occupying.</remarks>
        public void Dispose() {
            this.Dispose(true);
            // Finalization is suppressed only after the native release has happened.
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
        ~NativeCollectionBase6() {
            this.FinalizeObject();
        }
        
        public enum InitMode : int {
            Uninitialized = 0,
        }
    }
}
