/*
 * Enumerates the bytes of an IByteSequence from index lower through upper inclusive, fetching each
 * one when Current is read rather than copying the sequence. The constructor primes a cursor at
 * lower - 1, MoveNext steps it while it is still below upper, and Current passes it to the
 * sequence's Value.
 */
namespace TELVIBEX.Occt
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;


    public class ByteEnumerator : System.Collections.Generic.IEnumerator<byte>
    {
        private TELVIBEX.Occt.IByteSequence _Enumerable;

        private int _CurrentIndex;

        private int _UpperIndex;


        public ByteEnumerator(
                TELVIBEX.Occt.IByteSequence enumerable,
                int lower,
                int upper)
        {
            this._Enumerable = enumerable;
            // With lower 1 and upper 0 the cursor starts at 0, MoveNext compares 0 with 0 and
            // returns false at once, so an empty range yields nothing.
            this._CurrentIndex = (lower - 1);
            this._UpperIndex = upper;
        }


        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool MoveNext()
        {
            var tmp_index = this._CurrentIndex;
            if ((tmp_index < this._UpperIndex))
            {
                this._CurrentIndex = tmp_index + 1;
                return true;
            }
            else
            {
                return false;
            }
        }

        public virtual void Reset()
        {
            // Not supported; create a new enumerator to restart.
            throw new System.NotSupportedException();
        }

        public virtual byte Current
        {
            get
            {
                var tmp_value = this._Enumerable.Value(this._CurrentIndex);
                System.GC.KeepAlive(this);
                return tmp_value;
            }
        }

        object System.Collections.IEnumerator.Current
        {
            get
            {
                // Boxes the byte for non-generic callers.
                var tmp_value = this._Enumerable.Value(this._CurrentIndex);
                System.GC.KeepAlive(this);
                return tmp_value;
            }
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
        }

        public void Dispose()
        {
            this.Dispose(true);
            System.GC.SuppressFinalize(this);
            System.GC.KeepAlive(this);
        }
    }
}
