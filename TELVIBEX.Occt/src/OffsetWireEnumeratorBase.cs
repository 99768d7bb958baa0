/*
 * Adapts the More/Next/Value protocol of offset-wire list iterators to IEnumerator. The first
 * MoveNext only checks for a current element, and each later call advances first and then checks.
 * Current returns whatever Value gives, and Reset is not supported.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Collections;

namespace TELVIBEX.Occt
{
    // Declaration of OffsetWireEnumeratorBase
    public abstract class OffsetWireEnumeratorBase : NativeListHandleBase, IEnumerator<BRepFill_OffsetWire>
    {
        /// <summary>
        /// False until the first MoveNext, so that call does not skip the first element.
        /// </summary>
        private bool _Started;

        public abstract BRepFill_OffsetWire Value();

        [return: MarshalAs(UnmanagedType.U1)]
        public abstract bool More();

        public abstract void Next();

        public unsafe OffsetWireEnumeratorBase(NativeOffsetWireListIterator* nativeInstance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize)
        {
            var __allocationSuccess = false;
            try
            {
                _Started = false;
                __allocationSuccess = true;
            }
            finally
            {
                if (__allocationSuccess == false)
                {
                    base.Dispose(disposing: true);
                }
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool MoveNext()
        {
            // Advances only from the second call on. For a 2-node list the calls return true,
            // true, false.
            if (_Started)
            {
                Next();
            }

            _Started = true;
            return More();
        }

        public virtual void Reset()
        {
            // Reset always throws; a new enumerator must be requested instead.
            throw new NotSupportedException();
        }

        public virtual BRepFill_OffsetWire Current
        {
            get
            {
                return Value();
            }
        }

        object IEnumerator.Current
        {
            get
            {
                return Value();
            }
        }
    }
}
