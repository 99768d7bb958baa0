/*
 * Manages the lifetime of a native BRepTools_PurgeLocations object behind a managed wrapper. The
 * sealed BRepTools_PurgeLocations supplies either a borrowed pointer through its IntPtr
 * constructor or an owned one through its typed pointer constructor, and PurgeLocationsBase stores
 * the pointer with an ownership flag. Explicit Dispose and the finalizer both end in DisposeImpl.
 * For owned objects it runs the native destructor and frees the memory, then it nulls the pointer,
 * so IsDisposed turns true and repeat calls do nothing.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Resources;
using System.Reflection;


namespace TELVIBEX.Occt
{
    public abstract partial class PurgeLocationsBase : IDisposable
    {
        protected unsafe global::BRepTools_PurgeLocations* _NativeInstance = default;
        protected bool _DeleteOnFinalize;
        protected virtual unsafe void DeleteInstance()
        {
            var ptr = _NativeInstance;
            if (ptr != null)
            {
            unsafe
            {
               var ptr0 = (global::BRepTools_PurgeLocations*)ptr;
               // Destruction comes before NativeDelete so the object is torn down while its memory
               // is still allocated.
               NativeDestruct(ptr0);
               NativeDelete((void*)ptr0, 116U);
                            _NativeInstance = null;
            }
            }
        }
        /// <summary>
        /// Constructor for class BRepTools_PurgeLocations.
        /// </summary>
        public unsafe PurgeLocationsBase(global::BRepTools_PurgeLocations* instance, [MarshalAs (UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            // Ownership defaults to true and is then replaced by the argument; a null instance
            // makes the wrapper count as disposed at once.
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Creates an empty wrapper whose pointer stays null, so IsDisposed is true until a pointer
        /// is stored.
        /// </summary>
        public unsafe PurgeLocationsBase(PurgeLocationsBase.InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        /// <summary>
        /// Calls all the destructors of the inherited classes and releases unmanaged memory if _DeleteOnFinalize is set.
        /// </summary>
        ~PurgeLocationsBase()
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
                    // Borrowed pointers skip DeleteInstance and are only cleared, leaving the
                    // native object to whoever owns it.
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
            // Once the native object is released there is nothing left for the finalizer, so it is
            // suppressed.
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
                // Equality is by native pointer: wrappers around the same object are equal whether
                // owned or not, and obj must be this runtime type or derived from it.
                if (GetType().IsInstanceOfType(obj))
                {
                    System.GC.KeepAlive(this);
                    return _NativeInstance == ((PurgeLocationsBase)obj)._NativeInstance;
                }
                return false;
            }
        }
        public override int GetHashCode()
        {
            unsafe
            {
                // Hashes the same pointer Equals compares, so equal wrappers hash alike.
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
    public sealed partial class BRepTools_PurgeLocations : TELVIBEX.Occt.PurgeLocationsBase
    {
        /// <summary>
        /// Constructor for class BRepTools_PurgeLocations. Caution: Constructor does not take ownership of instance.
        /// </summary>
        public unsafe BRepTools_PurgeLocations(IntPtr nativeInstance) : base((global::BRepTools_PurgeLocations*)nativeInstance, deleteOnFinalize: false)
        {
        }

        public unsafe BRepTools_PurgeLocations(global::BRepTools_PurgeLocations* nativeInstance) : base(nativeInstance, deleteOnFinalize: true)
        {
        }

        /// <summary>
        /// Return native instance.
        /// This function is mostly used internally by the toolkit and can be ignored by the user.
        /// </summary>
        public unsafe global::BRepTools_PurgeLocations* NativeInstance
        {
            get
            {
                return (global::BRepTools_PurgeLocations*)_NativeInstance;
            }
        }
    }
}
