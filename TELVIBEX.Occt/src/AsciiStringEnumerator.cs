/*
 * Steps through an ITCollectionAsciiStringList across the inclusive index range lower..upper,
 * reading each element on demand through the list's Value method. The constructor sets a cursor
 * one before lower, MoveNext advances it while it is below upper, and both Current getters read
 * the element at that cursor, so Current is valid only after MoveNext has returned true.
 */
namespace TELVIBEX.Occt
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;


    public class AsciiStringEnumerator : System.Collections.Generic.IEnumerator<TELVIBEX.Occt.TCollection_AsciiString>
    {
        private TELVIBEX.Occt.ITCollectionAsciiStringList _Enumerable;

        private int _CurrentIndex;

        private int _UpperIndex;


        public AsciiStringEnumerator(
                TELVIBEX.Occt.ITCollectionAsciiStringList enumerable,
                int lower,
                int upper)
        {
            this._Enumerable = enumerable;
            // Starting at lower - 1 lets the first MoveNext land on lower; with lower 1 and upper
            // 3 the calls yield 1, 2, 3, then false.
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
            // Rewinding is unsupported; a new enumerator is needed to walk the range again.
            throw new System.NotSupportedException();
        }

        public virtual TELVIBEX.Occt.TCollection_AsciiString Current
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
