/*
 * Binds a managed wrapper to a native BRepTools_Quilt object and decides when that object is
 * destroyed. BRepTools_Quilt passes a borrowed pointer through its IntPtr constructor and an owned
 * one through its typed pointer constructor, and QuiltBase keeps both the pointer and the
 * ownership flag. Dispose and the finalizer share DisposeImpl. It destroys owned objects through
 * DeleteInstance and clears the pointer in every case, so a second disposal finds IsDisposed true
 * and stops.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Resources;
using System.Reflection;


namespace TELVIBEX.Occt
{
    public abstract partial class QuiltBase : IDisposable
    {
        protected unsafe global::BRepTools_Quilt* _NativeInstance = default;
        protected bool _DeleteOnFinalize;
        protected virtual unsafe void DeleteInstance()
        {
            var ptr = _NativeInstance;
            if (ptr != null)
            {
            unsafe
            {
               var ptr0 = (global::BRepTools_Quilt*)ptr;
               // The pointer is reinterpreted as a NativeDataMap6 and destructed as one before its
               // memory is freed; nulling the field afterwards stops a repeat free.
               NativeDestructDataMap((global::NativeDataMap6*)ptr0);
               NativeDelete((void*)ptr0);
                            _NativeInstance = null;
            }
            }
        }
        /// <summary>
        /// Constructor for class BRepTools_Quilt.
        /// </summary>
        public unsafe QuiltBase(global::BRepTools_Quilt* instance, [MarshalAs (UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            // A null instance leaves the wrapper disposed from the outset.
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        public unsafe QuiltBase(QuiltBase.InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        /// <summary>
        /// Calls all the destructors of the inherited classes and releases unmanaged memory if _DeleteOnFinalize is set.
        /// </summary>
        ~QuiltBase()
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
                // The IsDisposed call already covers the null check, so only the ownership flag
                // decides whether DeleteInstance runs.
                if (!this.IsDisposed() && _NativeInstance != null) { 
                {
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
            DisposeImpl();
        }

        public void Dispose()
        {
            Dispose(true);
            // Suppresses finalization once the native object has been handled explicitly.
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
                // Only an obj of this runtime type or a subclass can compare equal, and then only
                // when it wraps the same native pointer; null returns false.
                if (GetType().IsInstanceOfType(obj))
                {
                    System.GC.KeepAlive(this);
                    return _NativeInstance == ((QuiltBase)obj)._NativeInstance;
                }
                return false;
            }
        }
        public override int GetHashCode()
        {
            unsafe
            {
                // Derived from the pointer so it agrees with Equals; disposed wrappers all hash as
                // zero.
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
    public sealed partial class BRepTools_Quilt : TELVIBEX.Occt.QuiltBase
    {
        /// <summary>
        /// Constructor for class BRepTools_Quilt. Caution: Constructor does not take ownership of instance.
        /// </summary>
        public unsafe BRepTools_Quilt(IntPtr nativeInstance) : base((global::BRepTools_Quilt*)nativeInstance, deleteOnFinalize: false)
        {
        }

        /// <summary>
        /// This constructor takes ownership, so disposal or finalization destroys the native
        /// object.
        /// </summary>
        public unsafe BRepTools_Quilt(global::BRepTools_Quilt* nativeInstance) : base(nativeInstance, deleteOnFinalize: true)
        {
        }

        /// <summary>
        /// Return native instance.
        /// This function is mostly used internally by the toolkit and can be ignored by the user.
        /// </summary>
        public unsafe global::BRepTools_Quilt* NativeInstance
        {
            get
            {
                return (global::BRepTools_Quilt*)_NativeInstance;
            }
        }
    }
}
