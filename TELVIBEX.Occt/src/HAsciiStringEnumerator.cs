/*
 * Walks an ITCollectionHAsciiStringList from index lower through upper, inclusive, yielding the
 * TCollection_HAsciiString the list's Value gives at each step. Only the cursor changes after
 * construction: it starts at lower - 1, and MoveNext raises it by one while it is below upper.
 * Current reads the element at the cursor on every access instead of holding a copy.
 */
namespace TELVIBEX.Occt
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;


    public class HAsciiStringEnumerator : System.Collections.Generic.IEnumerator<TELVIBEX.Occt.TCollection_HAsciiString>
    {
        private TELVIBEX.Occt.ITCollectionHAsciiStringList _Enumerable;

        private int _CurrentIndex;

        private int _UpperIndex;


        public HAsciiStringEnumerator(
                TELVIBEX.Occt.ITCollectionHAsciiStringList enumerable,
                int lower,
                int upper)
        {
            this._Enumerable = enumerable;
            this._CurrentIndex = (lower - 1);
            this._UpperIndex = upper;
        }


        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool MoveNext()
        {
            var tmp_index = this._CurrentIndex;
            // Upper less than lower makes the range empty: the starting cursor lower - 1 is
            // already at or above upper, so the first call returns false.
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
            // Not supported; create a new enumerator to start over.
            throw new System.NotSupportedException();
        }

        public virtual TELVIBEX.Occt.TCollection_HAsciiString Current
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
