/*
 * Holds a native iterator over a sequence of point arrays, releases it through Dispose or the
 * finalizer, and treats two wrappers as equal when they hold the same pointer. Release clears the
 * pointer after an optional DeleteInstance, so IsDisposed then returns true and a repeated Dispose
 * does nothing.
 */
namespace TELVIBEX.Occt
{
    /// <summary>
    /// Owns a pointer to a native iterator over a sequence of 2d point arrays and releases it on disposal.
    /// </summary>
    public abstract class Pnt2dSequenceIteratorHandleBase : System.IDisposable
    {
        protected unsafe global::NativeSequenceOfArray1OfPnt2d.Iterator* _NativeInstance;
        protected bool _DeleteOnFinalize = true;

        /// <summary>
        /// Virtual so a derived type can free the iterator differently; nulling the field here as
        /// well means a second direct call sees null and frees nothing.
        /// </summary>
        protected virtual unsafe void DeleteInstance()
        {
            global::NativeSequenceOfArray1OfPnt2d.Iterator* instance = _NativeInstance;
            if (instance != null)
            {
                Module1.@delete((void*)instance, 8u);
                _NativeInstance = null;
            }
        }

        public unsafe Pnt2dSequenceIteratorHandleBase(global::NativeSequenceOfArray1OfPnt2d.Iterator* instance, bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        public Pnt2dSequenceIteratorHandleBase(InitMode init)
        {
        }

        ~Pnt2dSequenceIteratorHandleBase()
        {
            Dispose(false);
        }

        private unsafe void ReleaseNativeInstance()
        {
            if (!IsDisposed())
            {
                if (_DeleteOnFinalize)
                    DeleteInstance();
                _NativeInstance = null;
            }
        }

        public unsafe bool IsDisposed()
        {
            return _NativeInstance == null;
        }

        /// <summary>
        /// Checks whether the object and the other object point to the same native pointer
        /// </summary>
        /// <param name="obj">the object to compare to</param>
        public override unsafe bool Equals(object obj)
        {
            // A null obj, or one whose type is neither this object's runtime type nor derived from
            // it, gives false before any pointer is read.
            if (this.GetType().IsInstanceOfType(obj))
            {
                System.GC.KeepAlive(this);
                return _NativeInstance == ((Pnt2dSequenceIteratorHandleBase)obj)._NativeInstance;
            }
            return false;
        }

        public override unsafe int GetHashCode()
        {
            return (int)(nint)_NativeInstance;
        }

        protected virtual void Dispose(bool disposing)
        {
            ReleaseNativeInstance();
        }

        public void Dispose()
        {
            // The disposing flag is not consulted, so this call and the finalizer release the
            // pointer the same way; SuppressFinalize then stops the finalizer from running again.
            Dispose(true);
            System.GC.SuppressFinalize(this);
            System.GC.KeepAlive(this);
        }

        public enum InitMode : int
        {
            Uninitialized = 0,
        }
    }
}
