/*
 * Adapts a native location-map iterator, which exposes More, Value and Next, to
 * IEnumerator<TopLoc_Location> so it can drive foreach. Subclasses supply those three operations,
 * MoveNext and Current call them in order, and IteratorBase owns and releases the native iterator.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace TELVIBEX.Occt
{
    public unsafe abstract class LocationEnumerator : IteratorBase, IEnumerator<TopLoc_Location>
    {
        /// <summary>
        /// False until the first MoveNext, so that first call tests the start position instead of
        /// stepping past it.
        /// </summary>
        private bool _Started;

        public LocationEnumerator(global::NativeMapOfLocation.Iterator* nativeInstance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize)
        {
            bool __alloc_ownMem = false;
            try
            {
                _Started = false;
                __alloc_ownMem = true;
            }
            finally
            {
                // This runs only if setting the state threw before the flag was set, and then the
                // base releases the native iterator at once.
                if (!__alloc_ownMem)
                {
                    base.Dispose(true);
                }
            }
        }

        public abstract TopLoc_Location Value();

        [return: MarshalAs(UnmanagedType.U1)]
        public abstract bool More();

        public abstract void Next();

        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool MoveNext()
        {
            // For a map holding two locations, successive calls return true, true (after Next),
            // then false.
            if (_Started)
            {
                Next();
            }

            _Started = true;
            return More();
        }

        /// <summary>
        /// This method is not implemented.
        /// </summary>
        public virtual void Reset()
        {
            throw new NotImplementedException();
        }

        public virtual TopLoc_Location Current => Value();

        object global::System.Collections.IEnumerator.Current => Value();
    }
}
