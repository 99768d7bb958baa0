/*
 * Base for Extrema_Array2OfPOnSurf. It holds the native pointer and whether this wrapper must
 * delete it. Both Dispose and the finalizer reach ReleaseNativeInstance, which calls
 * DeleteInstance only for owned instances and then sets the pointer to null.
 */
using System;
using System.Runtime.InteropServices;
namespace TELVIBEX.Occt
{
    public abstract unsafe partial class NativeArray2SurfBase : IDisposable
    {
        protected IntMatrixBounds* _NativeInstance;
        protected bool _DeleteOnFinalize = true;
        
        public NativeArray2SurfBase(IntMatrixBounds* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }
        
        /// <summary>
        /// The pointer is left null, so the wrapper counts as disposed until a pointer is assigned.
        /// </summary>
        public NativeArray2SurfBase(InitMode init)
        {
        }
        
        public enum InitMode
        {
            Uninitialized = 0,
        }
        
        private void ReleaseNativeInstance()
        {
            if (_NativeInstance != null)
            {
                if (_DeleteOnFinalize)
                {
                    DeleteInstance();
                }
                // Clearing the pointer marks the wrapper disposed and makes further releases do
                // nothing.
                _NativeInstance = null;
            }
        }
        
        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsDisposed()
        {
            return _NativeInstance == null;
        }
        
        [return: MarshalAs(UnmanagedType.U1)]
        public override bool Equals(object obj)
        {
            // Matches only obj of this runtime type or a subtype, and compares native addresses
            // for identity.
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((NativeArray2SurfBase)obj)._NativeInstance;
            }
            return false;
        }
        
        public override int GetHashCode()
        {
            // The hash is the low 32 bits of the address, which becomes 0 after disposal.
            return unchecked((int)(long)_NativeInstance);
        }
        
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            ReleaseNativeInstance();
        }
        
        public void Dispose()
        {
            Dispose(true);
            // Skips finalization because the instance has already been released.
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        ~NativeArray2SurfBase()
        {
            Dispose(false);
        }
    }
}
