/*
 * Base for Extrema_Array2OfPOnCurv, pairing the native pointer with an ownership flag. Wrappers
 * built from a ref pass false and leave deletion to the owner. Dispose or the finalizer calls
 * ReleaseNativeInstance, which deletes only when owned and then clears the pointer.
 */
using System;
using System.Runtime.InteropServices;
namespace TELVIBEX.Occt
{
    public abstract unsafe partial class NativeArray2CurveBase : IDisposable
    {
        protected BsyIndexBounds* _NativeInstance;
        protected bool _DeleteOnFinalize = true;
        
        public NativeArray2CurveBase(BsyIndexBounds* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }
        
        /// <summary>
        /// Creates a wrapper with a null pointer, so IsDisposed returns true.
        /// </summary>
        public NativeArray2CurveBase(InitMode init)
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
                // The pointer is cleared whether or not it was owned, so releasing twice is
                // harmless.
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
            // An obj that is null or of an unrelated type returns false. Otherwise the result
            // compares native addresses, not array contents.
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((NativeArray2CurveBase)obj)._NativeInstance;
            }
            return false;
        }
        
        public override int GetHashCode()
        {
            // Truncates the address to 32 bits, so a disposed wrapper hashes to 0.
            return unchecked((int)(long)_NativeInstance);
        }
        
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            ReleaseNativeInstance();
        }
        
        public void Dispose()
        {
            Dispose(true);
            // Prevents the finalizer from running after an explicit Dispose.
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        ~NativeArray2CurveBase()
        {
            Dispose(false);
        }
    }
}
