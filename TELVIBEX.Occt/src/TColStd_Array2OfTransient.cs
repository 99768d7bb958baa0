namespace TELVIBEX.Occt
{
    /// <summary>
    /// Two-dimensional array of transient handles, as TColStd_HArray2OfTransient.ChangeArray2 hands
    /// it out: owns or borrows the native array (its nested Iterator is in
    /// TColStd_Arrays.Iterators.cs).
    /// </summary>
    public sealed unsafe partial class TColStd_Array2OfTransient : System.IDisposable
    {
        private NativeArray2OfTransient* _NativeInstance;
        private bool _DeleteOnFinalize;

        internal TColStd_Array2OfTransient(NativeArray2OfTransient* nativeInstance) : this(nativeInstance, true)
        {
        }

        internal TColStd_Array2OfTransient(NativeArray2OfTransient* nativeInstance, bool deleteOnFinalize)
        {
            _NativeInstance = nativeInstance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        internal NativeArray2OfTransient* NativeInstance => _NativeInstance;

        ~TColStd_Array2OfTransient()
        {
            Release();
        }

        /// <summary>
        /// Frees an owned native array and clears the pointer, so a repeat call does nothing.
        /// </summary>
        private void Release()
        {
            var native = _NativeInstance;
            if (native != null)
            {
                if (_DeleteOnFinalize)
                {
                    Module1.delete((void*)native, 1);
                }
                _NativeInstance = null;
            }
        }

        public void Dispose()
        {
            Release();
            System.GC.SuppressFinalize(this);
        }
    }
}
