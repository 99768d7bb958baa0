/*
 * Holds a pointer to a native graduated-trihedron axis aspect and decides whether this wrapper
 * releases it. A wrapper built with deleteOnFinalize true releases the native object on Dispose or
 * in the finalizer, through DeleteInstanceChecked and then DeleteInstance. One built with false
 * only forgets the pointer. Either path sets _NativeInstance to null, so IsDisposed then returns
 * true and a second Dispose does nothing.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public abstract class AxisAspectBase : IDisposable
    {
        protected unsafe global::Graphic3d_GraduatedTrihedron.AxisAspect* _NativeInstance = default(global::Graphic3d_GraduatedTrihedron.AxisAspect*);
        protected bool _DeleteOnFinalize = true;

        /// <summary>
        /// Passes the pointer, viewed as a TCollection_ExtendedString, to Module1.ajer, then hands
        /// it with 52 to Module1.delete. Clearing the field afterwards keeps a later call from
        /// repeating this.
        /// </summary>
        protected virtual unsafe void DeleteInstance() 
        {
            var instanceToDelete = _NativeInstance;
            if (instanceToDelete != null) 
            {
                var d = instanceToDelete;
                Module1.ajer((global::TCollection_ExtendedString*)d);
                Module1.delete((void*)d, 52u);
                _NativeInstance = default(global::Graphic3d_GraduatedTrihedron.AxisAspect*);
            }
        }

        public unsafe AxisAspectBase(global::Graphic3d_GraduatedTrihedron.AxisAspect* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = default(global::Graphic3d_GraduatedTrihedron.AxisAspect*);
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        ~AxisAspectBase()
        {
            DeleteInstanceChecked();
        }

        unsafe void DeleteInstanceChecked()
        {
            if (!(!(this != null) || !(_NativeInstance != null)))
            {
                // A borrowed pointer belongs to other code, so here it is only dropped and never
                // released.
                if (_DeleteOnFinalize)
                {
                    DeleteInstance();
                }

                _NativeInstance = default(global::Graphic3d_GraduatedTrihedron.AxisAspect*);
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsDisposed()
        {
            return !(this != null) || !(_NativeInstance != null);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override unsafe bool Equals(object obj)
        {
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((AxisAspectBase)obj)._NativeInstance;
            }

            return false;
        }

        /// <summary>
        /// The hash is the pointer value narrowed to int, so in a 64-bit process only the low 32
        /// bits count. Equal wrappers share one pointer and therefore one hash.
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
            // Stops the finalizer from running DeleteInstanceChecked again on an object that has
            // already been released.
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Leaves the pointer null with ownership on, so the wrapper counts as disposed until
        /// _NativeInstance is assigned.
        /// </summary>
        public unsafe AxisAspectBase(InitMode init)
        {
            _NativeInstance = default(global::Graphic3d_GraduatedTrihedron.AxisAspect*);
            _DeleteOnFinalize = true;
        }

        public enum InitMode
        {
            Uninitialized = 0,
        }
    }
}
