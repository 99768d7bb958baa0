/*
 * Base for Extrema_Array2OfPOnCurv2d. It keeps a native pointer and an ownership flag. That
 * class's pointer constructor passes true and its ref constructor passes false. Disposal and
 * finalization both end in ReleaseNativeInstance, which deletes only owned pointers and then nulls
 * the field.
 */
using System;
using System.Runtime.InteropServices;
namespace TELVIBEX.Occt
{
    public abstract unsafe partial class NativeArray2Curve2dBase : IDisposable
    {
        protected BszIndexBounds* _NativeInstance;
        protected bool _DeleteOnFinalize = true;
        
        public NativeArray2Curve2dBase(BszIndexBounds* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }
        
        /// <summary>
        /// The pointer stays null here, so the wrapper reports itself disposed.
        /// </summary>
        public NativeArray2Curve2dBase(InitMode init)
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
                // Nulling the pointer after release turns any later Dispose or finalizer call into
                // a no-op.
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
            // Equality is identity of the native address, checked only when obj is of this runtime
            // type or derives from it.
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((NativeArray2Curve2dBase)obj)._NativeInstance;
            }
            return false;
        }
        
        public override int GetHashCode()
        {
            // The address is truncated to its low 32 bits, and a null pointer hashes to 0.
            return unchecked((int)(long)_NativeInstance);
        }
        
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            ReleaseNativeInstance();
        }
        
        public void Dispose()
        {
            Dispose(true);
            // Suppressing finalization prevents a second release pass.
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        ~NativeArray2Curve2dBase()
        {
            Dispose(false);
        }
    }
}
