/*
 * Attaches a managed wrapper to a native BRepTools_WireExplorer object and frees it only when
 * owned. The pointer field is private protected and the typed-pointer constructors are internal,
 * while the public IntPtr constructor borrows. Dispose and the finalizer both route to
 * DisposeImpl, which destructs and frees an owned object. It then nulls the pointer, so IsDisposed
 * turns true and repeats do nothing.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Resources;
using System.Reflection;


namespace TELVIBEX.Occt
{
    public abstract partial class WireExplorerBase : IDisposable
    {
        private protected unsafe global::BRepTools_WireExplorer* _NativeInstance = default;
        protected bool _DeleteOnFinalize;
        protected virtual unsafe void DeleteInstance()
        {
            var ptr = _NativeInstance;
            if (ptr != null)
            {
            unsafe
            {
               var ptr0 = (global::BRepTools_WireExplorer*)ptr;
               // The destructor runs before the memory is released so teardown happens on live
               // memory; the field is nulled afterwards to block a second release.
               NativeDestruct(ptr0);
               NativeDelete((void*)ptr0);
                            _NativeInstance = null;
            }
            }
        }
        /// <summary>
        /// Constructor for class BRepTools_WireExplorer.
        /// </summary>
        internal unsafe WireExplorerBase(global::BRepTools_WireExplorer* instance, [MarshalAs (UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            // Overwrites the defaults from the lines above; a null pointer leaves the wrapper
            // disposed immediately.
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Public even though the pointer constructor is internal; it leaves the pointer null, so
        /// the wrapper counts as disposed.
        /// </summary>
        public unsafe WireExplorerBase(WireExplorerBase.InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        /// <summary>
        /// Calls all the destructors of the inherited classes and releases unmanaged memory if _DeleteOnFinalize is set.
        /// </summary>
        ~WireExplorerBase()
        {
           FinalizeImpl();
        }
        private void FinalizeImpl()
        {
            Dispose(false);
        }

        private void DisposeImpl()
        {
            unsafe
            {
                if (!this.IsDisposed() && _NativeInstance != null) { 
                {
                    // Only an owned object is destroyed; a borrowed one is simply forgotten when
                    // the pointer is cleared.
                    if (_DeleteOnFinalize)
                    {
                        DeleteInstance();
                    }
                    _NativeInstance = null;
                }
            }
        }
        }

        protected virtual void Dispose([MarshalAs (UnmanagedType.U1)] bool disposing)
        {
            // The disposing flag is unused, so explicit and finalizer disposal behave the same.
            DisposeImpl();
        }

        public void Dispose()
        {
            Dispose(true);
            // Stops the finalizer from running after an explicit disposal.
            System.GC.SuppressFinalize(this);
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Checks if the class instance was disposed before.
        /// </summary>
        [return: MarshalAs (UnmanagedType.U1)]
        public bool IsDisposed()
        {
            unsafe
            {
                return this == null || _NativeInstance == null;
            }
        }

        [return: MarshalAs (UnmanagedType.U1)]
        public override bool Equals(object? obj)
        {
            unsafe
            {
                // obj must be this runtime type or a subclass and wrap the same native pointer;
                // null or other types give false.
                if (GetType().IsInstanceOfType(obj))
                {
                    System.GC.KeepAlive(this);
                    return _NativeInstance == ((WireExplorerBase)obj)._NativeInstance;
                }
                return false;
            }
        }
        public override int GetHashCode()
        {
            unsafe
            {
                // Uses the pointer Equals compares, so equal wrappers hash the same and disposed
                // ones hash to zero.
                return (int)(IntPtr)_NativeInstance;
            }
        }
        public enum InitMode
        {
            Uninitialized
        };
    }
}
namespace TELVIBEX.Occt
{
    public sealed partial class BRepTools_WireExplorer : TELVIBEX.Occt.WireExplorerBase
    {
        /// <summary>
        /// Constructor for class BRepTools_WireExplorer. Caution: Constructor does not take ownership of instance.
        /// </summary>
        public unsafe BRepTools_WireExplorer(IntPtr nativeInstance) : base((global::BRepTools_WireExplorer*)nativeInstance, deleteOnFinalize: false)
        {
        }

        internal unsafe BRepTools_WireExplorer(global::BRepTools_WireExplorer* nativeInstance) : base(nativeInstance, deleteOnFinalize: true)
        {
        }

        /// <summary>
        /// Return native instance.
        /// This function is mostly used internally by the toolkit and can be ignored by the user.
        /// </summary>
        internal unsafe global::BRepTools_WireExplorer* NativeInstance
        {
            get
            {
                return (global::BRepTools_WireExplorer*)_NativeInstance;
            }
        }
    }
}
