namespace TELVIBEX.Occt
{
    using System;
    using System.Runtime.InteropServices;
    using System.Runtime.CompilerServices;
    using OCC = TELVIBEX.Occt;
    
    /// <summary>
    /// Bind a C++ type to C#
    /// </summary>
    public abstract unsafe class NativeSequenceIteratorBase7 : IDisposable
    {
        /// <summary>
        /// The native C++ instance
        /// </summary>
        protected NativeSequence.Iterator* _NativeInstance;
        
        /// <summary>
        /// Should the native instance be deleted on finalization (e.g. destructor will be called)
        /// </summary>
        protected bool _DeleteOnFinalize;
        
        /// <summary>
        /// Calls 'delete' on the native instance.
        /// </summary>
        protected virtual void DeleteInstance() {
            // Skips deletion when the pointer is already null.
            if ((this._NativeInstance != null)) {
                // The size argument 8 goes with the pointer to the native delete and must match
                // the byte size of this iterator type.
                Module1.delete(((void*)(this._NativeInstance)), 8u);
                // Cleared so that a second call cannot delete the same address again.
                this._NativeInstance = null;
            }
        }
        
        /// <summary>
        /// Initializes a new instance of the <see cref="NativeSequenceIteratorBase7"/> class for an internal use.
        /// </summary>
        /// <param name='instance'>
        /// Native instance.
        /// </param>
        /// <param name='deleteOnFinalize'>
        /// Native instance should be deleted on finalization/disposing
        /// </param>
        public NativeSequenceIteratorBase7(NativeSequence.Iterator* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize) {
            // Accepts null; such an iterator reports IsDisposed as true.
            this._NativeInstance = instance;
            // When false, the iterator belongs to other code and disposal only forgets the
            // pointer.
            this._DeleteOnFinalize = deleteOnFinalize;
        }
        
        /// <summary>
        /// Initializes a new instance of the <see cref="NativeSequenceIteratorBase7"/> class. DO NOT USE!!!
        /// </summary>
        /// <param name='init'>
        /// Always use NativeSequenceIteratorBase7.InitMode.Uninitialized.
        /// </param>
        public NativeSequenceIteratorBase7(OCC.NativeSequenceIteratorBase7.InitMode init) {
            // The pointer is left null, so the iterator acts as disposed until a derived class
            // sets it.
            this._DeleteOnFinalize = true;
        }
        
        private void FinalizeObject() {
            this.FinalizeObject_();
        }
        
        private void FinalizeObject_() {
            // Returns immediately on a null pointer, so repeated disposal is harmless.
            if (((this != null) 
                        && (this._NativeInstance != null))) {
                if (this._DeleteOnFinalize) {
                    // Only an owning wrapper deletes the native iterator.
                    this.DeleteInstance();
                }
                // Cleared on both paths, so no call can reach the native iterator after disposal.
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
            // True as soon as the pointer is null, from disposal or from the InitMode constructor.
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
            // Only instances of this type or a subtype can be equal; null gives false.
            if (this.GetType().IsInstanceOfType(obj)) {
                GC.KeepAlive(this);
                // Compares native addresses; the derived Iterator overrides this to compare
                // position instead.
                return (this._NativeInstance == ((NativeSequenceIteratorBase7)(obj))._NativeInstance);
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
            // Keeps only the low 32 bits of the address; equal addresses give equal hashes.
            return ((int)(this._NativeInstance));
        }
        
        /// <summary>
        /// Releases all resource used by the <see cref="NativeSequenceIteratorBase7"/> object
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing) {
            // Explicit disposal and finalization release the same way.
            this.FinalizeObject_();
        }
        
        /// <summary>
        /// Releases all resource used by the <see cref="NativeSequenceIteratorBase7"/> object.
        /// </summary>
        /// <remarks>Call <see cref="Dispose"/> when you are finished using the <see cref="NativeSequenceIteratorBase7"/>. The
        /// <see cref="Dispose"/> method leaves the <see cref="NativeSequenceIteratorBase7"/> in an unusable state. After
        /// calling <see cref="Dispose"/>, you must release all references to the
        /// <see cref="NativeSequenceIteratorBase7"/> so the garbage collector can reclaim the memory that the
        /// <see cref="NativeSequenceIteratorBase7"/> was occupying.</remarks>
        public void Dispose() {
            this.Dispose(true);
            // Comes after the release so the finalizer cannot run it a second time.
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
        ~NativeSequenceIteratorBase7() {
            this.FinalizeObject();
        }
        
        public enum InitMode : int {
            Uninitialized = 0,
        }
    }
}
