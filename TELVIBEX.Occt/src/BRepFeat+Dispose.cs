/*
 * Ties the lifetime of a native BRepFeat object to a managed wrapper. The sealed BRepFeat hands
 * FeatBase either a borrowed pointer (IntPtr constructor) or an owned one (typed pointer
 * constructor), and FeatBase keeps the pointer and the ownership flag in protected fields. Dispose
 * and the finalizer both reach DisposeImpl, which frees the native object only when it is owned
 * and then clears the pointer. After that, IsDisposed reports true and further disposal does
 * nothing.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Resources;
using System.Reflection;


namespace TELVIBEX.Occt
{
    public abstract partial class FeatBase : IDisposable
    {
        protected unsafe global::BRepFeat* _NativeInstance = default;
        /// <summary>
        /// True when this wrapper must free the native object; false for a pointer borrowed from
        /// elsewhere.
        /// </summary>
        protected bool _DeleteOnFinalize;
        protected virtual unsafe void DeleteInstance()
        {
            var ptr = _NativeInstance;
            if (ptr != null)
            {
            unsafe
            {
               // The pointer is freed with a single native delete call and the field is nulled
               // next, so the null checks here and in DisposeImpl prevent a second free.
               NativeDelete((void*)ptr);
                            _NativeInstance = null;
            }
            }
        }
        /// <summary>
        /// Constructor for class BRepFeat.
        /// </summary>
        public unsafe FeatBase(global::BRepFeat* instance, [MarshalAs (UnmanagedType.U1)] bool deleteOnFinalize)
        {
            // A null instance leaves the wrapper reporting IsDisposed true from the start.
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        public unsafe FeatBase(FeatBase.InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        /// <summary>
        /// Calls all the destructors of the inherited classes and releases unmanaged memory if _DeleteOnFinalize is set.
        /// </summary>
        ~FeatBase()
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
                // The pointer is cleared even when it is not owned, so a borrowed object is let go
                // but never freed.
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
            // The disposing flag is ignored; explicit disposal and finalization run the same
            // steps.
            DisposeImpl();
        }

        public void Dispose()
        {
            Dispose(true);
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
                // Accepts only objects of this instance's runtime type or a subclass, so null
                // gives false; equal means both wrap the same native pointer.
                if (GetType().IsInstanceOfType(obj))
                {
                    System.GC.KeepAlive(this);
                    return _NativeInstance == ((FeatBase)obj)._NativeInstance;
                }
                return false;
            }
        }
        public override int GetHashCode()
        {
            unsafe
            {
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
    public sealed partial class BRepFeat : TELVIBEX.Occt.FeatBase
    {
        /// <summary>
        /// Constructor for class BRepFeat. Caution: Constructor does not take ownership of instance.
        /// </summary>
        public unsafe BRepFeat(IntPtr nativeInstance) : base((global::BRepFeat*)nativeInstance, deleteOnFinalize: false)
        {
        }

        public unsafe BRepFeat(global::BRepFeat* nativeInstance) : base(nativeInstance, deleteOnFinalize: true)
        {
        }

        /// <summary>
        /// Return native instance.
        /// This function is mostly used internally by the toolkit and can be ignored by the user.
        /// </summary>
        public unsafe global::BRepFeat* NativeInstance
        {
            get
            {
                return (global::BRepFeat*)_NativeInstance;
            }
        }
    }
}
