/*
 * Wraps a native GProp pointer in a disposable managed object whose ownership flag decides whether
 * release deletes it. GPropBase keeps the pointer and the flag; Dispose() and the finalizer both
 * reach ReleaseNativeInstance through Dispose(bool), and that method nulls the pointer after any
 * delete, so repeated disposal is harmless. Unlike the BRepGProp wrapper, the pointer field is
 * protected and the constructors are public, so code outside the assembly can bind any raw
 * pointer. GProp is the sealed form that borrows unless told to own.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using TELVIBEX.Occt;
using static global::Module1;

namespace TELVIBEX.Occt
{
    /// <remarks>
    /// Binding for class [GProp](https://dev.opencascade.org/doc/refman/html/class_g_prop.html).
    /// </remarks>
    public abstract unsafe class GPropBase : System.IDisposable
    {
        /// <summary>
        /// Null after release or when built in Uninitialized mode.
        /// </summary>
        protected global::GProp* _NativeInstance;
        protected bool _DeleteOnFinalize = true;

        /// <summary>
        /// Deletes through the shared native delete entry point, then nulls the pointer so a repeat
        /// call finds nothing to free.
        /// </summary>
        protected virtual void DeleteInstance()
        {
            var inst = _NativeInstance;
            if (inst != null)
            {
                ffihost_Occt_delete(inst);
                _NativeInstance = null;
            }
        }

        /// <summary>
        /// The caller chooses ownership: pass true only for a pointer nothing else will delete.
        /// </summary>
        public GPropBase(global::GProp* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Finalizes an instance of the <see cref="GPropBase"/> class.
        /// </summary>
        ~GPropBase()
        {
            Dispose(false);

        }

        private void ReleaseNativeInstance()
        {
            if (_NativeInstance != null)
            {
                if (_DeleteOnFinalize)
                {
                    DeleteInstance();
                }
                // Nulled whether or not the object was owned, which is what makes IsDisposed true
                // after Dispose.
                _NativeInstance = null;
            }
        }

        /// <summary>
        /// Returns true if the native instance has been released.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsDisposed()
        {
            return this == null || _NativeInstance == null;
        }

        /// <inheritdoc/>
        [return: MarshalAs(UnmanagedType.U1)]
        public override bool Equals(object? obj)
        {
            if (GetType().IsInstanceOfType(obj))
            {
                var value = (GPropBase)obj;
                GC.KeepAlive(this);
                // Identity of the native object, not of the wrapper: a borrowed and an owned
                // wrapper of one pointer compare equal.
                return _NativeInstance == value._NativeInstance;
            }
            return false;
        }

        /// <inheritdoc/>
        public override int GetHashCode()
        {
            // Hash comes from the pointer value, matching Equals.
            return (int)_NativeInstance;
        }

        /// <summary>
        /// Protected implementation of Dispose pattern.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            ReleaseNativeInstance();
        }

        /// <summary>
        /// Disposes this instance and releases unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // The release has already run, so the finalizer is no longer needed.
            GC.SuppressFinalize(this);
            // Prevents collection, and so the finalizer, until Dispose has returned.
            GC.KeepAlive(this);
        }
        public enum InitMode
        {
            Uninitialized
        }

        /// <summary>
        /// Leaves no native object bound; the flag is preset to owning for whatever pointer a
        /// derived type stores later.
        /// </summary>
        public GPropBase(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }
    }
}
namespace TELVIBEX.Occt
{
    public unsafe sealed class GProp : GPropBase
    {
        /// <summary>
        /// Borrowing wrapper: disposing it leaves the native GProp alive.
        /// </summary>
        public GProp(global::GProp* nativeInstance)    :    base(nativeInstance, false)   {
        }
        public GProp(global::GProp* nativeInstance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize) :
            base(nativeInstance, deleteOnFinalize)
        {
        }

        // Property accessors for base class's protected fields.
        public global::GProp* NativeInstance
        {
            get { return _NativeInstance; }
        }
    }
}
