/*
 * Ties the lifetime of a native StdSelect_BRepSelectionTool pointer to a .NET object through
 * IDisposable and a finalizer. Explicit Dispose and the finalizer both reach ReleaseNative.
 * ReleaseNative frees the native object through DeleteInstance only when the wrapper was built to
 * own it, and then clears the pointer. A cleared pointer is what IsDisposed reports, and Equals
 * and GetHashCode both work on the pointer value.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt {
    /// <summary>
    /// Owns or wraps a native BRep selection tool.
    /// </summary>
    public abstract unsafe class NativeBRepSelectionToolBase : IDisposable {
        protected global::StdSelect_BRepSelectionTool* _NativeInstance;
        
        /// <summary>
        /// When false, release only forgets the pointer and leaves the native object to whoever
        /// else owns it.
        /// </summary>
        protected bool _DeleteOnFinalize;
        
        public NativeBRepSelectionToolBase(global::StdSelect_BRepSelectionTool* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }
        
        /// <summary>
        /// Leaves the pointer null, so IsDisposed is true at once and release does nothing until a
        /// subclass stores a pointer.
        /// </summary>
        public NativeBRepSelectionToolBase(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }
        
        protected virtual void DeleteInstance()
        {
            global::StdSelect_BRepSelectionTool* instance = _NativeInstance;
            if (instance != null)
            {
                Module1.aiop((void*)instance);
                _NativeInstance = null;
            }
        }
        
        private void ReleaseNative()
        {
            if (_NativeInstance != null)
            {
                if (_DeleteOnFinalize)
                {
                    DeleteInstance();
                }
                // Cleared on both branches, so a second Dispose or a later finalizer run finds
                // null and skips the free.
                _NativeInstance = null;
            }
        }
        
        [return: MarshalAsAttribute(UnmanagedType.U1)]
        public bool IsDisposed()
        {
            return _NativeInstance == null;
        }
        
        [return: MarshalAsAttribute(UnmanagedType.U1)]
        public override bool Equals(object obj)
        {
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((NativeBRepSelectionToolBase)obj)._NativeInstance;
            }
            return false;
        }
        
        public override int GetHashCode()
        {
            return (int)_NativeInstance;
        }
        
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            ReleaseNative();
        }
        
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        ~NativeBRepSelectionToolBase()
        {
            Dispose(false);
        }
        
        public enum InitMode {
            Uninitialized = 0,
        }
    }
}
