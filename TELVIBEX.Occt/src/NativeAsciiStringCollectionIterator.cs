namespace TELVIBEX.Occt
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Adapts a native collection iterator of strings to IEnumerator so foreach can walk it.
    /// </summary>
    public abstract class NativeAsciiStringCollectionIterator : NativeCollectionIterator, System.Collections.Generic.IEnumerator<TCollection_AsciiString>
    {

        public abstract TCollection_AsciiString Value();

        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public abstract bool More();

        public abstract void Next();

        /// <summary>
        /// Constructor called by derived classes
        /// </summary>
        public unsafe NativeAsciiStringCollectionIterator(CollectionListHandle.Iterator* nativeInstance, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize)
        {
            // If setup fails, the base disposal frees the native iterator rather than leaking it.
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
            // The first MoveNext does not call Next, so the item at the starting position is not
            // skipped.
            if (_Started)
            {
                
                Next();
            }
            _Started = (bool)(true);
            return (bool)More();
        }

        public virtual void Reset()
        {
            // Rewinding is not supported. Create a new iterator to walk the collection again.
            throw new System.NotSupportedException();
        }

        public virtual TCollection_AsciiString Current
        {
            get
            {
                // Value is called on every access; nothing is cached.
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
