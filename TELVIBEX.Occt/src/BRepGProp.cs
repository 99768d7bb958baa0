/*
 * Wraps a native BRepGProp pointer in a disposable managed object that deletes it only when it
 * owns it. BRepGPropBase holds the pointer and an ownership flag. Dispose() and the finalizer both
 * go through Dispose(bool) to ReleaseNativeInstance, which deletes an owned instance and then
 * nulls the pointer in every case, so any later release call does nothing. Equality and hash codes
 * follow the pointer value. BRepGProp is the sealed wrapper built from a pointer; it borrows by
 * default and exposes the pointer internally.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using TELVIBEX.Occt;
using static global::Module1;

namespace TELVIBEX.Occt
{
    /// <remarks>
    /// Binding for class [BRepGProp](https://dev.opencascade.org/doc/refman/html/class_b_rep_g_prop.html).
    /// </remarks>
    public abstract unsafe class BRepGPropBase : System.IDisposable
    {
        /// <summary>
        /// Null means the wrapper was released or never bound; private protected, so only derived
        /// types in this assembly can set it.
        /// </summary>
        private protected global::BRepGProp* _NativeInstance;
        /// <summary>
        /// When false the wrapper only borrows the native object, and releasing it just forgets the
        /// pointer.
        /// </summary>
        protected bool _DeleteOnFinalize = true;

        /// <summary>
        /// Nulling the pointer after the delete makes a second call a no-op; an override must still
        /// leave the pointer released.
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

        internal BRepGPropBase(global::BRepGProp* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Finalizes an instance of the <see cref="BRepGPropBase"/> class.
        /// </summary>
        ~BRepGPropBase()
        {
            // Finalizer path: it ends in the same release as Dispose(), so an owned native object
            // is freed even if nobody disposes the wrapper.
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
                // Cleared even for a borrowed instance, so IsDisposed reports true afterwards.
                _NativeInstance = null;
            }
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
            // Stops the finalizer from repeating the release that has just run.
            GC.SuppressFinalize(this);
            // Keeps the object reachable until release has finished, so the finalizer cannot start
            // while Dispose is still running.
            GC.KeepAlive(this);
        }
        public enum InitMode
        {
            Uninitialized
        }

        public BRepGPropBase(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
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
            // Two wrappers are equal when they hold the same native pointer, whatever their
            // ownership flags.
            if (GetType().IsInstanceOfType(obj))
            {
                var value = (BRepGPropBase)obj;
                GC.KeepAlive(this);
                return _NativeInstance == value._NativeInstance;
            }
            return false;
        }

        /// <inheritdoc/>
        public override int GetHashCode()
        {
            // Derived from the pointer value, so wrappers that compare equal share a hash code.
            return (int)_NativeInstance;
        }
    }
}
namespace TELVIBEX.Occt
{
    public unsafe sealed partial class BRepGProp : BRepGPropBase
    {
        /// <summary>
        /// One-argument form borrows: deleteOnFinalize is false, so disposal never deletes the
        /// native object.
        /// </summary>
        internal BRepGProp(global::BRepGProp* nativeInstance)    :    base(nativeInstance, false)   {
        }
        internal BRepGProp(global::BRepGProp* nativeInstance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize) :
            base(nativeInstance, deleteOnFinalize)
        {
        }

        // Property accessors for base class's protected fields.
        internal global::BRepGProp* NativeInstance
        {
            get { return _NativeInstance; }
        }
    }
}
