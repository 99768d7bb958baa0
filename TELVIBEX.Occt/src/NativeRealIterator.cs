namespace TELVIBEX.Occt
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Bridges a native iterator of doubles to IEnumerator&lt;double&gt; for foreach.
    /// </summary>
    public abstract class NativeRealIterator : NativeResource, System.Collections.Generic.IEnumerator<double>
    {

        public abstract double Value();

        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public abstract bool More();

        public abstract void Next();

        /// <summary>
        /// Constructor called by derived classes
        /// </summary>
        public unsafe NativeRealIterator(RealIteratorHandle* nativeInstance, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize)
        {
            // If setup fails, the base class releases the native iterator.
            bool success = false;
            try
            {
                _Started = (bool)(false);
                success = (bool)(true);
            }
            finally
            {
                if ((!success))
                {
                    base.Dispose(true);
                }
            }
        }

        /// <summary>
        /// Advances the iterator to the next position. 
        /// This returns true as long as valid entries exist, upon which you need to call Value to
        /// get the corresponding element.
        /// You may call this method as the first iteration on an newly created iterator. 
        /// </summary>
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public virtual bool MoveNext()
        {
            // The iterator advances only from the second call on. The first MoveNext reports
            // whether the starting position holds an item.
            if (_Started)
            {
                
                Next();
            }
            _Started = (bool)(true);
            return (bool)More();
        }

        public virtual void Reset()
        {
            // Not supported. A fresh enumerator from the list is the only way to restart.
            throw new System.NotSupportedException();
        }

        public virtual double Current
        {
            get
            {
                // Each access reads Value again.
                return (double)Value();
            }
        }
        object System.Collections.IEnumerator.Current
        {
            get
            {
                return Value();
            }
        }

        private bool _Started;
    }

}
