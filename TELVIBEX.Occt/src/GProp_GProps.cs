/*
 * Manages the native GProp_GProps object that accumulates computed properties and that the
 * property calculations fill in. GPropsBase holds the pointer and ownership flag and releases the
 * pointer through Dispose(bool) from both Dispose() and the finalizer, deleting only owned
 * instances. GProp_GProps either creates a fresh owned native object or wraps an existing pointer
 * as borrowed. Its subclasses (the curve, surface, volume, point and edge variants) cast this same
 * pointer to their own native types, and Add passes another wrapper's pointer to the native side.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using TELVIBEX.Occt;
using static global::Module1;

namespace TELVIBEX.Occt
{
    /// <remarks>
    /// Binding for class [GProp_GProps](https://dev.opencascade.org/doc/refman/html/class_g_prop___g_props.html).
    /// </remarks>
    public abstract unsafe class GPropsBase : System.IDisposable
    {
        /// <summary>
        /// Parameterless form binds nothing, so a subclass built this way starts with a null
        /// pointer and reads as disposed.
        /// </summary>
        protected GPropsBase() : this(InitMode.Uninitialized) { }

        /// <summary>
        /// Shared by all subclasses, which reinterpret it as their own native type instead of
        /// storing a second pointer.
        /// </summary>
        private protected global::GProp_GProps* _NativeInstance;
        protected bool _DeleteOnFinalize = true;

        /// <summary>
        /// After the delete the pointer is nulled, so a second call does nothing.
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

        internal GPropsBase(global::GProp_GProps* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Uninitialized mode: no native object, flag preset to owning.
        /// </summary>
        public GPropsBase(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        /// <summary>
        /// Finalizes an instance of the <see cref="GPropsBase"/> class.
        /// </summary>
        ~GPropsBase()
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
                // Cleared even for borrowed objects so that later calls see the wrapper as
                // disposed.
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
            // Needs obj to be an instance of this wrapper's runtime type; equality then compares
            // native pointers only.
            if (GetType().IsInstanceOfType(obj))
            {
                var value = (GPropsBase)obj;
                GC.KeepAlive(this);
                return _NativeInstance == value._NativeInstance;
            }
            return false;
        }

        /// <inheritdoc/>
        public override int GetHashCode()
        {
            // Based on the pointer value, so equal wrappers hash alike.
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
            // Release has already happened, so finalization is skipped.
            GC.SuppressFinalize(this);
            // Keeps the wrapper alive until Dispose(true) completes, so the finalizer cannot
            // release it at the same time.
            GC.KeepAlive(this);
        }
        public enum InitMode
        {
            Uninitialized
        }
    }
}
namespace TELVIBEX.Occt
{
    public unsafe partial class GProp_GProps : GPropsBase
    {
        /// <summary>
        /// Creates a new native object and owns it, so disposing or finalizing this wrapper deletes
        /// it.
        /// </summary>
        public GProp_GProps() : base(Module1.GProp_GProps_New(), true) { }

        /// <summary>
        /// Borrowed wrapper: the native object outlives it.
        /// </summary>
        internal GProp_GProps(global::GProp_GProps* nativeInstance)    :    base(nativeInstance, false)   {
        }
        internal GProp_GProps(global::GProp_GProps* nativeInstance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize) :
            base(nativeInstance, deleteOnFinalize)
        {
        }

        // Property accessors for base class's protected fields.
        internal global::GProp_GProps* NativeInstance
        {
            get { return _NativeInstance; }
        }
    }
}
