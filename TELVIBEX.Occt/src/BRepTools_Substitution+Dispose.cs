/*
 * Owns or borrows a native BRepTools_Substitution object through a managed wrapper.
 * BRepTools_Substitution's IntPtr constructor borrows the pointer and its typed pointer
 * constructor owns it; SubstitutionBase records which in _DeleteOnFinalize. Whether the user calls
 * Dispose or the finalizer runs, control reaches DisposeImpl. It destroys an owned object once and
 * then nulls the pointer, making IsDisposed true and later disposals no-ops.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Resources;
using System.Reflection;


namespace TELVIBEX.Occt
{
    public abstract partial class SubstitutionBase : IDisposable
    {
        protected unsafe global::BRepTools_Substitution* _NativeInstance = default;
        protected bool _DeleteOnFinalize;
        protected virtual unsafe void DeleteInstance()
        {
            var ptr = _NativeInstance;
            if (ptr != null)
            {
            unsafe
            {
               var ptr0 = (global::BRepTools_Substitution*)ptr;
               // The pointer is handled as a NativeShapeListDataMap and that map is destructed
               // first, then the block is freed; the field is cleared last so no path frees it
               // twice.
               NativeDestructDataMap((global::NativeShapeListDataMap*)ptr0);
               NativeDelete((void*)ptr0);
                            _NativeInstance = null;
            }
            }
        }
        /// <summary>
        /// Constructor for class BRepTools_Substitution.
        /// </summary>
        public unsafe SubstitutionBase(global::BRepTools_Substitution* instance, [MarshalAs (UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            // The defaults set just above are overwritten here; passing null yields a wrapper
            // already counted as disposed.
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Builds a wrapper without a native object; IsDisposed is true until a pointer is
        /// assigned.
        /// </summary>
        public unsafe SubstitutionBase(SubstitutionBase.InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        /// <summary>
        /// Calls all the destructors of the inherited classes and releases unmanaged memory if _DeleteOnFinalize is set.
        /// </summary>
        ~SubstitutionBase()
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
                    if (_DeleteOnFinalize)
                    {
                        DeleteInstance();
                    }
                    // Clearing happens for borrowed pointers too, so the wrapper forgets the
                    // object without freeing it.
                    _NativeInstance = null;
                }
            }
        }
        }

        protected virtual void Dispose([MarshalAs (UnmanagedType.U1)] bool disposing)
        {
            // The disposing argument makes no difference; both callers get the same cleanup.
            DisposeImpl();
        }

        public void Dispose()
        {
            Dispose(true);
            // After explicit disposal the finalizer is unneeded and is removed from the queue.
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
                // Equal means obj is this runtime type or a subclass and holds the identical
                // native pointer; null never matches.
                if (GetType().IsInstanceOfType(obj))
                {
                    System.GC.KeepAlive(this);
                    return _NativeInstance == ((SubstitutionBase)obj)._NativeInstance;
                }
                return false;
            }
        }
        public override int GetHashCode()
        {
            unsafe
            {
                // Matches Equals by hashing the pointer itself.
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
    public sealed partial class BRepTools_Substitution : TELVIBEX.Occt.SubstitutionBase
    {
        /// <summary>
        /// Constructor for class BRepTools_Substitution. Caution: Constructor does not take ownership of instance.
        /// </summary>
        public unsafe BRepTools_Substitution(IntPtr nativeInstance) : base((global::BRepTools_Substitution*)nativeInstance, deleteOnFinalize: false)
        {
        }

        public unsafe BRepTools_Substitution(global::BRepTools_Substitution* nativeInstance) : base(nativeInstance, deleteOnFinalize: true)
        {
        }

        /// <summary>
        /// Return native instance.
        /// This function is mostly used internally by the toolkit and can be ignored by the user.
        /// </summary>
        public unsafe global::BRepTools_Substitution* NativeInstance
        {
            get
            {
                return (global::BRepTools_Substitution*)_NativeInstance;
            }
        }
    }
}
