/*
 * Holds a pointer to a native rendering-parameters object and decides whether this wrapper
 * releases it. With deleteOnFinalize true, Dispose or the finalizer go through
 * DeleteInstanceChecked to DeleteInstance, which hands the pointer with 1 to Module1.meh. With
 * false the pointer is only cleared. Clearing the field on either path makes IsDisposed return
 * true and turns a repeated Dispose into a no-op.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public abstract class RenderingParamsBase : IDisposable
    {
        protected unsafe global::Graphic3d_RenderingParams* _NativeInstance = default(global::Graphic3d_RenderingParams*);
        protected bool _DeleteOnFinalize = true;

        protected virtual unsafe void DeleteInstance() 
        {
            var instanceToDelete = _NativeInstance;
            if (instanceToDelete != null) 
            {
                Module1.meh(
                    instanceToDelete, 
                    1u);
                _NativeInstance = default(global::Graphic3d_RenderingParams*);
            }
        }

        public unsafe RenderingParamsBase(global::Graphic3d_RenderingParams* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = default(global::Graphic3d_RenderingParams*);
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        ~RenderingParamsBase()
        {
            DeleteInstanceChecked();
        }

        unsafe void DeleteInstanceChecked()
        {
            if (!(!(this != null) || !(_NativeInstance != null)))
            {
                // A borrowed pointer belongs to other code, so it is dropped without being
                // released.
                if (_DeleteOnFinalize)
                {
                    DeleteInstance();
                }

                _NativeInstance = default(global::Graphic3d_RenderingParams*);
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsDisposed()
        {
            return !(this != null) || !(_NativeInstance != null);
        }

        /// <summary>
        /// Two wrappers are equal when obj is an instance of this wrapper's runtime type and both
        /// hold the same native pointer, whatever their ownership flags.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public override unsafe bool Equals(object obj)
        {
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((RenderingParamsBase)obj)._NativeInstance;
            }

            return false;
        }

        /// <summary>
        /// Narrows the pointer to int, so in a 64-bit process only its low 32 bits feed the hash.
        /// </summary>
        public override unsafe int GetHashCode()
        {
            return (int)_NativeInstance;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            DeleteInstanceChecked();
        }

        public void Dispose()
        {
            Dispose(true);
            // Keeps the finalizer from running DeleteInstanceChecked again once Dispose has
            // released the object.
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Leaves the pointer null and ownership on, so the wrapper counts as disposed until
        /// _NativeInstance is assigned.
        /// </summary>
        public unsafe RenderingParamsBase(InitMode init)
        {
            _NativeInstance = default(global::Graphic3d_RenderingParams*);
            _DeleteOnFinalize = true;
        }

        public enum InitMode
        {
            Uninitialized = 0,
        }
    }
}
