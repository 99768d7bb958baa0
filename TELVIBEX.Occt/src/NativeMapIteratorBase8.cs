namespace TELVIBEX.Occt
{
    using System;
    using System.Runtime.InteropServices;
    using System.Runtime.CompilerServices;
    using OCC = TELVIBEX.Occt;
    
    /// <summary>
    /// Bind a C++ type to C#
    /// </summary>
    public abstract unsafe class NativeMapIteratorBase8 : IDisposable
    {
        /// <summary>
        /// The native C++ instance
        /// </summary>
        protected NativeDataMap.Iterator* _NativeInstance;
        
        /// <summary>
        /// Should the native instance be deleted on finalization (e.g. destructor will be called)
        /// </summary>
        protected bool _DeleteOnFinalize;
        
        /// <summary>
        /// Calls 'delete' on the native instance.
        /// </summary>
        protected virtual void DeleteInstance() {
            // Guards against a second delete when the pointer was already cleared.
            if ((this._NativeInstance != null)) {
                // The size argument 16 goes with the pointer to the native delete and must match
                // the byte size of this iterator type.
                Module1.delete(((void*)(this._NativeInstance)), 16u);
                // Cleared right after deletion so a repeated call is a no-op.
                this._NativeInstance = null;
            }
        }
        
        /// <summary>
        /// Initializes a new instance of the <see cref="NativeMapIteratorBase8"/> class for an internal use.
        /// </summary>
        /// <param name='instance'>
        /// Native instance.
        /// </param>
        /// <param name='deleteOnFinalize'>
        /// Native instance should be deleted on finalization/disposing
        /// </param>
        public NativeMapIteratorBase8(NativeDataMap.Iterator* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize) {
            // A null instance is accepted; IsDisposed then reports true.
            this._NativeInstance = instance;
            // Only when this is true does disposal call DeleteInstance; otherwise the native
            // iterator belongs to someone else.
            this._DeleteOnFinalize = deleteOnFinalize;
        }
        
        /// <summary>
        /// Initializes a new instance of the <see cref="NativeMapIteratorBase8"/> class. DO NOT USE!!!
        /// </summary>
        /// <param name='init'>
        /// Always use NativeMapIteratorBase8.InitMode.Uninitialized.
        /// </param>
        public NativeMapIteratorBase8(OCC.NativeMapIteratorBase8.InitMode init) {
            // The pointer stays null here, so the object behaves as disposed until a derived class
            // sets it.
            this._DeleteOnFinalize = true;
        }
        
        ~NativeMapIteratorBase8() {
            this.FinalizeObject();
        }
        
        private void FinalizeObject() {
            this.FinalizeObject_();
        }
        
        private void FinalizeObject_() {
            // Returns at once for a null pointer, which makes repeated Dispose calls harmless.
            if (((this != null) 
                        && (this._NativeInstance != null))) {
                if (this._DeleteOnFinalize) {
                    // Only owning wrappers reach DeleteInstance.
                    this.DeleteInstance();
                }
                // The pointer is cleared even for borrowed instances, so the wrapper cannot reach
                // them after disposal.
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
            // True once the pointer is null, whether by disposal or by the InitMode constructor.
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
            // Accepts only this type or a subtype; null and other types compare unequal.
            if (this.GetType().IsInstanceOfType(obj)) {
                GC.KeepAlive(this);
                // Compares native addresses, not wrapper identity.
                return (this._NativeInstance == ((NativeMapIteratorBase8)(obj))._NativeInstance);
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
            // Only the low 32 bits of the address go into the hash; wrappers with equal pointers
            // hash alike.
            return ((int)(this._NativeInstance));
        }
        
        /// <summary>
        /// Releases all resource used by the <see cref="NativeMapIteratorBase8"/> object
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing) {
            // The disposing flag makes no difference here.
            this.FinalizeObject_();
        }
        
        /// <summary>
        /// Releases all resource used by the <see cref="NativeMapIteratorBase8"/> object.
        /// </summary>
        /// <remarks>Call <see cref="Dispose"/> when you are finished using the <see cref="NativeMapIteratorBase8"/>. The
        /// <see cref="Dispose"/> method leaves the <see cref="NativeMapIteratorBase8"/> in an unusable state. After
        /// calling <see cref="Dispose"/>, you must release all references to the
        /// <see cref="NativeMapIteratorBase8"/> so the garbage collector can reclaim the memory that the
        /// <see cref="NativeMapIteratorBase8"/> was occupying.</remarks>
        public void Dispose() {
            this.Dispose(true);
            // Called after the release so finalization does not run it again.
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
        
        public enum InitMode : int {
            Uninitialized = 0,
        }
    }
}
