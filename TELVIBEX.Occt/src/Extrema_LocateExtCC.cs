/*
 * Wraps a native Extrema_LocateExtCC pointer in a disposable managed object. NativeObjectBase18
 * manages the pointer's lifetime: Dispose and the finalizer both reach ReleaseNativeInstance,
 * which passes the pointer to DeleteInstance only when the delete flag is set, then nulls it. The
 * sealed subclass forwards its queries to Module1 functions with the stored pointer and keeps
 * itself reachable across each call.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public unsafe abstract class NativeObjectBase18 : IDisposable
    {
        public enum InitMode
        {
            Uninitialized = 0
        }
        
        /// <summary>
        /// A null pointer marks the wrapper as released; IsDisposed and ReleaseNativeInstance both
        /// test for it.
        /// </summary>
        protected global::Extrema_LocateExtCC* _NativeInstance;
        
        protected bool _DeleteOnFinalize;
        
        protected virtual void DeleteInstance()
        {
            if (_NativeInstance != null)
            {
                Module1.aiop((void*)_NativeInstance);
                _NativeInstance = (global::Extrema_LocateExtCC*)0;
            }
        }
        
        public NativeObjectBase18(global::Extrema_LocateExtCC* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = (global::Extrema_LocateExtCC*)0;
            _DeleteOnFinalize = true;
            
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }
        
        /// <summary>
        /// Returns true if object has been disposed and its releated native resources has been freed.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsDisposed()
        {
            // The result is true once the pointer has been nulled, whether by disposal or by the
            // InitMode constructor.
            return _NativeInstance == null || this is null;
        }
        
        /// <summary>
        /// Performs default comparison by testing object instances for referential equality.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public override bool Equals(object obj)
        {
            // A null obj or an obj that is not of this wrapper's runtime type fails this test and
            // yields false.
            if (this.GetType().IsInstanceOfType(obj))
            {
                System.GC.KeepAlive(this);
                // Two distinct wrappers around the same native pointer compare equal.
                return ((NativeObjectBase18)obj)._NativeInstance == _NativeInstance;
            }
            else
            {
                return false;
            }
        }
        
        /// <summary>
        /// Returns native instance pointer that can be used in native code
        /// </summary>
        public override int GetHashCode()
        {
            // Equal pointers give equal hashes, which keeps this consistent with Equals.
            return (int)_NativeInstance;
        }
        
        private void ReleaseNativeInstance()
        {
            var ____result = this is null || _NativeInstance == null;
            if (!____result)
            {
                // A wrapper built with deleteOnFinalize false never reaches DeleteInstance, but
                // its pointer is still cleared below.
                if (_DeleteOnFinalize)
                {
                    DeleteInstance();
                }
                _NativeInstance = (global::Extrema_LocateExtCC*)0;
            }
        }
        
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            ReleaseNativeInstance();
        }
        
        public void Dispose()
        {
            Dispose(true);
            // The finalizer is suppressed so Dispose(false) does not run a second time after an
            // explicit dispose.
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        ~NativeObjectBase18()
        {
            Dispose(false);
        }
        
        /// <summary>
        /// Starts with a null pointer, so IsDisposed reports true until a subclass assigns
        /// _NativeInstance.
        /// </summary>
        public NativeObjectBase18(NativeObjectBase18.InitMode init)
        {
            _NativeInstance = (global::Extrema_LocateExtCC*)0;
            _DeleteOnFinalize = true;
        }
    }
    
    /// <summary>
    /// Locates the extremum distance between two curves.
    /// </summary>
    public sealed unsafe class Extrema_LocateExtCC : NativeObjectBase18
    {
        /// <summary>
        /// Passing false means disposing this wrapper only clears the pointer and never hands it to
        /// DeleteInstance.
        /// </summary>
        public Extrema_LocateExtCC(global::Extrema_LocateExtCC* nativeInstance) : base(nativeInstance, false)
        {
        }
        
        public global::Extrema_LocateExtCC* NativeInstance => _NativeInstance;
        
        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsDone()
        {
            var ____result = Module1.amif(_NativeInstance);
            // Keeps the wrapper reachable until the native call returns, so the finalizer cannot
            // clear the pointer mid-call.
            GC.KeepAlive(this);
            return ____result;
        }
        
        public double SquareDistance()
        {
            var ____result = Module1.amie(_NativeInstance);
            GC.KeepAlive(this);
            return ____result;
        }
        
        public void Point(Extrema_POnCurv P1, Extrema_POnCurv P2)
        {
            // Forwards the native pointers of P1 and P2 together with this instance's pointer.
            Module1.amid(_NativeInstance, P1.NativeInstance, P2.NativeInstance);
            GC.KeepAlive(this);
        }
    }
}
