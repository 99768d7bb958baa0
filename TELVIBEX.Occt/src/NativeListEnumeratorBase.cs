/*
 * Adapts a native list iterator to IEnumerator<TopoDS_ListOfShape>, with subclasses supplying
 * Value, More and Next. MoveNext skips Next on its first call so that the starting position is
 * reported first, and Reset is not supported.
 */
using System;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Collections.Generic;

namespace TELVIBEX.Occt
{
    public unsafe abstract class NativeListEnumeratorBase : NativeListIteratorBase4, IEnumerator<TopoDS_ListOfShape>
    {
        private bool _Started;

        public abstract TopoDS_ListOfShape Value();

        [return: MarshalAs(UnmanagedType.U1)]
        public abstract bool More();

        public abstract void Next();

        public NativeListEnumeratorBase(NativeListIterator3* nativeInstance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
            : base(nativeInstance, deleteOnFinalize)
        {
            bool initialized = false;
            try
            {
                _Started = false;
                initialized = true;
            }
            finally
            {
                if (!initialized)
                {
                    // If setting up the enumerator failed, the native iterator given to the base
                    // is released at once.
                    base.Dispose(true);
                }
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool MoveNext()
        {
            // Example with two items: the first call returns true at item one, the second returns
            // true after one Next, and the third returns false after another Next.
            if (_Started)
            {
                Next();
            }

            _Started = true;
            return More();
        }

        public virtual void Reset()
        {
            throw new NotSupportedException();
        }

        public virtual TopoDS_ListOfShape Current
        {
            get
            {
                return Value();
            }
        }

        object System.Collections.IEnumerator.Current
        {
            get
            {
                return Value();
            }
        }
    }
}
