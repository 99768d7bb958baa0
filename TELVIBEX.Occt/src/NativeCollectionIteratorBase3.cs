namespace TELVIBEX.Occt
{
    using System;
    using System.Runtime.InteropServices;
    using System.Runtime.CompilerServices;
    using OCC = TELVIBEX.Occt;
    
    /// <summary>
    /// Bind a C++ type to C#
    /// </summary>
    public abstract unsafe class NativeCollectionIteratorBase3 : IDisposable
    {
        /// <summary>
        /// The native C++ instance
        /// </summary>
        protected NativeCollection.Iterator* _NativeInstance;
        
        /// <summary>
        /// Should the native instance be deleted on finalization (e.g. destructor will be called)
        /// </summary>
        protected bool _DeleteOnFinalize;
        
        /// <summary>
        /// Calls 'delete' on the native instance.
        /// </summary>
        protected virtual void DeleteInstance() {
            // A null pointer means there is nothing left to delete.
            if ((this._NativeInstance != null)) {
                // The size argument 8 goes with the pointer to the native delete and must match
                // the byte size of this iterator type.
                Module1.delete(((void*)(this._NativeInstance)), 8u);
                // Clearing the pointer keeps a repeated call from deleting the same address twice.
                this._NativeInstance = null;
            }
        }
        
        /// <summary>
        /// Initializes a new instance of the <see cref="NativeCollectionIteratorBase3"/> class for an internal use.
        /// </summary>
        /// <param name='instance'>
        /// Native instance.
        /// </param>
        /// <param name='deleteOnFinalize'>
        /// Native instance should be deleted on finalization/disposing
        /// </param>
        public NativeCollectionIteratorBase3(NativeCollection.Iterator* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize) {
            // Null is accepted and leaves the iterator reporting IsDisposed as true.
            this._NativeInstance = instance;
            // If false, the native iterator is owned elsewhere and disposal only drops the
            // pointer.
            this._DeleteOnFinalize = deleteOnFinalize;
        }
        
        /// <summary>
        /// Initializes a new instance of the <see cref="NativeCollectionIteratorBase3"/> class. DO NOT USE!!!
        /// </summary>
        /// <param name='init'>
        /// Always use NativeCollectionIteratorBase3.InitMode.Uninitialized.
        /// </param>
        public NativeCollectionIteratorBase3(OCC.NativeCollectionIteratorBase3.InitMode init) {
            // The pointer stays null, so the iterator counts as disposed until a derived class
            // assigns one.
            this._DeleteOnFinalize = true;
        }
        
        private void FinalizeObject() {
            this.FinalizeObject_();
        }
        
        private void FinalizeObject_() {
            // Nothing happens once the pointer is null, so the release runs at most once.
            if (((this != null) 
                        && (this._NativeInstance != null))) {
                if (this._DeleteOnFinalize) {
                    // Only an owning iterator calls DeleteInstance.
                    this.DeleteInstance();
                }
                // Cleared even when nothing was deleted, so a borrowed iterator is not used after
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
            // The null pointer is the only disposed marker, set by disposal or left by the
            // InitMode constructor.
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
            // Requires obj to be this type or a subtype; anything else, null included, is unequal.
            if (this.GetType().IsInstanceOfType(obj)) {
                GC.KeepAlive(this);
                // Equality is by native address only.
                return (this._NativeInstance == ((NativeCollectionIteratorBase3)(obj))._NativeInstance);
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
            // Truncates the address to 32 bits; equal addresses still give equal hashes.
            return ((int)(this._NativeInstance));
        }
        
        /// <summary>
        /// Releases all resource used by the <see cref="NativeCollectionIteratorBase3"/> object
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing) {
            // The disposing flag is not consulted.
            this.FinalizeObject_();
        }
        
        /// <summary>
        /// Releases all resource used by the <see cref="NativeCollectionIteratorBase3"/> object.
        /// </summary>
        /// <remarks>Call <see cref="Dispose"/> when you are finished using the <see cref="NativeCollectionIteratorBase3"/>. The
        /// <see cref="Dispose"/> method leaves the <see cref="NativeCollectionIteratorBase3"/> in an unusable state. After
        /// calling <see cref="Dispose"/>, you must release all references to the
        /// <see cref="NativeCollectionIteratorBase3"/> so the garbage collector can reclaim the memory that the
        /// <see cref="NativeCollectionIteratorBase3"/> was occupying.</remarks>
        public void Dispose() {
            this.Dispose(true);
            // Called after the release so the finalizer does not release again.
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
        ~NativeCollectionIteratorBase3() {
            this.FinalizeObject();
        }
        
        public enum InitMode : int {
            Uninitialized = 0,
        }
    }
}
