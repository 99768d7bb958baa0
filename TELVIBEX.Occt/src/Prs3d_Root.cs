/*
 * Wraps a native Prs3d_Root pointer and serves as the base for typed wrappers such as
 * Prs3d_BndBox. RootBase stores the pointer and an ownership flag, and both Dispose and the
 * finalizer release through DelInstance. Its protected parameterless constructor leaves the
 * pointer null with ownership on. This lets a derived class build the wrapper first and store the
 * pointer afterwards.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace TELVIBEX.Occt
{
    public unsafe abstract class RootBase : IDisposable
    {
        /// <summary>
        /// Chains to the InitMode constructor. Prs3d_Root's protected constructor and
        /// Prs3d_BndBox's implicit constructor both reach it.
        /// </summary>
        protected RootBase() : this(InitMode.Uninitialized) { }

        protected global::Prs3d_Root* _NativeInstance;

        protected bool _DeleteOnFinalize;

        protected virtual void DeleteInstance()
        {
            global::Prs3d_Root* instance = _NativeInstance;
            if (instance != null)
            {
                // Runs only for owned pointers, because DelInstance checks _DeleteOnFinalize
                // first.
                NativeMethods.Delete((void*)instance);
                _NativeInstance = null;
            }
        }

        public RootBase(global::Prs3d_Root* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Use this when subclass is going to override instance pointer in constructor.
        /// </summary>
        public RootBase(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }
        ~RootBase()
        {
            OnFinal();
        }
        private void OnFinal()
        {
            DelInstance();
        }
        private unsafe void DelInstance()
        {
            if ((this != null) && (_NativeInstance != null))
            {
                if (_DeleteOnFinalize)
                {
                    DeleteInstance();
                }
                // Cleared even when not owned, so a borrowed pointer is forgotten without being
                // deleted.
                _NativeInstance = null;
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsDisposed()
        {
            return this == null || _NativeInstance == null;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override bool Equals(object obj)
        {
            if (this.GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((RootBase)obj)._NativeInstance;
            }
            return false;
        }

        public override int GetHashCode()
        {
            // The same native address gives the same hash, consistent with Equals.
            return (int)_NativeInstance;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                DelInstance();
                return ;
            }
            DelInstance();
        }

        public void Dispose()
        {
            Dispose(true);
            // Stops the finalizer from repeating release after an explicit Dispose.
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        public enum InitMode
        {
            Uninitialized = 0,
        }
    }

    public unsafe class Prs3d_Root :  RootBase
    {
        protected Prs3d_Root() { }

        /// <summary>
        /// The ref form borrows the struct: ownership is false, so release never deletes it.
        /// </summary>
        public Prs3d_Root(ref global::Prs3d_Root nativeInstance) : base((global::Prs3d_Root*)Unsafe.AsPointer(ref nativeInstance), false)
        {
        }

        public Prs3d_Root(global::Prs3d_Root* nativeInstance) : base(nativeInstance, true)
        {
        }

        /// <summary>
        /// Typed view of _NativeInstance, which is null once released.
        /// </summary>
        public new global::Prs3d_Root* NativeInstance => _NativeInstance;
    }
}
