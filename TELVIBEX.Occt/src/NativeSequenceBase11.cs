namespace TELVIBEX.Occt
{
    using System;
    using System.Runtime.InteropServices;
    using System.Runtime.CompilerServices;
    using OCC = TELVIBEX.Occt;
    
    /// <summary>
    /// Bind a C++ type to C#
    /// </summary>
    public abstract unsafe partial class NativeSequenceBase11 : IDisposable
    {
        /// <summary>
        /// The native C++ instance
        /// </summary>
        protected NativeSequence* _NativeInstance;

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
        /// Initializes a new instance of the <see cref="NativeSequenceBase11"/> class for an internal use.
        /// </summary>
        /// <param name='instance'>
        /// Native instance.
        /// </param>
        /// <param name='deleteOnFinalize'>
        /// Native instance should be deleted on finalization/disposing
        /// </param>
        public NativeSequenceBase11(NativeSequence* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize) {
            // A null instance is allowed and makes the wrapper report IsDisposed as true.
            this._NativeInstance = instance;
            // If false, disposal drops the pointer without deleting the native sequence.
            this._DeleteOnFinalize = deleteOnFinalize;
        }
        
        /// <summary>
        /// Initializes a new instance of the <see cref="NativeSequenceBase11"/> class. DO NOT USE!!!
        /// </summary>
        /// <param name='init'>
        /// Always use NativeSequenceBase11.InitMode.Uninitialized.
        /// </param>
        public NativeSequenceBase11(OCC.NativeSequenceBase11.InitMode init) {
            // Nothing is stored in _NativeInstance, so the object counts as disposed until a
            // derived class assigns one.
            this._DeleteOnFinalize = true;
        }
        
        private void FinalizeObject() {
            this.FinalizeObject_();
        }
        
        private void FinalizeObject_() {
            // Exits when the pointer is already null, so disposing twice deletes at most once.
            if (((this != null) 
                        && (this._NativeInstance != null))) {
                if (this._DeleteOnFinalize) {
                    // Deletion happens only for wrappers that own their native sequence.
                    this.DeleteInstance();
                }
                // Always cleared, so the wrapper no longer reaches a borrowed sequence after
                // disposal either.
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
            // Disposed means the pointer is null, including wrappers built through InitMode.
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
            // Only this type or a subtype can compare equal; null returns false.
            if (this.GetType().IsInstanceOfType(obj)) {
                GC.KeepAlive(this);
                // Two wrappers are equal when they point at the same native sequence.
                return (this._NativeInstance == ((NativeSequenceBase11)(obj))._NativeInstance);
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
            // The address is truncated to its low 32 bits; equal addresses always hash the same.
            return ((int)(this._NativeInstance));
        }
        
        /// <summary>
        /// Releases all resource used by the <see cref="NativeSequenceBase11"/> object
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing) {
            // The disposing flag does not change what is released.
            this.FinalizeObject_();
        }
        
        /// <summary>
        /// Releases all resource used by the <see cref="NativeSequenceBase11"/> object.
        /// </summary>
        /// <remarks>Call <see cref="Dispose"/> when you are finished using the <see cref="NativeSequenceBase11"/>. The
        /// <see cref="Dispose"/> method leaves the <see cref="NativeSequenceBase11"/> in an unusable state. After
        /// calling <see cref="Dispose"/>, you must release all references to the
        /// <see cref="NativeSequenceBase11"/> so the garbage collector can reclaim the memory that the
        /// <see cref="NativeSequenceBase11"/> was occupying.</remarks>
        public void Dispose() {
            this.Dispose(true);
            // Suppresses finalization only after the native release has run.
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
        ~NativeSequenceBase11() {
            this.FinalizeObject();
        }
        
        public enum InitMode : int {
            Uninitialized = 0,
        }
    }
}
