/*
 * Wraps a native ShapeAnalysis_Geom pointer in a disposable managed handle. NativeGeomBase stores
 * the pointer and an ownership flag. On Dispose or finalization, it frees an owned object with one
 * native call and then clears the pointer. ShapeAnalysis_Geom adds only a constructor and read
 * access to the pointer, so the handle can be passed on but offers no operations of its own.
 */
using System;

namespace TELVIBEX.Occt
{
    public abstract class NativeGeomBase : IDisposable
    {
        protected unsafe global::ShapeAnalysis_Geom* _NativeInstance;
        protected bool _DeleteOnFinalize = true;
        /// <summary>
        /// Frees the native object with a single native call and clears the field. A null pointer
        /// returns at once, so a repeated call does nothing.
        /// </summary>
        protected virtual unsafe void DeleteInstance()
        {
            if (_NativeInstance == default)
            {
                return;
            }
            var __native = _NativeInstance;
            global::Module1.aiop(__native);
            _NativeInstance = default;
        }

        public unsafe NativeGeomBase(global::ShapeAnalysis_Geom* instance, bool deleteOnFinalize)
        {
            // The wrapper takes the pointer as given. Whether disposal frees it depends only on
            // deleteOnFinalize.
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }
        /// <summary>
        /// Begins empty but owning, so a pointer stored later is freed on disposal.
        /// </summary>
        public unsafe NativeGeomBase(InitMode init)
        {
            _NativeInstance = default;
            _DeleteOnFinalize = true;
        }

        private unsafe void __DisposeImpl()
        {
            if (this == null || _NativeInstance == default)
            {
                return;
            }
            if (_DeleteOnFinalize)
            {
                DeleteInstance();
            }
            // The pointer is cleared whether or not it was owned, so IsDisposed returns true after
            // any disposal.
            _NativeInstance = default;
        }

        public unsafe bool IsDisposed()
        {
            return this == null || _NativeInstance == default;
        }

        public override unsafe bool Equals(object obj)
        {
            // Equal only to an instance of this runtime type that wraps the same native address.
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((NativeGeomBase)obj)._NativeInstance;
            }
            return false;
        }

        public override unsafe int GetHashCode()
        {
            // The native address truncated to int; 0 once disposed, matching Equals.
            return (int)(nint)_NativeInstance;
        }

        protected virtual void Dispose(bool disposing)
        {
            __DisposeImpl();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~NativeGeomBase()
        {
            Dispose(false);
        }

        public enum InitMode : int
        {
            Uninitialized = 0,
        }
    }

    public sealed class ShapeAnalysis_Geom : NativeGeomBase
    {
        /// <summary>
        /// By default the wrapper does not own the pointer, so disposing it leaves the native
        /// object alive.
        /// </summary>
        public unsafe ShapeAnalysis_Geom(global::ShapeAnalysis_Geom* nativeInstance, bool deleteOnFinalize = false) : base(nativeInstance, deleteOnFinalize)
        {
        }

        public unsafe global::ShapeAnalysis_Geom* NativeInstance
        {
            get
            {
                return _NativeInstance;
            }
        }
    }
}
