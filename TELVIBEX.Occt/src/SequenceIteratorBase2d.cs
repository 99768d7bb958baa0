/*
 * Base for 2D sequence iterator wrappers holding a native iterator pointer, which DeleteInstance
 * frees itself. Explicit Dispose and the finalizer both go through CleanupRoutine. It deletes only
 * when the ownership flag is set, then nulls the pointer, so later calls do nothing and IsDisposed
 * becomes true. Equals and GetHashCode depend on the pointer value alone.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public unsafe abstract class SequenceIteratorBase2d : IDisposable
    {
        protected NativeSequence2d.Iterator* _NativeInstance;

        protected bool _DeleteOnFinalize;

        protected virtual void DeleteInstance()
        {
            var __instance = _NativeInstance;
            if (__instance != null)
            {
                // Releases the native iterator through NativeModule.Delete with a size of 8 bytes.
                // It then clears the pointer so that no second delete can follow.
                NativeModule.Delete(__instance, 8u);
                _NativeInstance = null;
            }
        }

        public SequenceIteratorBase2d(NativeSequence2d.Iterator* instance, [MarshalAs(UnmanagedType.U1)] Boolean deleteOnFinalize)
        {
            _NativeInstance = null;
            // Defaults go in first and are then overwritten by the arguments.
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Leaves the iterator pointer null with ownership on, so the object reads as disposed
        /// until one is stored.
        /// </summary>
        public SequenceIteratorBase2d(SequenceIteratorBase2d.InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        ~SequenceIteratorBase2d()
        {
            Dispose(false);
        }

        private void CleanupRoutine()
        {
            if (_NativeInstance != null)
            {
                if (_DeleteOnFinalize)
                {
                    DeleteInstance();
                }
                _NativeInstance = null;
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public Boolean IsDisposed()
        {
            return _NativeInstance == null;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override Boolean Equals(Object obj)
        {
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                // Matches only an instance of this runtime type that wraps the same native
                // iterator.
                return _NativeInstance == ((SequenceIteratorBase2d) obj)._NativeInstance;
            }
            return false;
        }

        public override Int32 GetHashCode()
        {
            // Uses the iterator pointer, truncated to Int32, as the hash.
            return (Int32)_NativeInstance;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] Boolean disposing)
        {
            CleanupRoutine();
        }

        public void Dispose()
        {
            Dispose(true);
            // Prevents the finalizer from running cleanup a second time.
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        public enum InitMode
        {
            Uninitialized = 0,
        }
    }
}
