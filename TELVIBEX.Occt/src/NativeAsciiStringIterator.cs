namespace TELVIBEX.Occt
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Adapts a native iterator with More, Next and Value to the IEnumerator pattern, so foreach
    /// can walk a list.
    /// </summary>
    public abstract class NativeAsciiStringIterator : NativeObject2, System.Collections.Generic.IEnumerator<TCollection_AsciiString>
    {

        public abstract TCollection_AsciiString Value();

        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public abstract bool More();

        public abstract void Next();

        /// <summary>
        /// Constructor called by derived classes
        /// </summary>
        public unsafe NativeAsciiStringIterator(AsciiStringIteratorHandle* nativeInstance, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize)
        {
            // If setup fails, the base disposal frees the native iterator so it is not leaked.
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
            // The first MoveNext does not advance, because the starting position is already
            // checked by More. Without the flag, foreach would skip the first item.
            if (_Started)
            {
                
                Next();
            }
            _Started = (bool)(true);
            return (bool)More();
        }

        public virtual void Reset()
        {
            // Rewinding is not supported. Get a new enumerator from the list to iterate again.
            throw new System.NotSupportedException();
        }

        public virtual TCollection_AsciiString Current
        {
            get
            {
                // Value is read again on every access; nothing is cached.
                return (TCollection_AsciiString)Value();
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
